using System;
using System.Net.Sockets;
using System.Text;

namespace RALRITEC.Services
{
    /// <summary>
    /// Raised when a ClientSocket can't connect; the message gives the reason.
    /// </summary>
    public class ClientSocketException : Exception
    {
        public ClientSocketException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A TCP connection to the instrument that exchanges ASCII text.
    /// </summary>
    public class ClientSocket
    {
        private const int ConnectTimeout = 3000;
        private const int BufferSize = 8192;

        private TcpClient client;
        private Socket socket;

        public string LastError { get; private set; }

        /// <summary>
        /// Connects at once; throws ClientSocketException when the connection can't be made.
        /// </summary>
        public ClientSocket(string address, int port)
        {
            LastError = string.Empty;
            client = new TcpClient();
            try
            {
                IAsyncResult connecting = client.BeginConnect(address, port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeout))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                client.EndConnect(connecting);
                socket = client.Client;
                socket.NoDelay = true;
            }
            catch (Exception e)
            {
                client.Close();
                client = null;
                LastError = string.Format("{0}:{1}: {2}", address, port, e.Message);
                throw new ClientSocketException(LastError, e);
            }
        }

        /// <summary>
        /// Sends the text; returns the bytes sent, or 0 on failure with LastError set.
        /// </summary>
        public int Write(string text, int msTimeout)
        {
            try
            {
                socket.SendTimeout = msTimeout;
                return socket.Send(Encoding.ASCII.GetBytes(text));
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return 0;
            }
        }

        /// <summary>
        /// Returns the bytes received: 0 when nothing came within msTimeout, -1 when the connection
        /// failed or the peer closed it (LastError set).
        /// </summary>
        public int Read(out string text, int msTimeout)
        {
            text = string.Empty;
            try
            {
                if (!socket.Poll(msTimeout * 1000, SelectMode.SelectRead))
                {
                    return 0;
                }

                var received = new StringBuilder();
                var buffer = new byte[BufferSize];
                int total = 0;
                do
                {
                    int n = socket.Receive(buffer);
                    if (n == 0)
                    {
                        break;
                    }
                    received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    total += n;
                } while (socket.Available > 0);

                if (total == 0)
                {
                    LastError = Resources.Strings.T_No_response_from_instrument;
                    return -1;
                }
                text = received.ToString();
                return total;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return -1;
            }
        }

        public bool IsConnected()
        {
            try
            {
                return socket != null && socket.Connected &&
                       !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
            }
            client = null;
            socket = null;
        }
    }
}
