/*
 * Runs a Modbus TCP server whose clients share one bank of 16-bit holding registers.
 * StartModbusTcpServer opens the listener and leaves an accept loop running. Each accepted client
 * is recorded in a locked list and served by its own loop, which reads a 7-byte MBAP header and
 * then the PDU, hands the PDU to Answer, and writes back a frame that echoes the header's ids.
 * StopModbusTcpServer stops the listener, which ends the accept loop, and closes the recorded
 * clients. The registers keep their values across a stop and a later start.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// Modbus TCP server over one bank of holding registers that lives as long as the facade.
    /// Serves functions 03 (read holding registers), 06 (write single register) and 16 (write
    /// multiple registers) to each client until it disconnects.
    /// </summary>
    public class FacadeGatewayService
    {
        /// <summary>
        /// Register addresses run from 0 to 9999, and RangeException rejects any range that reaches
        /// past this count.
        /// </summary>
        private const int HoldingRegisterCount = 10000;

        /// <summary>
        /// Every client's loop uses this array, and each access locks the array itself, so a read
        /// never sees half of a multiple write.
        /// </summary>
        private readonly ushort[] holdingRegisters = new ushort[HoldingRegisterCount];

        /// <summary>
        /// Guarded by locking the list: the accept loop adds to it, each client's finally removes
        /// from it, and StopModbusTcpServer empties it.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();

        private TcpListener listener;

        /// <summary>
        /// Listens on the port of the ModbusTcpPort appSetting, on all of this machine's addresses,
        /// and returns at once.
        /// </summary>
        public void StartModbusTcpServer()
        {
            int port = int.Parse(ConfigurationManager.AppSettings["ModbusTcpPort"]);
            this.listener = new TcpListener(IPAddress.Any, port);
            this.listener.Start();
            // The task is discarded, so the call returns while the loop keeps accepting.
            _ = this.AcceptClientsAsync(this.listener);
        }

        /// <summary>
        /// Stops listening and closes the open client connections.
        /// </summary>
        public void StopModbusTcpServer()
        {
            // Stopping makes the pending accept throw, which ends AcceptClientsAsync; before any
            // start the listener is null, and only the clients are closed.
            this.listener?.Stop();
            TcpClient[] openClients;
            lock (this.clients)
            {
                // The clients are closed from a snapshot taken outside the lock. Each close makes
                // that client's pending read fail, and its finally then finds the client already
                // gone from the list.
                openClients = this.clients.ToArray();
                this.clients.Clear();
            }

            foreach (TcpClient client in openClients)
            {
                client.Close();
            }
        }

        // Ends with an exception once the listener is stopped.
        private async Task AcceptClientsAsync(TcpListener tcpListener)
        {
            while (true)
            {
                TcpClient client = await tcpListener.AcceptTcpClientAsync();
                lock (this.clients)
                {
                    this.clients.Add(client);
                }

                // Not awaited, so several clients are served at once.
                _ = this.ServeClientAsync(client);
            }
        }

        private async Task ServeClientAsync(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                // MBAP header: transaction id in bytes 0-1, protocol id in 2-3, length in 4-5 and
                // unit id in 6, with the PDU following.
                byte[] header = new byte[7];
                while (await ReadAsync(stream, header))
                {
                    // The MBAP length counts the unit id and the PDU.
                    byte[] request = new byte[ReadWord(header, 4) - 1];
                    if (!await ReadAsync(stream, request))
                    {
                        break;
                    }

                    // A PDU shorter than its function's fields makes an index in Answer throw, and
                    // the finally below then closes the connection.
                    byte[] answer = this.Answer(request);
                    // Bytes 2-3 stay zero for the protocol id, and the length is the answer plus
                    // the unit id. For example, a 3-register read answers 8 bytes, giving length 9
                    // and a 15-byte frame.
                    byte[] frame = new byte[7 + answer.Length];
                    frame[0] = header[0];
                    frame[1] = header[1];
                    frame[4] = (byte)((answer.Length + 1) >> 8);
                    frame[5] = (byte)(answer.Length + 1);
                    frame[6] = header[6];
                    answer.CopyTo(frame, 7);
                    // Each request is answered before the next one is read, so the answers on one
                    // connection keep the order of the requests.
                    await stream.WriteAsync(frame, 0, frame.Length);
                }
            }
            finally
            {
                lock (this.clients)
                {
                    this.clients.Remove(client);
                }

                client.Close();
            }
        }

        private byte[] Answer(byte[] request)
        {
            byte function = request[0];
            switch (function)
            {
                // Read holding registers: address in bytes 1-2 and quantity in 3-4, at most 125.
                // The answer is the function, a byte count, then each register big-endian, so 3
                // registers give byte count 6.
                case 3:
                    {
                        int address = ReadWord(request, 1);
                        int quantity = ReadWord(request, 3);
                        byte[] exception = RangeException(function, address, quantity, 125);
                        if (exception != null)
                        {
                            return exception;
                        }

                        byte[] answer = new byte[2 + (2 * quantity)];
                        answer[0] = function;
                        answer[1] = (byte)(2 * quantity);
                        lock (this.holdingRegisters)
                        {
                            for (int i = 0; i < quantity; i++)
                            {
                                answer[2 + (2 * i)] = (byte)(this.holdingRegisters[address + i] >> 8);
                                answer[3 + (2 * i)] = (byte)this.holdingRegisters[address + i];
                            }
                        }

                        return answer;
                    }

                // Write single register: bytes 3-4 hold the value. A range of one only checks that
                // the address is below 10000, and the answer echoes the request.
                case 6:
                    {
                        int address = ReadWord(request, 1);
                        byte[] exception = RangeException(function, address, 1, 1);
                        if (exception != null)
                        {
                            return exception;
                        }

                        lock (this.holdingRegisters)
                        {
                            this.holdingRegisters[address] = (ushort)ReadWord(request, 3);
                        }

                        return request;
                    }

                // Write multiple registers: byte 5 must equal twice the quantity (at most 123),
                // checked before the range, or the answer is exception 03. Values start at byte 6,
                // and the answer is the function, address and quantity.
                case 16:
                    {
                        int address = ReadWord(request, 1);
                        int quantity = ReadWord(request, 3);
                        byte[] exception = request[5] != 2 * quantity ? Exception(function, 3) : RangeException(function, address, quantity, 123);
                        if (exception != null)
                        {
                            return exception;
                        }

                        lock (this.holdingRegisters)
                        {
                            for (int i = 0; i < quantity; i++)
                            {
                                this.holdingRegisters[address + i] = (ushort)ReadWord(request, 6 + (2 * i));
                            }
                        }

                        return new[] { request[0], request[1], request[2], request[3], request[4] };
                    }

                default:
                    // Exception 01 for any other function, so function 7 answers 0x87, 1.
                    return Exception(function, 1);
            }
        }

        // Exception 03 for a quantity outside 1 to maxQuantity, 02 for registers past the end of the
        // bank, null for a valid range.
        private static byte[] RangeException(byte function, int address, int quantity, int maxQuantity)
        {
            if (quantity < 1 || quantity > maxQuantity)
            {
                return Exception(function, 3);
            }

            // Address 9999 with quantity 2 reaches 10001 and gets 02, while quantity 1 ends
            // exactly at 10000 and is valid.
            return address + quantity > HoldingRegisterCount ? Exception(function, 2) : null;
        }

        private static byte[] Exception(byte function, byte code)
        {
            // Setting the high bit marks an exception answer: 3 becomes 0x83 and 16 becomes 0x90.
            return new[] { (byte)(function | 0x80), code };
        }

        private static int ReadWord(byte[] bytes, int offset)
        {
            // Big-endian, so the result is 0 to 65535 and the ushort casts keep it whole.
            return (bytes[offset] << 8) | bytes[offset + 1];
        }

        // Fills the buffer from the stream; false when the client disconnects first.
        private static async Task<bool> ReadAsync(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                // A read can return fewer bytes than asked, so the loop continues from where it
                // stopped; zero means the client closed.
                int count = await stream.ReadAsync(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }
    }
}
