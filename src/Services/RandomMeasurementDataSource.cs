/*
 * Simulates a measuring device without any I/O, so identity, status, calibration and
 * record-management calls return fixed or random values. StartMeasurement sizes a buffer of
 * duration × rate values, reads optional concentration ranges from RALRITEC.ini beside the
 * assembly, and starts a one-second timer. On each tick, OnTimerElapsed has ReadRealTimeData build
 * a SampleDataPacket, store its values and raise MeasurementDataArrived through the dispatcher
 * captured at construction, and after the last second it raises MeasurementComplete(true).
 * StopMeasurement ends a run early, and ReadMeasurementRecord packages the last run's buffer into
 * a MeasurementRecord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Windows.Threading;
using RALRITEC.Models;

namespace RALRITEC.Services
{
	using Timer = System.Timers.Timer;

	public class RandomMeasurementDataSource : IMeasurementDataSource
	{
		private const int TIMER_INTERVAL = 1000;
		private const int maxMeasurementRecords = 1300;
		private const string CRLF = "\r\n";

		private int _elapsed;
		private int _measurementLength;
		private Timer _timer;
		private DateTime _startTime;
		private float[] measurementValues;
		private int _dataRate;
		private Dispatcher dispatcher;
		/// <summary>
		/// Static, so every instance shares it. Each StartMeasurement increments it, and it serves
		/// as run ID, record count and SampleId.
		/// </summary>
		private static int _nextId;
		private int[] minConc;
		private int[] maxConc;

		public event Action<SampleDataPacket> MeasurementDataArrived;
		public event Action<bool> MeasurementComplete;

		private readonly Random rand = new Random();

		public RandomMeasurementDataSource(string ipAddress, int port)
		{
			// Events are invoked through this thread's dispatcher, so handlers run on the creating
			// thread rather than on the timer's thread.
			dispatcher = Dispatcher.CurrentDispatcher;
			ConnectToDevice(ipAddress, port, false);
		}

		public string IpAddress { get; set; }
		public int Port { get; set; }
		public string Model { get; set; }
		public string Serial { get; set; }
		public string FirmwareVersion { get; set; }
		public uint DeviceStatus { get; set; }
		public uint DeviceErrors { get; set; }

		/// <summary>
		/// Flag to indicate if the attached device has been found & initialized
		/// </summary>
		public bool DeviceFound { get; set; }

		public bool ConnectToDevice(string ipAddress, int port, bool doDeviceReset = false)
		{
			IpAddress = ipAddress;
			Port = port;
			Model = "3795";
			Serial = "20139273795";
			FirmwareVersion = "1.04";
			DeviceStatus = 0;
			DeviceErrors = 0;
			DeviceFound = true;
			return DeviceFound;
		}

		public void Disconnect() { }

		public string GetLastError()
		{
			return string.Empty;
		}


		public string GetDeviceErrorString(uint errorCode, uint statusCode, char separator = '\x0D')
		{
			return String.Empty;
		}

		public bool EnablePumps(bool on = true)
		{
			return true;
		}

		/// <summary>
		/// Must follow StartMeasurement, which allocates the buffer. The buffer is cut to rate ×
		/// elapsed seconds, so rate 10 stopped after 12 ticks keeps 120 values. MeasurementComplete
		/// then reports true unless abort is set.
		/// </summary>
		public bool StopMeasurement(bool abort = false)
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Dispose();
				_timer = null;

			}
			List<float> newVals = new List<float>();
			newVals.AddRange(this.measurementValues);
			// trim off extra values
			this.measurementValues = new float[(_dataRate * _elapsed)];
			newVals.CopyTo(0, this.measurementValues, 0, measurementValues.Length);

			if (MeasurementComplete != null)
			{

				dispatcher.Invoke(MeasurementComplete, !abort);
			}
			
			return true;
		}

		/// <summary>
		/// recordIndex is ignored, and the record shares the last run's buffer array and derives
		/// Duration from it, so 400 values at rate 10 give 40 s. Ambient values are random integers
		/// with exclusive upper bounds, so temperature falls in 20–24.
		/// </summary>
		public bool ReadMeasurementRecord(uint recordIndex, out MeasurementRecord mr)
		{
			mr = new MeasurementRecord();
			
			mr.StartTime = _startTime;
			mr.CalDate = DateTime.Now;
			mr.DeviceErrors = 0;
			mr.DataRate = _dataRate;

			mr.ConcentrationData = measurementValues;

			mr.Duration = mr.ConcentrationData.Length/mr.DataRate;
			mr.AmbientTemperature = rand.Next(20, 25);
			mr.AmbientPressure = rand.Next(97, 105);
			mr.AmbientHumidity = rand.Next(34, 37);
			mr.SampleId = (uint) _nextId;
			mr.DataId = 1;
			mr.RecordId = ( mr.SampleId << 16 ) | mr.DataId;

			return true;
		}

		public bool DeleteMeasurementRecord(uint recordId)
		{
			return true;
		}

		public bool GetCalibrationStatus()
		{
			return true;
		}

		/// <summary>
		/// Always reports 30 days before now, and assignments are ignored.
		/// </summary>
		public DateTime CalibrationDate 
		{ 
			get
			{
				return DateTime.Now - TimeSpan.FromDays(30);
			}
			set
			{ 
				// no op
			}
		}

		public uint CalibrationStatus 
		{ 
			get { return 0; }
			set 
			{
				// no op
			}
		}

		public string DeviceID { get; set; }


		public bool GetDeviceStatus()
		{
			DeviceErrors = 0;
			DeviceStatus = 0;
			
			return true;
		}


		public int MaxMeasurementRecords { get { return maxMeasurementRecords; } set { }  }

		/// <summary>
		/// Builds "name: value " lines ending in CRLF and closes them with an ENDDIAG line. Next's
		/// upper bound is exclusive, so Next(28, 29) always yields 28 and the saturator line reads
		/// "28".
		/// </summary>
		public bool ReadDiagnostics(out string diagnostics)
		{
			diagnostics = string.Empty;
			var sb = new StringBuilder();
			Random r = new Random();
			sb.AppendFormat("{0}: {1} {2}", "Catalytic Stripper Temperature", 400, CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Sample Flow", "0.7", CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Bypass Flow", "0.6", CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Dilution Flow", "6.3", CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Dilution Ratio", "10", CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Dilution Return Flow", "6.2", CRLF);
			var sat = Convert.ToSingle(r.Next(28, 29));
			sb.AppendFormat("{0}: {1} {2}", "Saturator Temperature", sat.ToString("#.#"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Condenser Temperature", Convert.ToSingle(r.Next(20, 21)).ToString("#.#"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Optics Temperature", "25", CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Laser Current", Convert.ToSingle(r.Next(28, 29)).ToString("#.0"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Ambient Pressure", r.Next(97, 105).ToString("#.00"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Ambient Temperature", r.Next(20, 25).ToString("#.0"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Ambient Humidity", r.Next(34, 44).ToString("#.0"), CRLF);
			sb.AppendFormat("{0}: {1} {2}", "Available Flash Memory", "99.98", CRLF);
			sb.AppendFormat("ENDDIAG{0}", CRLF);

			diagnostics = sb.ToString();
			return true;
		}

		public int RunId { get { return _nextId; } }

		public bool GetNumberOfMeasurementRecords(out uint numRecords)
		{
			numRecords = (uint)_nextId;
			return true;
		}

		public bool StartMeasurement(int dataRate, int duration, MeasurementMode mode)
		{
			this._measurementLength = duration;
			_startTime = DateTime.Now;
			this._dataRate = dataRate;
			// Example: 40 s at 10 values per second allocates 400 slots, which ticks fill by
			// elapsed second.
			measurementValues = new float[duration*dataRate];
			// The defaults give the same 200000–249999 spread used outside the ini windows.
			minConc = new int[3] {200000, 200000, 200000};
			maxConc = new int[3] {250000, 250000, 250000 };
			string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string fullPathName = Path.Combine(rootPath, "RALRITEC.ini");
			// Each line of RALRITEC.ini must hold "min,max" for one of the three windows, with at most
			// three lines. A field that fails to parse becomes 0, and min must not exceed max or
			// Next throws.
			if (File.Exists(fullPathName))
			{
				var vals = File.ReadAllLines(fullPathName);

				char[] delimeters = new char[] {','};
				int idx = 0;
				foreach (var val in vals)
				{
					var values = val.Split(delimeters);
					int.TryParse(values[0], out minConc[idx]);
					int.TryParse(values[1], out maxConc[idx]);
					idx++;
				}
			}
			// start timer
			_timer = new Timer(TIMER_INTERVAL);
			_timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
			_timer.Start();
			// The counter is reset after Start, and the first Elapsed event arrives only after the
			// 1000 ms interval.
			_elapsed = 0;
			// The first run gets ID 1, which ReadRealTimeData and ReadMeasurementRecord then stamp
			// into their output.
			_nextId++;
			return true;
		}

		private bool ReadRealTimeData()
		{
			int concentrationIndex;
			SampleDataPacket data = new SampleDataPacket();
			data.DeviceErrors = 0;
			data.RecordId = (uint)_nextId;
			if(_elapsed <= _measurementLength)
			{
				data.DeviceStatus = 0x200;
			}
			else
			{
				data.DeviceStatus = 0;
			}

			// At rate 1, a single value goes into the packet with TimeIndex = elapsed × 10, so
			// second 7 gives 70.
			if (_dataRate == 1)
			{
				data.TimeIndex = _elapsed * 10;
				data.Count = 1;
				data.ConcentrationData.Add(rand.Next(200000, 250000));
			}
			else
			{
				// Each tick adds ten values starting at (elapsed − 1) × rate, so second 3 at rate
				// 10 fills slots 20–29 and sets TimeIndex 21.
				concentrationIndex = (_elapsed - 1) * _dataRate;
				data.Count = 10;
				data.TimeIndex = concentrationIndex + 1;
				for (int idx = 0; idx < 10; idx++)
				{

					// Seconds 16–20, 26–30 and 36–40 use the RALRITEC.ini ranges in order. All other
					// seconds use 200000–249999.
					if (_elapsed > 15 && _elapsed <= 20)
					{
						data.ConcentrationData.Add(rand.Next(minConc[0], maxConc[0]));
						measurementValues[concentrationIndex + idx] = data.ConcentrationData[idx];
					}
					else if (_elapsed > 25 && _elapsed <= 30)
					{
						data.ConcentrationData.Add(rand.Next(minConc[1], maxConc[1]));
						measurementValues[concentrationIndex + idx] = data.ConcentrationData[idx];
					}
					else if (_elapsed > 35 && _elapsed <= 40)
					{
						data.ConcentrationData.Add(rand.Next(minConc[2], maxConc[2]));
						measurementValues[concentrationIndex + idx] = data.ConcentrationData[idx];
					}
					else
					{
						data.ConcentrationData.Add(rand.Next(200000, 250000));
						measurementValues[concentrationIndex + idx] = data.ConcentrationData[idx];
					}
				}
			}

			// Next(25, 25) returns 25, so temperature is constant, while pressure falls in 99–104
			// and humidity in 30–34.
			data.AmbientTemperature = rand.Next(25, 25);
			data.AmbientPressure =  rand.Next(99, 105);
			data.AmbientHumidity = rand.Next(30, 35);

			if (MeasurementDataArrived != null)
			{
				dispatcher.Invoke(MeasurementDataArrived, data);
			}

			return true;

		}

		/// <summary>
		/// Runs on a thread-pool thread. Stopping first keeps ticks from overlapping while the
		/// packet is built, and the timer restarts only while elapsed &lt; length. With length 40,
		/// the 40th tick sends its packet, raises MeasurementComplete(true) and leaves the timer
		/// stopped.
		/// </summary>
		private void OnTimerElapsed(object sender, EventArgs e)
		{
			_timer.Stop();
			_elapsed++;

			ReadRealTimeData();
			if (_elapsed < _measurementLength)
			{
				_timer.Start();
			}
			else
			{
				if (this.MeasurementComplete != null)
				{
					dispatcher.Invoke(MeasurementComplete, true);
				}

			}
		}

		public bool ClearLoggedData()
		{
			return true;
		}
	}
}
