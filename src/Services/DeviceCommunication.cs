/*
 * Keeps one reusable ClientSocket connection to a device and exchanges string commands and replies
 * over it. Connect resets the state, looks for a device address among network gateways if none is
 * set, defaults the port, then opens the socket. Send and SendAndReceive reopen the connection on
 * demand through OpenConnection, which reuses a socket that is still connected. A failed write, or
 * a read returning -1, closes the socket so that the next call reconnects. LastError holds the
 * message from the latest failure.
 */
using System;
using System.Net.NetworkInformation;

namespace RALRITEC.Services
{
    public class DeviceCommunication
    {
        /// <summary>
        /// Sentinel compared with CompareTo in Connect and OpenConnection, where it counts as "no
        /// address", the same as null or empty.
        /// </summary>
        private const string InvalidIPAddress = "0.0.0.0";

        /// <summary>
        /// Timeouts are in milliseconds. The read value is only the default for SendAndReceive and
        /// Receive, while the write value is always used.
        /// </summary>
        private const int readTimeout = 2000;
        private const int writeTimeout = 1000;

        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string LastError { get; set; }

        /// <summary>
        /// Null until OpenConnection builds a socket. Disconnect and a failed construction set it
        /// back to null.
        /// </summary>
        private ClientSocket clientSocket;

        public DeviceCommunication()
        {
        }

        public DeviceCommunication(string addr, int portNumber)
        {
            IpAddress = addr;
            Port = portNumber;
        }

        public bool Connect()
        {
            //Disconnect first, then start over.
            Disconnect();

            LastError = string.Empty;

            //If the IP is invalid, attempt to find one
            if ((string.IsNullOrEmpty(IpAddress)) || (IpAddress.CompareTo(DeviceCommunication.InvalidIPAddress) == 0))
            {
                // FindDevice returns an empty string when no gateway matches, so OpenConnection
                // then fails with the unknown-address message.
                IpAddress = FindDevice("169.254");
            }

            if (Port <= 0)
            {
                // Applied only when Port is zero or negative; any positive value set earlier is
                // kept.
                Port = 3602;
            }

            return OpenConnection(IpAddress, Port);
        }

        public void Disconnect()
        {
            CloseConnection();
            // Close alone keeps the object; nulling it makes the next OpenConnection build a new
            // socket.
            clientSocket = null;
        }

        public bool SendAndReceive(string command, out string response, int msTimeout = readTimeout)
        {
            response = string.Empty;
            LastError = string.Empty;

            //First ensure that the device is connected.
            if (!OpenConnection(IpAddress, Port))
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine("Sending command " + command);
            // A write count of 0 is treated as failure.
            if (clientSocket.Write(command, writeTimeout) == 0)
            {
                LastError = clientSocket.LastError;
                CloseConnection();
                return false;
            }

            int rxResult;
            // Only -1 closes the connection. A result of 0 leaves the socket open, and the method
            // returns false with LastError empty.
            if ((rxResult = clientSocket.Read(out response, msTimeout)) == -1)
            {
                System.Diagnostics.Trace.WriteLine("SendAndReceive(): clientSocket read failed, closing connection.");
                LastError = clientSocket.LastError;
                CloseConnection();
                return false;
            }

            System.Diagnostics.Trace.WriteLine("rxResult = " + rxResult + " Response = " + response);

            return rxResult > 0;
        }

        public bool Send(string command)
        {
            //First ensure that the device is connected.
            if (!OpenConnection(IpAddress, Port))
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine("Sending command " + command);
            if (clientSocket.Write(command, writeTimeout) == 0)
            {
                LastError = clientSocket.LastError;
                CloseConnection();
                return false;
            }
            return true;
        }

        public int Receive(out string response, int msTimeout = readTimeout)
        {
            int rxResult = 0;
            response = string.Empty;
            // Relies on a socket left by an earlier Connect, Send or SendAndReceive. Unlike those
            // methods, it neither reconnects nor sets LastError, and it passes back the raw read
            // count.
            rxResult = clientSocket.Read(out response, msTimeout);
            System.Diagnostics.Trace.WriteLine("ReceiveResponse " + response);
            return rxResult;
        }

        private void CloseConnection()
        {
            if (clientSocket != null)
            {
                clientSocket.Close();
            }
        }

        private bool OpenConnection(string addr, int p)
        {
            LastError = string.Empty;

            //Check for an invalid address
            if ((string.IsNullOrEmpty(addr)) || (addr.CompareTo(InvalidIPAddress) == 0))
            {
                LastError = Resources.Strings.T_Unknown_address;
                return false;
            }

            //Do we already have an open connection?
            if ((clientSocket != null) && (clientSocket.IsConnected()))
            {
                return true;
            }

            //If a client socket exists but isn't connected, delete it.
            if (clientSocket != null)
            {
                // Closes a socket that has stopped being connected before a new one replaces it.
                clientSocket.Close();
            }

            try
            {
                clientSocket = new ClientSocket(addr, p);
            }
            catch (ClientSocketException e)
            {
                LastError = e.Message;
                // When the constructor throws, the assignment never happens, so this closes the
                // earlier stale socket, if any, before dropping it.
                if (clientSocket != null)
                {
                    clientSocket.Close();
                }
                clientSocket = null;
                return false;
            }

            // A socket that constructs without throwing is taken as an open connection.
            return true;
        }

        private string FindDevice(string addrGrp)
        {
            string devIpAddress = String.Empty;
            bool foundLocation = false;

            //Get the available interfaces 
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Once a match is found, the outer loop keeps running but skips the inner scan, so the
            // first matching gateway in enumeration order is returned.
            foreach (NetworkInterface ni in networkInterfaces)
            {
                if (!foundLocation)
                {
                    //Check the Ethernet adapter(s).
                    foreach (GatewayIPAddressInformation gwAddress in ni.GetIPProperties().GatewayAddresses)
                    {
                        if (gwAddress.Address.ToString().StartsWith(addrGrp)) //169.254
                        {
                            devIpAddress = gwAddress.Address.ToString();
                            foundLocation = true;
                            break;
                        }
                    }
                }
            }

            return devIpAddress;
        }
    }
}
