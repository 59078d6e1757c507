/*
 * Holds one diagnostic reading as a name, its display value and a flag marking whether that
 * reading is in error.
 */
namespace RALRITEC.Models
{
    public class DiagnosticItem
    {
        public DiagnosticItem(string name, string value, bool hasError)
        {
            ItemName = name;
            ItemValue = value;
            ItemHasError = hasError;
        }

        public string ItemName { get; set; }
        public string ItemValue { get; set; }
        public bool ItemHasError { get; set; }
    }
}
