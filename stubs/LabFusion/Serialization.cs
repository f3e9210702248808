// Stand-in for LabFusion's serialization (part of the multiplayer mod's stand-in, see README): a message's
// data is written to real bytes and read back from them in the same order.
using System.IO;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref float value);
        void SerializeValue(ref bool value);
    }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public class NetWriter : INetSerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetWriter() { writer = new BinaryWriter(stream); }

        public bool IsReader => false;
        public void SerializeValue(ref byte value) => writer.Write(value);
        public void SerializeValue(ref ushort value) => writer.Write(value);
        public void SerializeValue(ref float value) => writer.Write(value);
        public void SerializeValue(ref bool value) => writer.Write(value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetReader : INetSerializer
    {
        private readonly BinaryReader reader;

        public NetReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }

        public bool IsReader => true;
        public void SerializeValue(ref byte value) => value = reader.ReadByte();
        public void SerializeValue(ref ushort value) => value = reader.ReadUInt16();
        public void SerializeValue(ref float value) => value = reader.ReadSingle();
        public void SerializeValue(ref bool value) => value = reader.ReadBoolean();
    }
}
