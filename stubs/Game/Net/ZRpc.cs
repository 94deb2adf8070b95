// Stand-in for the game's ZRpc (named calls over one connection), written from the plug-in's calls.
// Wraps a TCP socket on loopback. A frame is an int32 little-endian length and a ZPackage holding the
// method name and a package of the arguments; the other end's handler for that name gets the arguments.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using UnityEngine;

public class ZRpc
{
    private readonly Socket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly MemoryStream m_received = new MemoryStream();
    private readonly byte[] m_buffer = new byte[65536];
    private bool m_connected = true;
    private bool m_closed;

    internal ZRpc(Socket socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_socket.SendBufferSize = 4 << 20;
        m_socket.ReceiveBufferSize = 4 << 20;
    }


    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        m_functions[name] = (rpc, args) => handler(rpc, (T)args.ReadObject(typeof(T)));
    }

    public void Invoke(string name, params object[] args)
    {
        if (!m_connected) return;
        ZPackage frame = new ZPackage();
        // The method travels as its name string here, whereas the game's ZRpc sends the stable
        // hash code of the name.
        frame.Write(name);
        frame.Write(ZPackage.Pack(args));
        byte[] body = frame.GetArray();
        byte[] data = new byte[body.Length + 4];
        BitConverter.TryWriteBytes(new Span<byte>(data, 0, 4), body.Length);
        if (!BitConverter.IsLittleEndian) Array.Reverse(data, 0, 4);
        Buffer.BlockCopy(body, 0, data, 4, body.Length);
        try
        {
            int sent = 0;
            while (sent < data.Length) sent += m_socket.Send(data, sent, data.Length - sent, SocketFlags.None);
        }
        catch (Exception e)
        {
            Debug.LogWarning("ZRpc: sending " + name + " failed: " + e.Message);
            m_connected = false;
        }
    }

    // Reads what has arrived and runs the handlers of the complete frames. False once the connection is gone.
    internal bool Update()
    {
        if (!m_connected) return false;
        try
        {
            while (m_socket.Available > 0)
            {
                int n = m_socket.Receive(m_buffer, 0, Math.Min(m_buffer.Length, m_socket.Available), SocketFlags.None);
                if (n <= 0) break;
                m_received.Seek(0, SeekOrigin.End);
                m_received.Write(m_buffer, 0, n);
            }
            if (m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) m_connected = false;
        }
        catch (Exception)
        {
            m_connected = false;
        }
        Dispatch();
        return m_connected;
    }

    private void Dispatch()
    {
        byte[] data = m_received.ToArray();
        int pos = 0;
        while (data.Length - pos >= 4)
        {
            int length = data[pos] | data[pos + 1] << 8 | data[pos + 2] << 16 | data[pos + 3] << 24;
            if (length < 0) { m_connected = false; break; }
            if (data.Length - pos - 4 < length) break;
            byte[] body = new byte[length];
            Buffer.BlockCopy(data, pos + 4, body, 0, length);
            pos += 4 + length;
            Handle(body);
            if (m_closed) return;
        }
        m_received.SetLength(0);
        m_received.Write(data, pos, data.Length - pos);
    }

    private void Handle(byte[] body)
    {
        string name = "?";
        try
        {
            ZPackage frame = new ZPackage(body);
            name = frame.ReadString();
            ZPackage args = frame.ReadPackage();
            if (m_functions.TryGetValue(name, out Action<ZRpc, ZPackage> handler)) handler(this, args);
        }
        catch (Exception e)
        {
            Debug.LogError("ZRpc: handling " + name + " failed: " + e);
        }
    }

    internal void Close()
    {
        if (m_closed) return;
        m_closed = true;
        m_connected = false;
        try { m_socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        m_socket.Close();
    }
}
