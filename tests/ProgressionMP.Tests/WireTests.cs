/*
 * Exercises the wire layer at three levels: ByteWriter and ByteReader round trips in memory, GZip
 * compression, and Connection framing over a loopback socket. The socket tests start a Server on a
 * port from FreePort and connect to it. They then poll the server's Accepted queue, or a
 * connection's Incoming queue or Closed flag, every 10 ms for up to 200 tries, about two seconds,
 * before asserting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProgressionMP.Net;
using Xunit;

namespace ProgressionMP.Tests
{
    // S20: the wire layer (frames, strings, bytes, gzip, a bad frame length).
    public class WireTests
    {
        [Fact]
        public void ValuesRoundTripAndKeepNullApartFromEmpty()
        {
            // Values must come back in the order and type they were written, and the reader must
            // tell a null string or byte array apart from an empty one.
            var w = new ByteWriter();
            w.WriteString(null);
            w.WriteString("");
            w.WriteString("héllo");
            w.WriteBytes(null);
            w.WriteBytes(new byte[] { 1, 2, 3 });
            w.WriteInt(-7);
            var r = new ByteReader(w.ToArray());
            Assert.Null(r.ReadString());
            Assert.Equal("", r.ReadString());
            Assert.Equal("héllo", r.ReadString());
            Assert.Null(r.ReadBytes());
            Assert.Equal(new byte[] { 1, 2, 3 }, r.ReadBytes());
            Assert.Equal(-7, r.ReadInt());
            // AtEnd shows the reader used exactly the bytes the writer produced, with nothing left
            // over.
            Assert.True(r.AtEnd);

            // A length prefix past the data reads only the bytes that are there.
            var big = new ByteWriter();
            // A length prefix of int.MaxValue followed by the single byte 65 must yield just that
            // byte, or the one-character string "A", rather than an error.
            big.WriteInt(int.MaxValue);
            big.WriteByte(65);
            Assert.Equal(new byte[] { 65 }, new ByteReader(big.ToArray()).ReadBytes());
            Assert.Equal("A", new ByteReader(big.ToArray()).ReadString());
        }

        [Fact]
        public void GzipRoundTrips()
        {
            byte[] data = new byte[10000];
            // The fixed seed gives the same 10000 bytes on each run.
            new Random(3).NextBytes(data);
            Assert.Equal(data, GZip.Decompress(GZip.Compress(data)));
        }

        static (Connection client, Connection server) Pair(out Server server)
        {
            server = new Server(FreePort());
            var client = Connection.Connect("127.0.0.1", server.Port);
            Connection accepted = null;
            // If no connection is accepted within about two seconds, accepted stays null and the
            // calling test fails when it uses it.
            for (int i = 0; i < 200 && !server.Accepted.TryDequeue(out accepted); i++) Thread.Sleep(10);
            return (client, accepted);
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free port; the listener is stopped again so that
            // Server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void FramesArriveWithTypeAndPayload()
        {
            var (client, accepted) = Pair(out var server);
            try
            {
                client.Send(Packet.Chat, new byte[] { 9, 8 });
                // A null payload must arrive as an empty array, as the Assert.Empty on f2
                // requires.
                client.Send(Packet.Ping, (byte[])null);
                NetFrame f1 = default, f2 = default;
                for (int i = 0; i < 200 && accepted.Incoming.Count < 2; i++) Thread.Sleep(10);
                Assert.True(accepted.Incoming.TryDequeue(out f1));
                Assert.True(accepted.Incoming.TryDequeue(out f2));
                Assert.Equal(Packet.Chat, f1.type);
                Assert.Equal(new byte[] { 9, 8 }, f1.data);
                Assert.Equal(Packet.Ping, f2.type);
                Assert.Empty(f2.data);
            }
            finally { client.Close("test"); accepted.Close("test"); server.Stop(); }
        }

        [Fact]
        public void BadFrameLengthClosesTheConnection()
        {
            var server = new Server(FreePort());
            using var raw = new TcpClient("127.0.0.1", server.Port);
            Connection accepted = null;
            for (int i = 0; i < 200 && !server.Accepted.TryDequeue(out accepted); i++) Thread.Sleep(10);
            // Four zero bytes read as a frame of length 0, which the connection must reject by
            // closing with that length in its reason.
            raw.GetStream().Write(new byte[] { 0, 0, 0, 0 });
            for (int i = 0; i < 200 && !accepted.Closed; i++) Thread.Sleep(10);
            server.Stop();
            Assert.True(accepted.Closed);
            Assert.Contains("Bad frame length 0", accepted.CloseReason);
        }
    }
}
