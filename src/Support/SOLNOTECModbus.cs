/*
 * A Modbus TCP client for function codes 1 to 4. Each read returns null on any failure and leaves
 * the reason in lastError.
 */
using System;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
    public class SOLNOTECModbus : IDisposable
    {
        private const int timeoutMilliseconds = 5000;
        private TcpClient _client = null;
        private ushort _transaction = 0;
        public string lastError = string.Empty;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool Connect(string host, int port)
        {
            onConsole?.Invoke(string.Format("SOLNOTECModbus.Connect({0}:{1})", host, port));

            // Any earlier connection is closed first, so a failed Connect leaves the client
            // disconnected.
            Disconnect();
            try
            {
                _client = new TcpClient();
                // Through Wait, ConnectAsync faults arrive wrapped in an AggregateException, so
                // the catch uses GetBaseException to keep the socket's own message.
                if (!_client.ConnectAsync(host, port).Wait(timeoutMilliseconds))
                    throw new TimeoutException("connection timed out");
                // These timeouts make a silent device fail a read after 5 seconds instead of
                // blocking it.
                _client.ReceiveTimeout = timeoutMilliseconds;
                _client.SendTimeout = timeoutMilliseconds;
                return true;
            }
            catch (Exception e)
            {
                lastError = (e.GetBaseException()).Message;
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            onConsole?.Invoke("SOLNOTECModbus.Disconnect()");
            _client?.Dispose();
            _client = null;
        }

        public bool[] ReadCoils(byte slave, int address, int count)
        {
            return bits(read(slave, 1, address, count), count);
        }

        public bool[] ReadDiscrete(byte slave, int address, int count)
        {
            return bits(read(slave, 2, address, count), count);
        }

        public ushort[] ReadHolding(byte slave, int address, int count)
        {
            return registers(read(slave, 3, address, count), count);
        }

        public ushort[] ReadInput(byte slave, int address, int count)
        {
            return registers(read(slave, 4, address, count), count);
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Sends one request and returns the data bytes of its answer, or null.
        /// </summary>
        private byte[] read(byte slave, byte function, int address, int count)
        {
            onConsole?.Invoke(string.Format("SOLNOTECModbus.read({0},{1},{2},{3})", slave, function, address, count));

            try
            {
                if (_client == null)
                    throw new InvalidOperationException("not connected");

                NetworkStream stream = _client.GetStream();
                // Each request gets the next id, wrapping from 65535 to 0, so an answer can be
                // matched to its request.
                ushort transaction = ++_transaction;
                // Header: transaction id, protocol 0, and length 6 for the unit id plus five PDU
                // bytes; then come unit, function, address and count, big-endian. Only the low 16
                // bits of address and count are sent.
                stream.Write(new byte[] { (byte)(transaction >> 8), (byte)transaction, 0, 0, 0, 6, slave, function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count });

                byte[] header = new byte[7];
                stream.ReadExactly(header);
                // The length field also counts the unit id in header[6], hence the minus one; e.g.
                // a length of 7 for two holding registers gives a PDU of function, byte count and
                // 4 data bytes.
                byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                // Fewer than two bytes cannot hold a function code plus a byte count or exception
                // code.
                if (pdu.Length < 2)
                    throw new InvalidOperationException("short answer");
                stream.ReadExactly(pdu);

                // The whole answer is read before it is checked, so a mismatched answer is
                // consumed and the stream stays aligned for the next request.
                if (((header[0] << 8) | header[1]) != transaction || header[6] != slave)
                    throw new InvalidOperationException("answer to another request");
                // A device error sets the top bit of the function code, e.g. 0x83 for function 3,
                // with the exception code in the next byte.
                if (pdu[0] == (function | 0x80))
                    throw new InvalidOperationException(string.Format("exception code {0}", pdu[1]));
                if (pdu[0] != function || pdu[1] != pdu.Length - 2)
                    throw new InvalidOperationException("malformed answer");

                byte[] data = new byte[pdu[1]];
                Array.Copy(pdu, 2, data, 0, data.Length);
                return data;
            }
            catch (Exception e)
            {
                // A successful read never clears lastError, so it holds the latest failure, not
                // the state of the last read.
                lastError = e.Message;
                return null;
            }
        }

        private static bool[] bits(byte[] data, int count)
        {
            // Data shorter than count needs (e.g. 10 coils need 2 bytes) yields null, the same as
            // a failed read.
            if (data == null || data.Length * 8 < count)
                return null;

            bool[] values = new bool[count];
            for (int i = 0; i < count; i++)
                values[i] = ((data[i / 8] >> (i % 8)) & 1) == 1;
            return values;
        }

        private static ushort[] registers(byte[] data, int count)
        {
            if (data == null || data.Length < count * 2)
                return null;

            ushort[] values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
            return values;
        }
    }
}
