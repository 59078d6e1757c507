// Plain stand-in for the nanoparticle emission tester instrument, which is not here. It answers the
// text commands that the program sends over TCP, from its own state, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Instrument
{
    public class InstrumentServer
    {
        private const string CRLF = "\r\n";
        private const uint Sampling = 0x200;
        private const uint Fifo = 0x1;
        private const int SecondsPerRecord = 60;

        private readonly object stateLock = new object();
        private readonly List<StoredRecord> records = new List<StoredRecord>();
        private readonly Random random = new Random();
        private TcpListener listener;
        private Thread acceptThread;
        private volatile bool stopping;

        // Run settings and the run in progress.
        private int dataRateFlag = 1;
        private int duration = 40;
        private bool running;
        private int runNumber;
        private int runSecond;
        private DateTime runStart;
        private List<float> runReadings = new List<float>();

        public string Model { get; set; } = "NPET-1";
        public string Serial { get; set; } = "SN0001";
        public string FirmwareVersion { get; set; } = "1.0.0";
        /// <summary>The application version the instrument requires for an official run.</summary>
        public string DeviceId { get; set; } = "1.0.0.0";
        public DateTime CalibrationDate { get; set; } = DateTime.Today.AddDays(-30);
        /// <summary>The status word outside a run; 0x80 is Idle.</summary>
        public uint IdleStatus { get; set; } = 0x80;
        public uint Errors { get; set; }
        public int MinConcentration { get; set; } = 200000;
        public int MaxConcentration { get; set; } = 249999;
        public float AmbientPressure { get; set; } = 101.3f;
        public float AmbientTemperature { get; set; } = 22f;
        public float AmbientHumidity { get; set; } = 40f;

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one, which Port then gives.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            acceptThread = new Thread(AcceptClients) { IsBackground = true };
            acceptThread.Start();
        }

        public void Stop()
        {
            stopping = true;
            listener.Stop();
        }

        private void AcceptClients()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var pending = new StringBuilder();
                var buffer = new byte[4096];
                try
                {
                    int n;
                    while (!stopping && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        string text = pending.ToString();
                        int end;
                        while ((end = text.IndexOf(CRLF, StringComparison.Ordinal)) >= 0)
                        {
                            string command = text.Substring(0, end).Trim();
                            text = text.Substring(end + CRLF.Length);
                            if (command.Length == 0)
                                continue;
                            // Each reply goes out in one write.
                            byte[] reply = Encoding.ASCII.GetBytes(Answer(command));
                            stream.Write(reply, 0, reply.Length);
                        }
                        pending.Clear().Append(text);
                    }
                }
                catch (Exception)
                {
                    // The program closed or dropped the connection.
                }
            }
        }

        /// <summary>The reply to one command, ending with CR LF.</summary>
        public string Answer(string command)
        {
            string[] parts = command.Split(new[] { ' ' }, 2);
            string name = parts[0].ToUpperInvariant();
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            CultureInfo ci = CultureInfo.InvariantCulture;

            lock (stateLock)
            {
                switch (name)
                {
                    case "RDMN": return Model + CRLF;
                    case "RDSN": return Serial + CRLF;
                    case "RDBS": return FirmwareVersion + CRLF;
                    case "RSID": return DeviceId + CRLF;
                    case "RSCALDATE": return CalibrationDate.ToString("yyyy/MM/dd", ci) + CRLF;
                    case "RMSEINT": return string.Format(ci, "{0},{1}", running ? Sampling : IdleStatus, Errors) + CRLF;
                    case "RMDIAGVERBOSE": return Diagnostics();
                    case "WSFDR":
                        return SetNumber(argument, v => dataRateFlag = v);
                    case "WSSDUR":
                        return SetNumber(argument, v => duration = v);
                    case "WSPUMPSEN":
                    case "WSNOS":
                    case "WSTESTTYPE":
                        return SetNumber(argument, v => { });
                    case "WDDATETIME":
                    case "DOEMPTYFIFO":
                        return "OK" + CRLF;
                    case "MSTOP":
                        if (running)
                            EndRun();
                        return "OK" + CRLF;
                    case "MSTART":
                        StartRun();
                        return "OK" + CRLF;
                    case "RDRTDATA": return RealTimePacket();
                    case "DBRDLEN": return records.Count.ToString(ci) + CRLF;
                    case "DBRDRECORDI":
                        int index;
                        if (int.TryParse(argument, out index) && index >= 1 && index <= records.Count)
                            return records[index - 1].Text;
                        break;
                    case "DBDELRECORD":
                        uint id;
                        if (uint.TryParse(argument, out id) && records.RemoveAll(r => r.Id == id) > 0)
                            return "OK" + CRLF;
                        break;
                    case "DBDELETE":
                        records.Clear();
                        return "OK" + CRLF;
                }
            }
            return "ERROR" + CRLF;
        }

        private static string SetNumber(string argument, Action<int> set)
        {
            int value;
            if (!int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return "ERROR" + CRLF;
            set(value);
            return "OK" + CRLF;
        }

        private string Ambient()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", AmbientPressure, AmbientTemperature, AmbientHumidity);
        }

        private uint NewestRecordId()
        {
            return records.Count == 0 ? 0 : records[records.Count - 1].Id;
        }

        private void StartRun()
        {
            int lastRun = records.Count == 0 ? 0 : (int)(records.Max(r => r.Id) >> 16);
            runNumber = Math.Max(runNumber, lastRun) + 1;
            runSecond = 0;
            runStart = DateTime.Now;
            runReadings = new List<float>();
            running = true;
        }

        private string RealTimePacket()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            uint status = running ? Sampling : IdleStatus;
            var lines = new List<string>();

            if (running)
            {
                runSecond++;
                if (dataRateFlag == 1)
                {
                    for (int i = 1; i <= 10; i++)
                        lines.Add(string.Format(ci, "{0},{1}", (runSecond - 1) * 10 + i, Reading()));
                }
                else
                {
                    lines.Add(string.Format(ci, "{0},{1}", runSecond * 10, Reading()));
                }
                if (runSecond >= duration)
                    status |= Fifo;
            }

            sb.Append(NewestRecordId().ToString(ci)).Append(CRLF);
            sb.Append(Errors.ToString(ci)).Append(CRLF);
            sb.Append(status.ToString(ci)).Append(CRLF);
            sb.Append(Ambient()).Append(CRLF);
            sb.Append(dataRateFlag.ToString(ci)).Append(CRLF);
            sb.Append("N=").Append(lines.Count.ToString(ci)).Append(CRLF);
            foreach (string line in lines)
                sb.Append(line).Append(CRLF);
            sb.Append("ENDDATA").Append(CRLF);

            if (running && runSecond >= duration)
                EndRun();
            return sb.ToString();
        }

        private float Reading()
        {
            float value = random.Next(MinConcentration, MaxConcentration + 1);
            runReadings.Add(value);
            return value;
        }

        /// <summary>Stores the run's readings as records of up to 60 seconds each.</summary>
        private void EndRun()
        {
            running = false;
            int perSecond = dataRateFlag == 1 ? 10 : 1;
            int seconds = runReadings.Count / perSecond;
            for (int part = 1, first = 0; first < seconds; part++, first += SecondsPerRecord)
            {
                int partSeconds = Math.Min(SecondsPerRecord, seconds - first);
                float[] values = runReadings.Skip(first * perSecond).Take(partSeconds * perSecond).ToArray();
                records.Add(new StoredRecord(((uint)runNumber << 16) | (uint)part,
                    RecordText(runNumber, part, runStart.AddSeconds(first), partSeconds, values)));
            }
            runReadings = new List<float>();
        }

        private string RecordText(int run, int part, DateTime start, int seconds, float[] values)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append((((uint)run << 16) | (uint)part).ToString(ci)).Append(CRLF);
            sb.AppendFormat(ci, "{0},{1}", run, part).Append(CRLF);
            sb.Append(start.ToString("MM/dd/yyyy HH:mm:ss", ci)).Append(CRLF);
            sb.Append(CalibrationDate.Date.ToString("MM/dd/yyyy HH:mm:ss", ci)).Append(CRLF);
            sb.Append(FirmwareVersion).Append(CRLF);
            sb.AppendFormat(ci, "{0:0.0}", AmbientPressure).Append(CRLF);
            sb.AppendFormat(ci, "{0:0.0}", AmbientTemperature).Append(CRLF);
            sb.AppendFormat(ci, "{0:0.0}", AmbientHumidity).Append(CRLF);
            sb.Append(seconds.ToString(ci)).Append(CRLF);
            sb.Append(Errors.ToString(ci)).Append(CRLF);
            sb.Append(dataRateFlag.ToString(ci)).Append(CRLF);
            sb.Append("N=").Append(values.Length.ToString(ci)).Append(CRLF);
            for (int i = 0; i < values.Length; i++)
                sb.AppendFormat(ci, "{0},{1}", i + 1, values[i]).Append(CRLF);
            return sb.ToString();
        }

        private string Diagnostics()
        {
            double freeMemory = 100.0 * (1300 - records.Count) / 1300;
            var rows = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("Catalytic Stripper Temperature", 350),
                new KeyValuePair<string, double>("Sample Flow", 0.7),
                new KeyValuePair<string, double>("Bypass Flow", 0.6),
                new KeyValuePair<string, double>("Dilution Flow", 6.3),
                new KeyValuePair<string, double>("Dilution Ratio", 10),
                new KeyValuePair<string, double>("Saturator Temperature", 28),
                new KeyValuePair<string, double>("Condenser Temperature", 20),
                new KeyValuePair<string, double>("Optics Temperature", 25),
                new KeyValuePair<string, double>("Laser Current", 28),
                new KeyValuePair<string, double>("Ambient Pressure", AmbientPressure),
                new KeyValuePair<string, double>("Ambient Temperature", AmbientTemperature),
                new KeyValuePair<string, double>("Ambient Humidity", AmbientHumidity),
                new KeyValuePair<string, double>("Available Flash Memory", freeMemory)
            };
            var sb = new StringBuilder();
            foreach (var row in rows)
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1:0.###}", row.Key, row.Value).Append(CRLF);
            sb.Append("ENDDIAG").Append(CRLF);
            return sb.ToString();
        }

        private class StoredRecord
        {
            public StoredRecord(uint id, string text)
            {
                Id = id;
                Text = text;
            }

            public uint Id { get; private set; }
            public string Text { get; private set; }
        }
    }
}
