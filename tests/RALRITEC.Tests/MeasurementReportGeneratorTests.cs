using System;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using RALRITEC.Services;
using Xunit;

namespace RALRITEC.Tests
{
    public class MeasurementReportGeneratorTests
    {
        [Fact]
        public void AddWatermarkRewritesTheWholeReportUnderTheOwnerPassword()
        {
            // CreateReport shows its errors in a message box, which Mono can't load, so the report
            // here is a plain PDF followed by padding that a shorter stamped file must not keep.
            string path = Path.Combine(Path.GetTempPath(), "ralritec-report-" + Guid.NewGuid().ToString("N") + ".pdf");
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var document = new Document(PageSize.A5.Rotate());
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Report"));
                document.Close();
            }
            File.AppendAllText(path, new string(' ', 20000) + "\n");
            long paddedLength = new FileInfo(path).Length;

            Assert.True(new MeasurementReportGenerator(path).AddWatermark("COPY"));

            Assert.True(new FileInfo(path).Length < paddedLength);
            var reader = new PdfReader(path, Encoding.UTF8.GetBytes("OWNER_PW"));
            Assert.True(reader.IsOpenedWithFullPermissions);
            // Text objects don't nest in page content.
            var tokens = new PrTokeniser(reader.GetPageContent(1));
            int depth = 0, deepest = 0;
            while (tokens.NextToken())
            {
                if (tokens.TokenType == PrTokeniser.TK_OTHER && tokens.StringValue == "BT")
                    deepest = Math.Max(deepest, ++depth);
                else if (tokens.TokenType == PrTokeniser.TK_OTHER && tokens.StringValue == "ET")
                    depth--;
            }
            Assert.Equal(1, deepest);
            reader.Close();
            File.Delete(path);
        }
    }
}
