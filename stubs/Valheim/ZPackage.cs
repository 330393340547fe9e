// Stand-in for the game (Valheim): binary package written and read with BinaryWriter/BinaryReader.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }

    public void Load(byte[] data) { Clear(); if (data != null) m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}
