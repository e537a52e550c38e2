using System.Diagnostics;
using WF6000MultiDownLoader.InfraStructure;
using Xunit;

namespace WF6000MultiDownLoader.Tests
{
    public class DMSerialPortTests
    {
        [Fact]
        public void Writes_and_reads_lines_through_the_receive_thread()
        {
            using (Board board = new Board())
            {
                DMSerialPort port = new DMSerialPort(board.PortName, 115200);
                Assert.True(port.Open(true));

                port.Write("select 0\r");
                Assert.Equal("select 0\r", System.Text.Encoding.ASCII.GetString(board.Read(9)));

                // A prompt ends the read well before its timeout.
                Stopwatch watch = Stopwatch.StartNew();
                board.Write("\r\ninc> ");
                Assert.Equal("\r\ninc> ", port.ReadLine(20000));
                Assert.True(watch.ElapsedMilliseconds < 10000);

                // With no line end, the timeout returns what came.
                board.Write("Bank Co");
                Assert.Equal("Bank Co", port.ReadLine(500));

                port.Close(true);
            }
        }

        [Fact]
        public void Open_fails_on_a_missing_port()
        {
            Assert.False(new DMSerialPort("/dev/no-such-port", 115200).Open(true));
        }
    }
}
