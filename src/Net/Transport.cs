/*
 * Length-prefixed message transport over TCP. Each frame is a 4-byte little-endian length, one
 * packet-type byte and the payload, with the length counting the type byte plus the payload. Each
 * Connection runs a read thread that fills Incoming and a write thread that drains a send queue,
 * so callers only enqueue and dequeue. Server accepts clients on its own thread and hands each new
 * Connection over through Accepted.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProgressionMP.Net
{
    public sealed class Connection
    {
        /// <summary>
        /// The upper bound on a frame's length field; a larger value is treated as a broken stream.
        /// </summary>
        private const int MaxFrame = 512 * 1024 * 1024;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Completing this queue ends the write loop after the frames already queued are sent.
        /// </summary>
        private readonly BlockingCollection<byte[]> sendQueue = new BlockingCollection<byte[]>();
        private readonly Thread readThread;
        private readonly Thread writeThread;
        /// <summary>
        /// Filled by the read thread and drained by the consumer.
        /// </summary>
        public readonly ConcurrentQueue<NetFrame> Incoming = new ConcurrentQueue<NetFrame>();
        /// <summary>
        /// Volatile so the loops see Close from other threads.
        /// </summary>
        private volatile bool closed;

        public string CloseReason { get; private set; }
        public bool Closed => closed;
        public string RemoteAddress { get; }

        public int playerId = -1;
        public string playerName;

        public Connection(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            // 1 << 20 is 1 MiB for each socket buffer.
            client.ReceiveBufferSize = 1 << 20;
            client.SendBufferSize = 1 << 20;
            stream = client.GetStream();
            RemoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.ToString() ?? "?";

            readThread = new Thread(ReadLoop) { IsBackground = true, Name = "PMP-Read" };
            writeThread = new Thread(WriteLoop) { IsBackground = true, Name = "PMP-Write" };
            readThread.Start();
            writeThread.Start();
        }

        public static Connection Connect(string host, int port, int timeoutMs = 8000)
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            var task = client.ConnectAsync(host, port);
            // WaitAny returns -1 when the timeout passes, so the socket is closed and an
            // IOException is raised.
            if (System.Threading.Tasks.Task.WaitAny(new[] { task }, timeoutMs) < 0)
            {
                client.Close();
                throw new System.IO.IOException($"Timed out connecting to {host}:{port}");
            }
            // Rethrows the underlying socket error instead of the AggregateException wrapper, after
            // closing the client that failed to connect.
            if (task.IsFaulted) { client.Close(); throw task.Exception.GetBaseException(); }
            return new Connection(client);
        }

        /// <summary>Send a framed packet. Safe from the game thread: never blocks on the socket.</summary>
        public void Send(Packet type, byte[] payload)
        {
            if (closed) return;
            if (payload == null) payload = System.Array.Empty<byte>();
            // For example, a 10-byte payload gives len 11, so the frame is 0B 00 00 00, the type
            // byte, then 10 payload bytes, 15 bytes in all.
            var frame = new byte[4 + 1 + payload.Length];
            int len = 1 + payload.Length;
            frame[0] = (byte)len;
            frame[1] = (byte)(len >> 8);
            frame[2] = (byte)(len >> 16);
            frame[3] = (byte)(len >> 24);
            frame[4] = (byte)type;
            System.Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
            // Add throws InvalidOperationException once adding is completed, which means the
            // connection is closing.
            try { sendQueue.Add(frame); }
            catch (System.InvalidOperationException) { /* connection closed */ }
        }

        public void Send(Packet type, ByteWriter w) => Send(type, w.ToArray());

        /// <summary>Ask the peer to drop us and then close after the queue flushes.</summary>
        public void Disconnect(string reason)
        {
            if (closed) return;
            var w = new ByteWriter();
            w.WriteString(reason ?? "");
            Send(Packet.Disconnect, w);
            // Only completes the queue; closed stays false until the write loop drains, flushes
            // and calls Close.
            CloseReason = reason;
            sendQueue.CompleteAdding();
        }

        public void Close(string reason)
        {
            if (closed) return;
            closed = true;
            // Keeps a reason set earlier by Disconnect.
            if (CloseReason == null) CloseReason = reason;
            try { sendQueue.CompleteAdding(); } catch { }
            try { client.Close(); } catch { }
        }

        private void ReadLoop()
        {
            var lenBuf = new byte[4];
            try
            {
                while (!closed)
                {
                    ReadExact(lenBuf, 4);
                    int len = lenBuf[0] | lenBuf[1] << 8 | lenBuf[2] << 16 | lenBuf[3] << 24;
                    // A frame must hold at least the type byte.
                    if (len < 1 || len > MaxFrame) throw new System.IO.IOException("Bad frame length " + len);
                    var frame = ReadFrame(len);
                    var payload = new byte[len - 1];
                    System.Buffer.BlockCopy(frame, 1, payload, 0, len - 1);
                    Incoming.Enqueue(new NetFrame((Packet)frame[0], payload));
                }
            }
            catch (System.Exception e)
            {
                // If Close already ran, its reason stands; otherwise the read error becomes the
                // reason.
                Close(closed ? CloseReason : "Connection lost: " + e.Message);
            }
        }

        /// <summary>Read a frame body, growing the buffer as bytes actually arrive.</summary>
        private byte[] ReadFrame(int len)
        {
            // Starts at the smaller of len and 64 KiB and doubles up to len. For example, a frame
            // of 200000 bytes grows 65536, 131072, then 200000, so a large length costs memory
            // only as data arrives.
            var buf = new byte[System.Math.Min(len, 1 << 16)];
            int got = 0;
            while (got < len)
            {
                if (got == buf.Length)
                    System.Array.Resize(ref buf, (int)System.Math.Min((long)buf.Length * 2, len));
                int n = stream.Read(buf, got, buf.Length - got);
                if (n <= 0) throw new System.IO.IOException("Remote closed the connection");
                got += n;
            }
            return buf;
        }

        private void ReadExact(byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buf, got, count - got);
                if (n <= 0) throw new System.IO.IOException("Remote closed the connection");
                got += n;
            }
        }

        private void WriteLoop()
        {
            try
            {
                // The loop ends only after CompleteAdding and once every queued frame is written.
                foreach (var frame in sendQueue.GetConsumingEnumerable())
                    stream.Write(frame, 0, frame.Length);
                stream.Flush();
                // Waits briefly after flushing, then closes the socket.
                Thread.Sleep(200);
                Close(CloseReason ?? "Disconnected");
            }
            catch (System.Exception e)
            {
                Close("Send failed: " + e.Message);
            }
        }
    }

    public sealed class Server
    {
        public int Port { get; }
        private readonly TcpListener listener;
        public readonly ConcurrentQueue<Connection> Accepted = new ConcurrentQueue<Connection>();
        private readonly Thread acceptThread;
        private volatile bool stopped;

        public Server(int port)
        {
            Port = port;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PMP-Accept" };
            acceptThread.Start();
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                // Each accepted socket gets its own Connection, with its threads started at once.
                try { Accepted.Enqueue(new Connection(listener.AcceptTcpClient())); }
                catch (System.Exception)
                {
                    // Stopping the listener makes AcceptTcpClient throw; other errors are retried
                    // after 50 ms.
                    if (stopped) break;
                    Thread.Sleep(50);
                }
            }
        }

        public void Stop()
        {
            // The flag is set before the listener stops, so the resulting accept exception ends
            // the loop.
            stopped = true;
            try { listener.Stop(); } catch { }
        }
    }
}
