/*
 * Provides a shared format string that shows concentrations in two-decimal scientific notation and
 * zero as "0.0".
 */
namespace RALRITEC.Models
{
	public class MeasurementStrings
	{
		public MeasurementStrings() { }
		public static string ConcFormat = "0.00E0;-0.00E0;0.0";
	}
}
