// Stand-in for the game's ZPackage (a binary message/buffer), written from the plug-in's calls.
// Little-endian; strings UTF-8 with a 7-bit-encoded length; byte arrays with an int length;
// a nested package is written as its bytes. Reading past the end throws.

using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    /// <summary>
    /// A null string is written as an empty one, so it reads back as ""; BinaryWriter.Write(string)
    /// itself throws ArgumentNullException on null.
    /// </summary>
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        data = data ?? new byte[0];
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        // BinaryReader.ReadBytes alone returns a shorter array when the stream ends early and
        // throws ArgumentOutOfRangeException on a negative count; this check makes both cases
        // throw EndOfStreamException before any of the array's bytes are read.
        if (count < 0 || count > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("Byte array of " + count + " bytes runs past the end of the package.");
        return m_reader.ReadBytes(count);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;

    // Writes one RPC argument with the overload of its runtime type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case byte v: Write(v); break;
            case bool v: Write(v); break;
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2i v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("A ZPackage cannot carry a " + (o == null ? "null" : o.GetType().Name) + ".");
        }
    }

    // Reads one RPC argument of the given type.
    internal object ReadObject(Type t)
    {
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("A ZPackage cannot carry a " + t.Name + ".");
    }

    internal static ZPackage Pack(object[] args)
    {
        ZPackage pkg = new ZPackage();
        if (args != null)
            foreach (object o in args) pkg.WriteObject(o);
        pkg.SetPos(0);
        return pkg;
    }
}
