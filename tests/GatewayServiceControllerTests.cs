// The tests share the Modbus TCP port of App.config, so none runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Tests
{
    using System;
    using System.Configuration;
    using System.Net.Sockets;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Hosting;
    using Xunit;

    public class GatewayServiceControllerTests
    {
        /// <summary>
        /// Read from the same appSetting as the server, so the tests connect where it listens.
        /// </summary>
        private static readonly int Port = int.Parse(ConfigurationManager.AppSettings["ModbusTcpPort"]);

        [Fact]
        public void StartServicesOpensAndStopServicesClosesTheModbusPort()
        {
            var controller = new GatewayServiceController();
            controller.StartServices();
            controller.StopServices();
            // Stopping and then starting again checks that the port is freed for a restart in the
            // same process.
            controller.StartServices();
            Assert.True(IsListening());

            controller.StopServices();
            // After stopping, the connection is refused, so IsListening sees a SocketException.
            Assert.False(IsListening());
        }

        [Fact]
        public void WindowsServiceOnStartOpensAndOnStopClosesTheModbusPort()
        {
            var controller = new GatewayServiceController();
            // Drives the controller through its Windows service entry points.
            controller.OnStart(new string[0]);
            Assert.True(IsListening());

            controller.OnStop();
            Assert.False(IsListening());
        }

        [Fact]
        public void WrittenRegistersReadBack()
        {
            Talk(client =>
            {
                // Writes 0x1234 and 0x5678 to registers 10 and 11, and the answer echoes the
                // address and quantity.
                Assert.Equal(new byte[] { 16, 0, 10, 0, 2 }, Ask(client, 16, 0, 10, 0, 2, 4, 0x12, 0x34, 0x56, 0x78));
                Assert.Equal(new byte[] { 6, 0, 12, 0xAB, 0xCD }, Ask(client, 6, 0, 12, 0xAB, 0xCD));
                // Reading 3 registers from 10 returns both writes in order, with byte count 6.
                Assert.Equal(new byte[] { 3, 6, 0x12, 0x34, 0x56, 0x78, 0xAB, 0xCD }, Ask(client, 3, 0, 10, 0, 3));
            });
        }

        [Fact]
        public void InvalidRequestsGetExceptionAnswers()
        {
            Talk(client =>
            {
                // Unknown function, then reads and writes past the end of the bank.
                Assert.Equal(new byte[] { 0x87, 1 }, Ask(client, 7));
                // 0x270F is 9999, so two registers would reach past the 10000-register bank.
                Assert.Equal(new byte[] { 0x83, 2 }, Ask(client, 3, 0x27, 0x0F, 0, 2));
                // 0x2710 is 10000, the first address past the bank.
                Assert.Equal(new byte[] { 0x86, 2 }, Ask(client, 6, 0x27, 0x10, 0, 1));
                Assert.Equal(new byte[] { 0x90, 2 }, Ask(client, 16, 0x27, 0x0F, 0, 2, 4, 0, 1, 0, 2));

                // Quantities outside Modbus's limits.
                Assert.Equal(new byte[] { 0x83, 3 }, Ask(client, 3, 0, 0, 0, 126));
                // Quantity 1 with byte count 4 gets exception 03 for the mismatch.
                Assert.Equal(new byte[] { 0x90, 3 }, Ask(client, 16, 0, 0, 0, 1, 4, 0, 1, 0, 2));
            });
        }

        // Starts the services as GatewayWindowsService does and talks to the Modbus TCP server.
        private static void Talk(Action<TcpClient> talk)
        {
            var controller = new GatewayServiceController();
            controller.StartServices();
            try
            {
                using (var client = new TcpClient("127.0.0.1", Port))
                {
                    talk(client);
                }
            }
            finally
            {
                // Stopping in finally frees the port for the next test even when an assertion
                // fails.
                controller.StopServices();
            }
        }

        private static bool IsListening()
        {
            try
            {
                // The connection closes at once; the server's read then returns zero and it drops
                // the client.
                using (new TcpClient("127.0.0.1", Port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // Sends the PDU in a Modbus TCP frame and returns the answer's PDU, after checking that the
        // answer echoes the transaction id and the unit id.
        private static byte[] Ask(TcpClient client, params byte[] pdu)
        {
            // The answer must echo transaction id 0x1A2B and unit id 9. The protocol id stays zero
            // and only the low length byte is set, so PDUs must stay under 255 bytes; for example,
            // Ask(client, 7) sends length 2.
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = 0x1A;
            frame[1] = 0x2B;
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = 9;
            pdu.CopyTo(frame, 7);
            NetworkStream stream = client.GetStream();
            stream.Write(frame, 0, frame.Length);

            byte[] header = Read(stream, 7);
            // Byte 5 is compared with itself, so any answer length passes, while the ids, protocol
            // id and high length byte must match.
            Assert.Equal(new byte[] { 0x1A, 0x2B, 0, 0, 0, header[5], 9 }, header);
            // The length counts the unit id, so one less is the PDU length.
            return Read(stream, header[5] - 1);
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int received = stream.Read(buffer, read, count - read);
                // A zero read means the server closed the connection, and failing here stops the
                // loop from spinning.
                Assert.NotEqual(0, received);
                read += received;
            }

            return buffer;
        }
    }
}
