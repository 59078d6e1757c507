/*
 * Checks ClientSocket against a real loopback TcpListener. One test walks a connection through a
 * write, a read of data, a read that times out with 0, and a read after the peer closes that gives
 * -1, with IsConnected following. The other connects where nothing listens and expects a
 * ClientSocketException naming the port. FreePort is also used by InstrumentTests.
 */
using System.Net;
using System.Net.Sockets;
using RALRITEC.Services;
using Xunit;

namespace RALRITEC.Tests
{
    public class ClientSocketTests
    {
        [Fact]
        public void ReadReturnsDataThenZeroOnTimeoutThenMinusOneWhenThePeerCloses()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // The constructor connects at once, and the listener's backlog completes that
                // connection before AcceptTcpClient takes it.
                var socket = new ClientSocket("127.0.0.1", port);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    Assert.Equal(6, socket.Write("RDMN\r\n", 1000));
                    var buffer = new byte[6];
                    Assert.Equal(6, peer.GetStream().Read(buffer, 0, 6));
                    peer.GetStream().Write(new byte[] { (byte)'O', (byte)'K' }, 0, 2);

                    string text;
                    Assert.Equal(2, socket.Read(out text, 1000));
                    Assert.Equal("OK", text);
                    // Nothing more was sent, so the 100 ms read times out with 0 and the
                    // connection still counts as open.
                    Assert.Equal(0, socket.Read(out text, 100));
                    Assert.True(socket.IsConnected());
                }

                string rest;
                // Leaving the using block closed the peer, so the read sees the end of the stream
                // and gives -1.
                Assert.Equal(-1, socket.Read(out rest, 1000));
                Assert.False(socket.IsConnected());
                socket.Close();
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// A port on 127.0.0.1 where nothing listens.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectingWhereNothingListensThrowsWithTheReason()
        {
            int port = FreePort();

            var e = Assert.Throws<ClientSocketException>(() => new ClientSocket("127.0.0.1", port));
            Assert.Contains(port.ToString(), e.Message);
        }
    }
}
