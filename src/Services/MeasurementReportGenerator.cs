/*
 * Builds a one-page, encrypted PDF measurement report from a MeasurementRecord, and can later
 * stamp a watermark into that file or send it to the shell print verb. CreateReport writes the
 * file at the path given to the constructor. It sets encryption, viewer preferences and metadata,
 * draws a hidden layer behind the page, adds a date line, and fills one four-column table through
 * three helpers called in a fixed order, then adds a closing signature row. AddWatermark works
 * only on a file CreateReport already wrote, reopening it with the same owner password held in the
 * SecureString field. PrintReport is static and needs only a file name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Principal;
using System.Security;

using iTextSharp.text;
using iTextSharp.text.pdf;

using RALRITEC.Models;
using RALRITEC.Resources;

namespace RALRITEC.Services
{
    public class MeasurementReportGenerator
    {
        /// <summary>
        /// Font family for every font made here; FontFactory resolves it to one of the standard PDF
        /// fonts.
        /// </summary>
        const string FontFamily = "Helvetica";
        /// <summary>
        /// Width in points of the heavy rules that separate the table's sections.
        /// </summary>
        const float BorderWidth = 2.0F;
        /// <summary>
        /// Bit flag tested against the record's DeviceStatus with a bitwise AND to decide whether
        /// the calibration notice is shown.
        /// </summary>
        const uint StatusCalibrationPastDue = InstrumentStates.CalibrationDue;
        /// <summary>
        /// Target file for both CreateReport and AddWatermark; set once in the constructor.
        /// </summary>
        readonly string _reportPathname;
        /// <summary>
        /// Owner password used both to encrypt new reports and to reopen them for stamping; each
        /// use turns it back into a plain string through NetworkCredential.
        /// </summary>
        readonly SecureString _ownerPW;

        iTextSharp.text.BaseColor BorderColor = iTextSharp.text.BaseColor.DarkGray;
        /// <summary>
        /// Shared 10-point fonts: labels use the bold one and values the normal one.
        /// </summary>
        iTextSharp.text.Font fontNormal = iTextSharp.text.FontFactory.GetFont(FontFamily, 10);
        iTextSharp.text.Font fontBold = iTextSharp.text.FontFactory.GetFont(FontFamily, 10, iTextSharp.text.Font.BOLD);

        /// <summary>
        /// Only stores the path and builds the password; no file is touched until CreateReport or
        /// AddWatermark runs.
        /// </summary>
        public MeasurementReportGenerator(string pathname)
        {
            _reportPathname = pathname;
            char[] pw = { 'O', 'W', 'N', 'E', 'R', '_', 'P', 'W' };
            // create a secure string
            _ownerPW = new SecureString();
            // SecureString has no constructor taking a string, so the characters are appended one
            // at a time.
            foreach (char c in pw)
                _ownerPW.AppendChar(c);
        }

        /// <summary>
        /// Stamps the given text diagonally, centered, behind the content of page 1 of an existing
        /// report, and rewrites the file. It returns false only when the file does not exist; a
        /// failure while rewriting is traced and the method still returns true.
        /// </summary>
        public bool AddWatermark(string watermark)
        {
            if (false == File.Exists(_reportPathname))
                return false;

            // read existing pdf
            PdfReader pdfReader = new PdfReader(_reportPathname, Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, _ownerPW).Password));
            // The stamped output goes to memory rather than straight to the report file, because
            // the reader is still reading that file. The file is recreated only after the reader
            // is closed.
            using (MemoryStream ms = new MemoryStream())
            {
                // PdfStamper can change an encrypted file only because the reader was opened with
                // the owner password.
                PdfStamper stamper = new PdfStamper(pdfReader, ms);
                // Encryption is reapplied with the same settings CreateReport uses: no user
                // password, the owner password, printing as the only permission, and AES with
                // 128-bit keys.
                stamper.SetEncryption(null, Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, _ownerPW).Password), PdfWriter.ALLOW_PRINTING, PdfWriter.ENCRYPTION_AES_128);

                // Only page 1 is measured and stamped; the rotated size gives width and height as
                // the page is shown.
                iTextSharp.text.Rectangle pageRectangle = pdfReader.GetPageSizeWithRotation(1);
                // Under-content puts the watermark behind the existing report text instead of
                // covering it. ShowTextAligned opens and closes its own text object there.
                PdfContentByte pdfData = stamper.GetUnderContent(1);
                BaseFont bf = BaseFont.CreateFont(FontFamily, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                // 64-point light gray, the same look as the layer text in CreateReport.
                iTextSharp.text.Font font = FontFactory.GetFont(FontFamily, 64, iTextSharp.text.BaseColor.LightGray);

                // Tilting the text by the angle of the page diagonal lays it from lower left
                // toward upper right.
                float theta = (float)GetHypotenuseAngleInDegrees(pageRectangle.Height, pageRectangle.Width);

                // The point passed is the page center and the alignment is centered, so the middle
                // of the text sits at the center and the text pivots about it.
                ColumnText.ShowTextAligned(pdfData, Element.ALIGN_CENTER, new Phrase(watermark, font), pageRectangle.Width / 2, pageRectangle.Height / 2, theta);
                // Flattening merges any form fields into the page content so they can no longer be
                // edited.
                stamper.FormFlattening = true;
                stamper.Close();
                pdfReader.Close();

                // write the stamped pdf back to the report file
                byte[] bytes = ms.ToArray();
                // File.Create truncates the existing report before the new bytes are written, so
                // the file is wholly replaced.
                try
                {
                    using (FileStream fs = File.Create(_reportPathname))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("AddWatermark(): Exception from File.Create: " + ex.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the angle in degrees of a right triangle's hypotenuse from its adjacent side,
        /// using Atan2 and the radians-to-degrees factor. For a landscape A5 page, 595 points wide
        /// and 420 high, Atan2(420, 595) is about 0.615 rad, or 35.2°.
        /// </summary>
        static double GetHypotenuseAngleInDegrees(double opposite, double adjacent)
        {
            double a = Math.Atan2(opposite, adjacent);
            double d = a * (180 / Math.PI); 
            return d;
        }
        

        /// <summary>
        /// Hands the file to the shell's print verb, so the application registered for it does the
        /// printing. It waits up to 10 seconds, then ends the first running process whose name
        /// starts with the prefix checked below. Any exception gives false; otherwise it returns
        /// true, whether or not printing finished.
        /// </summary>
        public static bool PrintReport(string reportName)
        {
            Process printProcess = new Process();
            try
            {
                printProcess.StartInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    Verb = "print",
                    FileName = reportName,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Start returns false when the file goes to a viewer already running, and then
                // there is no process to wait for.
                if (printProcess.Start() && !printProcess.HasExited)
                {
                    // The wait is capped at 10000 ms; after that the method goes on even if
                    // printing has not ended.
                    printProcess.WaitForExit(10000);
                }
                printProcess.EnableRaisingEvents = true;
                printProcess.Close();

                // find any AcroRd32 still running)
                foreach (Process p in Process.GetProcesses())
                {
                    // Only the first matching process is killed; the loop stops there.
                    if (p.ProcessName.StartsWith("AcroRd32"))
                    {
                        p.Kill();
                        break;
                    }
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Writes the whole report for one record to the constructor's path, replacing any file
        /// there. An error in any step is shown in a message box, traced, and reported by returning
        /// false. The document and stream are closed in every case.
        /// </summary>
        public bool CreateReport(MeasurementRecord mr)
        {
            bool isSuccessful = true;
            // create a new doc
            Document document = new Document(PageSize.A5.Rotate(), 18, 18, 18, 18);
            // Declared outside the try so that finally can close it even when creating the writer
            // fails.
            FileStream fileStream = null;
            try
            {
                // FileMode.Create truncates an existing report.
                fileStream = new FileStream(this._reportPathname, FileMode.Create);
                PdfWriter writer = PdfWriter.GetInstance(document, fileStream);
                // Encryption and viewer preferences go on the writer before document.Open, because
                // the writer needs them before it starts writing. With a null user password the
                // report opens without a prompt, while rights beyond printing need the owner
                // password.
                writer.SetEncryption(null, Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, _ownerPW).Password), PdfWriter.ALLOW_PRINTING, PdfWriter.ENCRYPTION_AES_128);
                // The viewer hides its toolbar and fits its window to the page.
                writer.ViewerPreferences = PdfWriter.HideToolbar | PdfWriter.FitWindow;

                // Added while the document is still closed, alongside the writer settings; see
                // AddMetaData for the entries.
                AddMetaData(mr, document);

                // Title font for the signature row.
                iTextSharp.text.Font tf = iTextSharp.text.FontFactory.GetFont(FontFamily, 12, iTextSharp.text.Font.BOLD);


                // Content can be added only from Open on; the page is A5 turned to landscape with
                // 18-point margins on every side.
                document.Open();

                // tilt "TELDEVIA Incorporated" across the page
                iTextSharp.text.Font tiltFont = iTextSharp.text.FontFactory.GetFont(FontFamily, 64, iTextSharp.text.BaseColor.LightGray);
                iTextSharp.text.Rectangle pageSize = document.PageSize;

                // DirectContentUnder draws beneath everything added through document.Add, so the
                // layer text sits behind the table.
                PdfContentByte pdfData = writer.DirectContentUnder;
                // The layer starts switched off, is left out of printing and hidden on screen, but
                // is listed in the viewer's layer panel so a reader can turn it on.
                var ocg = new PdfLayer("notPrinted", writer);
                ocg.Name = "TELDEVIA Watermark";
                ocg.On = false;
                ocg.SetPrint("Print",false);
                ocg.OnPanel = true;
                ocg.SetCreatorInfo(Strings.T_TELDEVIA_Inc, "Technical");
                ocg.View = false;
                // Text drawn between BeginLayer and EndLayer belongs to the layer, so the two
                // calls must stay paired.
                pdfData.BeginLayer(ocg);
                // Centered on the page at a fixed 45 degrees, unlike AddWatermark, which follows
                // the page's real diagonal.
                ColumnText.ShowTextAligned(pdfData, Element.ALIGN_CENTER, new Phrase(Strings.T_TELDEVIA_Inc, tiltFont), pageSize.Width / 2, pageSize.Height / 2, 45);
                pdfData.EndLayer();

                // add creation date
                iTextSharp.text.Font dateFont = iTextSharp.text.FontFactory.GetFont(FontFamily, 8, iTextSharp.text.Font.NORMAL);
                // Current local time in the current culture's default format, right-aligned above
                // the table.
                iTextSharp.text.Paragraph datePara = new iTextSharp.text.Paragraph(DateTime.Now.ToString(), dateFont);
                datePara.SetAlignment("Right");
                document.Add(datePara);

                // build the report table -- a table with four columns

                // use a 4 column table to keep everything in line
                PdfPTable mainTable = new PdfPTable(4);
                // Relative widths with a total of 6.4: the first column gets 1.4/6.4, about 22% of
                // the table, the middle two 31% each, and the last about 16%.
                float[] widths = { 1.4F, 2.0F, 2.0F, 1.0F };
                mainTable.SetWidths(widths);
                // The default cell style applies to cells added from a Phrase; cells built as
                // PdfPCell set their own borders and padding.
                mainTable.DefaultCell.Border = iTextSharp.text.Rectangle.NO_BORDER;
                mainTable.DefaultCell.VerticalAlignment = Element.ALIGN_CENTER;
                mainTable.WidthPercentage = 100F;
                // 8 points of space between the date line and the table.
                mainTable.SpacingBefore = 8;

                // instrument info
                AddInstrumentInfo(mr, mainTable);

                // company info
                AddCompanyInfo(mr, mainTable);

                // measurement info
                AddMeasurementInfo(mr, mainTable);

                // add signature part -- standard
                PdfPCell cell = new PdfPCell(new iTextSharp.text.Paragraph(Strings.T_SIGNATURE, tf));
                // A heavy top rule across all four columns sets the signature row apart as the
                // table's last row.
                cell.Border = PdfPCell.TOP_BORDER;
                cell.BorderColor = BorderColor;
                cell.BorderWidthTop = BorderWidth;
                cell.PaddingTop = 4;
                cell.Colspan = 4;
                cell.VerticalAlignment = Element.ALIGN_CENTER;
                mainTable.AddCell(cell);

                // add our table to doc
                document.Add(mainTable);
            }
            catch (Exception ex)
            {
                // The message box and the trace get the same text: the localized failure note plus
                // the exception message.
                string errmsg = string.Format("{0} : {1}", Strings.T_Unable_to_create_report, ex.Message);
                System.Windows.MessageBox.Show(errmsg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                Trace.WriteLine(errmsg);
                isSuccessful = false;
            }
            finally
            {
                // Close is called only on an open document, so it is skipped when Open was never
                // reached.
                if (document.IsOpen())
                    document.Close();
                // The stream is null when the FileStream constructor itself threw.
                if (fileStream != null)
                    fileStream.Close();
            }

            return isSuccessful;
        }

        /// <summary>
        /// Adds label/value pairs, two pairs per four-column row, giving three full rows. A last
        /// row puts the application key across the remaining three columns, so the table ends on a
        /// complete row before AddCompanyInfo starts.
        /// </summary>
        void AddInstrumentInfo(MeasurementRecord mr, iTextSharp.text.pdf.PdfPTable mainTable)
        {
            // model
            mainTable.AddCell(new Phrase(Strings.T_Model + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.Model, fontNormal));
            // manufacturer
            mainTable.AddCell(new Phrase(Strings.T_Manufacturer + ":", fontBold));
            // The manufacturer cell shows a fixed localized string, not a value from the record.
            mainTable.AddCell(new Phrase(Strings.T_TELDEVIA_Inc, fontNormal));
            // serial
            mainTable.AddCell(new Phrase(Strings.T_Serial + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.Serial, fontNormal));
            // last calibration
            mainTable.AddCell(new Phrase(Strings.T_Last_Calibration + ":", fontBold));
            // The custom yyyy-MM-dd pattern uses literal hyphens, so the date layout does not
            // change with culture.
            mainTable.AddCell(new Phrase(mr.CalDate.ToString("yyyy-MM-dd"), fontNormal));
            // firmware version
            mainTable.AddCell(new Phrase(Strings.T_Firmware_Version + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.FirmwareVersion, fontNormal));
            // application version
            mainTable.AddCell(new Phrase(Strings.T_Application_Version + ":", fontBold));
            // The version comes from the entry assembly, the running application, not from the
            // record.
            mainTable.AddCell(new Phrase(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), fontNormal));
            // app key
            mainTable.AddCell(new Phrase(Strings.T_Application_Key + ":", fontBold));
            // Colspan 3 fills the rest of the row after the label, and the bottom padding closes
            // the section.
            PdfPCell cell = new PdfPCell(new Phrase(mr.ApplicationKey, fontNormal));
            cell.Colspan = 3;
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);
        }

        /// <summary>
        /// Adds three full-width rows: the company name under a heavy top rule, then the address,
        /// then the contact with padding that closes the section.
        /// </summary>
        void AddCompanyInfo(MeasurementRecord mr, iTextSharp.text.pdf.PdfPTable mainTable)
        {
            // company name
            PdfPCell cell = new PdfPCell(new Phrase(mr.CompanyName, fontNormal));
            cell.Colspan = 4;
            cell.Border = PdfPCell.TOP_BORDER;
            cell.BorderColor = BorderColor;
            cell.BorderWidthTop = BorderWidth;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            cell.PaddingTop = 4;
            mainTable.AddCell(cell);
            // address
            cell = new PdfPCell(new Phrase(mr.Address, fontNormal));
            cell.Colspan = 4;
            cell.Border = PdfPCell.NO_BORDER;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);
            // contact person
            cell = new PdfPCell(new Phrase(mr.Contact, fontNormal));
            cell.Colspan = 4;
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);
        }

        /// <summary>
        /// Adds the measurement section. It starts with a ruled title row, then six rows that pair
        /// record details in columns 1–2 with concentration values in columns 3–4. An engine id
        /// row, the ambient conditions row and up to two notice rows follow. Every row is filled to
        /// four columns so the table stays aligned.
        /// </summary>
        void AddMeasurementInfo(MeasurementRecord mr, iTextSharp.text.pdf.PdfPTable mainTable)
        {
            iTextSharp.text.Font tf = iTextSharp.text.FontFactory.GetFont(FontFamily, 12, iTextSharp.text.Font.BOLD);

            // OFFICIAL MEASUREMENT
            PdfPCell cell = new PdfPCell(new Phrase(Strings.T_Official_Measurement_uppercase, tf));
            cell.Colspan = 4;
            // Border values are bit flags, so adding TOP_BORDER and BOTTOM_BORDER draws both
            // rules.
            cell.Border = PdfPCell.TOP_BORDER + PdfPCell.BOTTOM_BORDER;
            cell.BorderWidthBottom = BorderWidth;
            cell.BorderWidthTop = BorderWidth;
            cell.BorderColor = BorderColor;
            cell.PaddingTop = 4;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);

            // Suffix for concentration labels, giving the unit per cubic centimetre before the
            // colon.
            string unitconc = " (1/cm³):";

            // date/time
            mainTable.AddCell(new Phrase(Strings.T_Date_Time + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.StartTime.ToString("yyyy-MM-dd,  HH:mm:ss"), fontNormal));
            // mean
            mainTable.AddCell(new Phrase(Strings.T_Mean_1 + unitconc, fontBold));
            // A negative mean prints the localized invalid text; zero or more is formatted with
            // the shared concentration format in the current culture.
            string mean = string.Format("{0}", mr.MeanValues[0] >= 0.0 ? mr.MeanValues[0].ToString(MeasurementStrings.ConcFormat, Infralution.Localization.Wpf.CultureManager.CurrentCulture) : Strings.T_Invalid);
            mainTable.AddCell(new Phrase(mean, fontNormal));
            // duration
            mainTable.AddCell(new Phrase(Strings.T_Duration + ":", fontBold));
            // Duration is in seconds: 125 gives a TimeSpan shown as 00:02:05.
            mainTable.AddCell(new Phrase(new TimeSpan(0, 0, mr.Duration).ToString(), fontNormal));
            // mean
            mainTable.AddCell(new Phrase(Strings.T_Mean_2 + unitconc, fontBold));
            mean = string.Format("{0}", mr.MeanValues[1] >= 0.0 ? mr.MeanValues[1].ToString(MeasurementStrings.ConcFormat, Infralution.Localization.Wpf.CultureManager.CurrentCulture) : Strings.T_Invalid);
            mainTable.AddCell(new Phrase(mean, fontNormal));
            // operator
            mainTable.AddCell(new Phrase(Strings.T_Operator + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.MachineOperator, fontNormal));
            // mean
            mainTable.AddCell(new Phrase(Strings.T_Mean_3 + unitconc, fontBold));
            mean = string.Format("{0}", mr.MeanValues[2] >= 0.0 ? mr.MeanValues[2].ToString(MeasurementStrings.ConcFormat, Infralution.Localization.Wpf.CultureManager.CurrentCulture) : Strings.T_Invalid);
            mainTable.AddCell(new Phrase(mean, fontNormal));
            // machine make
            mainTable.AddCell(new Phrase(Strings.T_Machine_Make + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.MachineMake, fontNormal));
            // overall mean
            mainTable.AddCell(new Phrase(Strings.T_Overall_Mean + unitconc, fontBold));
            string result = Strings.T_Invalid;
            // The overall mean is printed only when a result exists and is not Invalid; a missing
            // result and Invalid both show the invalid text.
            if (mr.Result.HasValue && (mr.Result != MeasurementResult.Invalid))
            {
                result = mr.OverallMean.ToString(MeasurementStrings.ConcFormat, Infralution.Localization.Wpf.CultureManager.CurrentCulture);
            }
            mainTable.AddCell(new Phrase(result, fontNormal));
            // machine model
            mainTable.AddCell(new Phrase(Strings.T_Machine_Model + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.MachineModel, fontNormal));
            // limit
            mainTable.AddCell(new Phrase(Strings.T_Limit + unitconc, fontBold));
            // The limit is fixed at 250000, and the format 0.##E0 prints it as 2.5E5, with the
            // decimal separator taken from the culture.
            mainTable.AddCell(new Phrase(250000F.ToString("0.##E0", Infralution.Localization.Wpf.CultureManager.CurrentCulture), fontNormal));
            // machine id
            mainTable.AddCell(new Phrase(Strings.T_Machine_Id + ":", fontBold));
            mainTable.AddCell(new Phrase(mr.MachineId, fontNormal));
            // pass/fail
            mainTable.AddCell(new Phrase(Strings.T_Result + ":", fontBold));
            result = Strings.T_Unknown;
            // Without a result the cell reads unknown. Otherwise the converter that TypeDescriptor
            // finds for the result's enum type turns the value into text for the current culture.
            if (mr.Result != null)
            {
                TypeConverter tc = TypeDescriptor.GetConverter(mr.Result);
                result = tc.ConvertToString(null, Infralution.Localization.Wpf.CultureManager.CurrentCulture, mr.Result);
            }
            // Unlike the other values, the result is printed in bold.
            mainTable.AddCell(new Phrase(result, fontBold));
            // engine id
            cell = new PdfPCell(new Phrase(Strings.T_Engine_Id + ":", fontBold));
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);
            cell = new PdfPCell(new Phrase(mr.EngineId, fontNormal));
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingBottom = 4;
            mainTable.AddCell(cell);
            cell = new PdfPCell(new Phrase(string.Empty, fontNormal));
            cell.Colspan = 2;
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);

            // ambient conditions
            iTextSharp.text.Font italicFont = iTextSharp.text.FontFactory.GetFont(FontFamily, 10, iTextSharp.text.Font.ITALIC);
            iTextSharp.text.Font ambientIF = iTextSharp.text.FontFactory.GetFont(FontFamily, 10, iTextSharp.text.Font.ITALIC | iTextSharp.text.Font.BOLD);
            iTextSharp.text.Chunk title = new iTextSharp.text.Chunk(Strings.T_Ambient_Conditions + ":", ambientIF);
            // "#;;0" prints humidity as a whole number. Its third section makes zero print as "0",
            // where "#" alone would print nothing. For example, 21.34 °C, 101.25 kPa and 45.6 %
            // give "21.3 °C,  101.3 kPa,  46 %RH".
            string conditions = string.Format(Infralution.Localization.Wpf.CultureManager.CurrentCulture, " {0:0.0} °C,  {1:0.0} kPa,  {2:#;;0} %{3}",
                mr.AmbientTemperature, mr.AmbientPressure, mr.AmbientHumidity, Strings.T_RH);
            Chunk values = new iTextSharp.text.Chunk(conditions, italicFont);
            Phrase ph = new Phrase();
            ph.Add(title);
            ph.Add(values);
            cell = new PdfPCell(ph);
            cell.Colspan = 4;
            cell.BorderWidthTop = 1.2F;
            cell.Border = PdfPCell.TOP_BORDER;
            cell.BorderColor = BaseColor.Gray;
            cell.PaddingBottom = 4;
            cell.VerticalAlignment = Element.ALIGN_CENTER;
            mainTable.AddCell(cell);

            // A nonzero error word adds the errors notice. The calibration-due bit is checked only
            // when that word is zero, so at most one of the two notices appears.
            if (mr.DeviceErrors != 0)
            {
                cell = new PdfPCell(new iTextSharp.text.Paragraph(Strings.T_Instrument_errors_were_detected, ambientIF));
                cell.Colspan = 4;
                cell.Border = PdfPCell.NO_BORDER;
                cell.PaddingBottom = 4;
                cell.VerticalAlignment = Element.ALIGN_CENTER;
                mainTable.AddCell(cell);
            }
            else if ((mr.DeviceStatus & StatusCalibrationPastDue) != 0)
            {
                cell = new PdfPCell(new iTextSharp.text.Paragraph(Strings.T_Calibration_is_past_due, ambientIF));
                cell.Colspan = 4;
                cell.Border = PdfPCell.NO_BORDER;
                cell.PaddingBottom = 4;
                cell.VerticalAlignment = Element.ALIGN_CENTER;
                mainTable.AddCell(cell);
            }

            // Each of the record's three ambient checks is read through its string indexer; a
            // non-empty string marks that condition, and its name joins a comma-separated list.
            string badconditions = string.Empty;
            if (!string.IsNullOrEmpty(mr["AmbientTemp"]))
            {
                badconditions += Strings.T_Ambient_Temperature + ", ";
            }
            if (!string.IsNullOrEmpty(mr["AmbientPressure"]))
            {
                badconditions += Strings.T_Ambient_Pressure + ", ";
            }
            if (!string.IsNullOrEmpty(mr["AmbientHumidity"]))
            {
                badconditions += Strings.T_Ambient_Humidity;
            }

            if (false == string.IsNullOrEmpty(badconditions))
            {
                // TrimEnd drops the trailing comma and space left when humidity is not in the
                // list: temperature and pressure alone build "Temperature, Pressure, ", which
                // prints as "Temperature, Pressure".
                string txt = string.Format("{0}: {1}", Strings.T_Ambient_conditions_out_of_range, badconditions.TrimEnd(',', ' '));
                cell = new PdfPCell(new iTextSharp.text.Paragraph(txt, ambientIF));
                cell.Colspan = 4;
                cell.Border = PdfPCell.NO_BORDER;
                cell.PaddingBottom = 4;
                cell.VerticalAlignment = Element.ALIGN_CENTER;
                mainTable.AddCell(cell);
            }

        }

        /// <summary>
        /// Fills the PDF document information with author, title, subject, a creator string
        /// carrying the entry assembly's version, the creation date and the producer. Two custom
        /// entries, Key and Serial, come from the record.
        /// </summary>
        void AddMetaData(MeasurementRecord mr, Document doc)
        {
            doc.AddAuthor(Strings.T_TELDEVIA_Inc);
            doc.AddTitle(Strings.T_Official_Measurement);
            doc.AddCreator(string.Format("Nanoparticle Emission Tester {0}", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
            doc.AddCreationDate();
            doc.AddSubject(Strings.T_Official_Measurement_Report);
            doc.AddProducer();
            doc.AddHeader("Key", mr.ApplicationKey);
            doc.AddHeader("Serial", mr.Serial);
        }
    }
}
