/*
 * Carries one tick of real-time data from a data source to MeasurementDataArrived handlers: time
 * index, value count, device flags, ambient readings and concentrations. Both constructors create
 * an empty list so producers can Add values directly.
 */
using System.Collections.Generic;

namespace RALRITEC.Models
{
	public class SampleDataPacket
	{
		private List<float> concentrationData;

		public SampleDataPacket()
		{
			concentrationData = new List<float>();
		}

		public SampleDataPacket(int sec, int count)
		{
			TimeIndex = sec;
			Count = count;
			concentrationData = new List<float>();
		}

		public uint RecordId { get; set; }
		public int TimeIndex { get; set; }
		public uint DeviceStatus { get; set; }
		public uint DeviceErrors { get; set; }
		public float AmbientTemperature { get; set; }
		public float AmbientPressure { get; set; }
		public float AmbientHumidity { get; set; }
		public int DataRate { get; set; }
		public int Count { get; set; }
		public List<float> ConcentrationData
		{
			get { return concentrationData; }
			set { concentrationData = value; }
		}

		public string CommunicationError { get; set; }
	}
}
