// Stand-in for the game: ZPackage (real binary read/write over a memory stream), ZDOID and the stable string hash.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's deterministic string hash (the same value in every run and process).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0L); m_stream.Position = 0L; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() { int count = m_reader.ReadInt32(); return m_reader.ReadBytes(count); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    /// <summary>A copy of every byte written so far.</summary>
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    /// <summary>Writes a routed call parameter by its runtime type (the types the game's calls carry).</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            default: throw new ArgumentException("Unsupported routed parameter type: " + (value == null ? "null" : value.GetType().Name));
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        throw new ArgumentException("Unsupported routed parameter type: " + type.Name);
    }
}
