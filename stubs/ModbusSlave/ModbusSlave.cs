/*
 * Stand-in for the Modbus TCP device: a slave on 127.0.0.1 answering function codes 1 to 4 from
 * four tables. Run it with the port as argument; lines on standard input set the tables, e.g.
 * "coil 5 1", "discrete 2 0", "holding 40 150", "input 3 4".
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ModbusSlave : IDisposable
{
    private static readonly string[] tables = { "coil", "discrete", "holding", "input" };
    private readonly ushort[][] _values = { new ushort[65536], new ushort[65536], new ushort[65536], new ushort[65536] };
    private readonly TcpListener _listener;

    public ModbusSlave(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(accept) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        using (var slave = new ModbusSlave(int.Parse(args[0])))
        {
            Console.WriteLine("listening on 127.0.0.1:" + slave.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 3 || !slave.Set(words[0], int.Parse(words[1]), int.Parse(words[2])))
                    Console.WriteLine("usage: coil|discrete|holding|input ADDRESS VALUE");
            }
        }
    }

    public bool Set(string table, int address, int value)
    {
        int index = Array.IndexOf(tables, table);
        if (index < 0)
            return false;
        lock (_values)
            _values[index][address] = (ushort)value;
        return true;
    }

    public void Dispose()
    {
        _listener.Stop();
    }

    private void accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    byte[] answer = answerTo(pdu);
                    byte[] reply = new byte[7 + answer.Length];
                    Array.Copy(header, reply, 4);
                    reply[4] = (byte)((answer.Length + 1) >> 8);
                    reply[5] = (byte)(answer.Length + 1);
                    reply[6] = header[6];
                    Array.Copy(answer, 0, reply, 7, answer.Length);
                    stream.Write(reply);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The answer's PDU: the data read, or exception 1 (function) or 2 (address).
    /// </summary>
    private byte[] answerTo(byte[] pdu)
    {
        int function = pdu[0];
        if (function < 1 || function > 4 || pdu.Length < 5)
            return new byte[] { (byte)(function | 0x80), 1 };

        int address = (pdu[1] << 8) | pdu[2];
        int count = (pdu[3] << 8) | pdu[4];
        // A count of 0 or above the limit gets exception 2 in this stub; the Modbus specification
        // gives exception 3 for a bad quantity and keeps 2 for a bad address.
        if (count < 1 || count > (function <= 2 ? 2000 : 125) || address + count > 65536)
            return new byte[] { (byte)(function | 0x80), 2 };

        bool bits = function <= 2;
        byte[] data = new byte[bits ? (count + 7) / 8 : count * 2];
        lock (_values)
        {
            for (int i = 0; i < count; i++)
            {
                ushort value = _values[function - 1][address + i];
                if (bits && value != 0)
                    data[i / 8] |= (byte)(1 << (i % 8));
                else if (!bits)
                {
                    data[i * 2] = (byte)(value >> 8);
                    data[i * 2 + 1] = (byte)value;
                }
            }
        }

        byte[] answer = new byte[2 + data.Length];
        answer[0] = (byte)function;
        answer[1] = (byte)data.Length;
        Array.Copy(data, 0, answer, 2, data.Length);
        return answer;
    }
}
