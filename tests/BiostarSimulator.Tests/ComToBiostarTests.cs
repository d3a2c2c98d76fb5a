using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace selroMex.ComToBio
{
    /// <summary>
    /// 在线采集模块的规则：命令解析、发酵罐数量、端口
    /// </summary>
    public class ComToBiostarTests
    {
        /// <summary>
        /// 下位机发送一个命令，读回答直到'#'；2秒内没有回答则为空
        /// </summary>
        internal static string Ask(TcpClient client, string cmd)
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 2000;
            stream.Write(Encoding.ASCII.GetBytes(cmd), 0, cmd.Length);
            StringBuilder answer = new StringBuilder();
            try
            {
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    answer.Append((char)b);
                    if (b == '#')
                    {
                        break;
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
            return answer.ToString();
        }

        private static ComToBiostar StartOn(int port)
        {
            ComToBiostar com = new ComToBiostar(port);
            com.IP = IPAddress.Loopback;
            com.Start();
            Assert.True(com.ServerStarted);
            return com;
        }

        [Fact]
        public void BytesBeforeCommandAreSkipped()
        {
            ComToBiostar com = StartOn(61311);
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 61311))
                {
                    Assert.StartsWith("$ff0;TEMP:", Ask(client, "zz#$gh0#"));
                }
            }
            finally
            {
                com.Close();
            }
        }

        [Fact]
        public void IdsAtOrPastFermenterNumAreNotAnsweredAndCountsOutsideOneToFiveAreIgnored()
        {
            ComToBiostar com = StartOn(61312);
            try
            {
                com.FermenterNum = 2;
                com.FermenterNum = 0;
                com.FermenterNum = 6;
                //$gh2#没有回答，所以第一个回答属于$gh1#
                using (TcpClient client = new TcpClient("127.0.0.1", 61312))
                {
                    Assert.StartsWith("$ff1;", Ask(client, "$gh2#$gh1#"));
                }
                Assert.Equal(2, com.FermenterNum);
            }
            finally
            {
                com.Close();
            }
        }

        [Fact]
        public void LowerMachineIsAnsweredAgainAfterReconnect()
        {
            ComToBiostar com = StartOn(61315);
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 61315))
                {
                    Assert.StartsWith("$ff0;", Ask(client, "$gh0#"));
                }
                using (TcpClient client = new TcpClient("127.0.0.1", 61315))
                {
                    Assert.StartsWith("$ff0;", Ask(client, "$gh0#"));
                }
            }
            finally
            {
                com.Close();
            }
        }

        [Fact]
        public void StartOnPortInUseLeavesServerStopped()
        {
            TcpListener other = new TcpListener(IPAddress.Loopback, 61313);
            other.Start();
            ComToBiostar com = new ComToBiostar(61313);
            com.IP = IPAddress.Loopback;
            com.Start();
            other.Stop();
            com.Close();
            Assert.False(com.ServerStarted);
        }

        [Fact]
        public void PortBindsAgainAfterClose()
        {
            StartOn(61314).Close();
            TcpListener other = new TcpListener(IPAddress.Loopback, 61314);
            other.Start();
            other.Stop();
        }
    }
}
