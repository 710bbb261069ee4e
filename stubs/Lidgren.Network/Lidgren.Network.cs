// Stand-in for the Lidgren.Network library, which no registry here serves. It holds only the members
// the server calls and speaks TCP where that library speaks UDP. Wire format: every frame is a 4-byte
// little-endian byte count, then that many bytes. A client's first frame is one byte (0 = connect,
// 1 = discovery request) followed by the app identifier in ASCII; after a connect, each frame either
// way is one message.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        StatusChanged,
        DiscoveryRequest,
        Data,
        VerboseDebugMessage,
        DebugMessage,
        WarningMessage,
        ErrorMessage
    }

    public enum NetConnectionStatus
    {
        Connected,
        Disconnected
    }

    public enum NetDeliveryMethod
    {
        ReliableOrdered
    }

    public class NetPeerConfiguration
    {
        public string AppIdentifier;
        public int Port;
        public bool AutoFlushSendQueue;
        public int MaximumConnections;
        public int DefaultOutgoingMessageCapacity;
        public int SendBufferSize;
        internal HashSet<NetIncomingMessageType> enabled = new HashSet<NetIncomingMessageType>();

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        public void EnableMessageType(NetIncomingMessageType type)
        {
            enabled.Add(type);
        }
    }

    public class NetOutgoingMessage
    {
        internal MemoryStream data = new MemoryStream();

        public void Write(int value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(byte[] bytes)
        {
            data.Write(bytes, 0, bytes.Length);
        }
    }

    public class NetIncomingMessage
    {
        public NetIncomingMessageType MessageType;
        public NetConnection SenderConnection;
        public IPEndPoint SenderEndPoint;
        internal byte[] data;
        int position;

        public int LengthBytes
        {
            get { return data.Length; }
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count > data.Length)
                throw new IndexOutOfRangeException("Trying to read past the end of the message");
            var bytes = new byte[count];
            Array.Copy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public int ReadInt32()
        {
            return BitConverter.ToInt32(ReadBytes(4), 0);
        }

        public byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        public string ReadString()
        {
            // Reads a 32-bit length prefix; Lidgren's ReadString reads a variable-length integer
            // there instead, so the two string encodings differ on the wire.
            return Encoding.UTF8.GetString(ReadBytes(ReadInt32()));
        }
    }

    public class NetConnection
    {
        public long RemoteUniqueIdentifier;
        public NetConnectionStatus Status = NetConnectionStatus.Connected;
        public IPEndPoint RemoteEndPoint;
        internal NetServer server;
        internal TcpClient client;
        internal NetworkStream stream;
        internal object statusLock = new object();
        internal object sendLock = new object();

        /// <summary>
        /// The reason is ignored in this stub; in Lidgren it is sent to the remote peer along with
        /// the disconnect.
        /// </summary>
        public void Disconnect(string reason)
        {
            if (server.Close(this))
            {
                try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
            }
        }

        internal void Send(byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            Array.Copy(BitConverter.GetBytes(payload.Length), frame, 4);
            Array.Copy(payload, 0, frame, 4, payload.Length);
            lock (sendLock)
            {
                try { stream.Write(frame, 0, frame.Length); } catch { }
            }
        }
    }

    public class NetServer
    {
        NetPeerConfiguration config;
        TcpListener listener;
        ConcurrentQueue<NetIncomingMessage> queue = new ConcurrentQueue<NetIncomingMessage>();
        List<NetConnection> connections = new List<NetConnection>();
        int pending;
        ConcurrentDictionary<IPEndPoint, TcpClient> discoveries = new ConcurrentDictionary<IPEndPoint, TcpClient>();

        public NetServer(NetPeerConfiguration config)
        {
            this.config = config;
        }

        /// <summary>
        /// A snapshot: a connection joins when its Connected message is read and leaves when it
        /// disconnects.
        /// </summary>
        public List<NetConnection> Connections
        {
            get { lock (connections) return new List<NetConnection>(connections); }
        }

        public int ConnectionsCount
        {
            get { lock (connections) return connections.Count; }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, config.Port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public NetIncomingMessage ReadMessage()
        {
            NetIncomingMessage msg;
            if (!queue.TryDequeue(out msg))
                return null;
            if (msg.MessageType == NetIncomingMessageType.StatusChanged && msg.data[0] == (byte)NetConnectionStatus.Connected)
            {
                lock (connections)
                {
                    pending--;
                    if (msg.SenderConnection.Status == NetConnectionStatus.Connected)
                        connections.Add(msg.SenderConnection);
                }
            }
            return msg;
        }

        /// <summary>
        /// Empty in this stub; Lidgren's Recycle returns the message to a pool for reuse, while
        /// here it is left to the garbage collector.
        /// </summary>
        public void Recycle(NetIncomingMessage msg)
        {
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        /// <summary>
        /// Lidgren's SendMessage returns a NetSendResult and honours the delivery method; here
        /// nothing is returned, the method is ignored and every frame goes over one ordered TCP
        /// stream.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            if (recipient.Status == NetConnectionStatus.Connected)
                recipient.Send(msg.data.ToArray());
        }

        public void SendDiscoveryResponse(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            TcpClient client;
            if (!discoveries.TryRemove(recipient, out client))
                return;
            var payload = msg == null ? new byte[0] : msg.data.ToArray();
            try
            {
                client.GetStream().Write(BitConverter.GetBytes(payload.Length), 0, 4);
                client.GetStream().Write(payload, 0, payload.Length);
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch { }
            client.Close();
        }

        // Marks the connection disconnected and queues its StatusChanged message, once; true the first time.
        internal bool Close(NetConnection conn)
        {
            lock (conn.statusLock)
            {
                if (conn.Status == NetConnectionStatus.Disconnected)
                    return false;
                conn.Status = NetConnectionStatus.Disconnected;
                lock (connections) connections.Remove(conn);
                // The status message carries only the status byte here; in Lidgren that byte is
                // followed by a reason string.
                Enqueue(NetIncomingMessageType.StatusChanged, conn, conn.RemoteEndPoint, new byte[] { (byte)NetConnectionStatus.Disconnected });
                return true;
            }
        }

        void Enqueue(NetIncomingMessageType type, NetConnection conn, IPEndPoint endPoint, byte[] data)
        {
            queue.Enqueue(new NetIncomingMessage { MessageType = type, SenderConnection = conn, SenderEndPoint = endPoint, data = data });
        }

        static byte[] ReadFrame(Stream stream)
        {
            var length = ReadExactly(stream, 4);
            return length == null ? null : ReadExactly(stream, BitConverter.ToInt32(length, 0));
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(bytes, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return bytes;
        }

        void Receive(TcpClient client)
        {
            var endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            NetConnection conn = null;
            try
            {
                client.SendBufferSize = config.SendBufferSize;
                var stream = client.GetStream();
                var hello = ReadFrame(stream);
                if (hello == null || hello.Length < 1 || Encoding.ASCII.GetString(hello, 1, hello.Length - 1) != config.AppIdentifier)
                {
                    client.Close();
                    return;
                }
                if (hello[0] == 1)
                {
                    if (config.enabled.Contains(NetIncomingMessageType.DiscoveryRequest))
                    {
                        discoveries[endPoint] = client;
                        Enqueue(NetIncomingMessageType.DiscoveryRequest, null, endPoint, new byte[0]);
                    }
                    else
                        client.Close();
                    return;
                }
                lock (connections)
                {
                    if (hello[0] != 0 || connections.Count + pending >= config.MaximumConnections)
                    {
                        client.Close();
                        return;
                    }
                    pending++;
                }
                var id = new byte[8];
                Random.Shared.NextBytes(id);
                conn = new NetConnection { RemoteUniqueIdentifier = BitConverter.ToInt64(id, 0), RemoteEndPoint = endPoint, server = this, client = client, stream = stream };
                Enqueue(NetIncomingMessageType.StatusChanged, conn, endPoint, new byte[] { (byte)NetConnectionStatus.Connected });
                byte[] frame;
                while ((frame = ReadFrame(stream)) != null)
                {
                    lock (conn.statusLock)
                    {
                        if (conn.Status == NetConnectionStatus.Connected)
                            Enqueue(NetIncomingMessageType.Data, conn, endPoint, frame);
                    }
                }
            }
            catch (Exception) { }
            if (conn != null)
                Close(conn);
            client.Close();
        }
    }
}
