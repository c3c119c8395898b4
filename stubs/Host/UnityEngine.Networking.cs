// Stand-in for Unity's networking (UNET, UnityEngine.Networking) as Risk of Rain 2 uses it: one in-process server and
// its local client. A message is written to bytes and read back by the handler registered for its id.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public static class NetworkServer
    {
        /// <summary>
        /// In UNET, NetworkServer.active is a read-only property; here it is a field that the host
        /// sets.
        /// </summary>
        public static bool active;
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        // The objects that have travelled, by network id.
        internal static readonly List<GameObject> objects = new List<GameObject>();

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        internal static bool Receive(short msgType, NetworkConnection conn, byte[] bytes)
        {
            if (!handlers.TryGetValue(msgType, out var handler))
            {
                return false;
            }
            handler(new NetworkMessage { conn = conn, reader = new NetworkReader(bytes) });
            return true;
        }
    }

    public class NetworkManager
    {
        public static NetworkManager singleton;
        public NetworkClient client;
    }

    public class NetworkClient
    {
        public bool isConnected;

        // This client's connection as the server sees it.
        public readonly NetworkConnection connection = new NetworkConnection();

        public bool Send(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            // UNET sends the message over its transport to be handled later; here it is handled at
            // once, and false means no handler for its id.
            return NetworkServer.Receive(msgType, connection, writer.ToArray());
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(int value)
        {
            writer.Write(value);
        }

        public void Write(GameObject value)
        {
            if (value && !NetworkServer.objects.Contains(value))
            {
                NetworkServer.objects.Add(value);
            }
            // UNET writes the object's network instance id; this stub numbers objects in order of
            // first write, and writes -1 for none.
            Write(value ? NetworkServer.objects.IndexOf(value) : -1);
        }

        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes));
        }

        public int ReadInt32() => reader.ReadInt32();

        public GameObject ReadGameObject()
        {
            var id = ReadInt32();
            return id >= 0 ? NetworkServer.objects[id] : null;
        }
    }
}
