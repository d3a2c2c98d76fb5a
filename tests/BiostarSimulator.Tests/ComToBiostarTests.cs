/*
 * Tests ComToBiostar directly over loopback TCP. Serve starts a server on a port chosen by the
 * test, applies an optional setup action and sends each command on a fresh connection through Ask.
 * It closes the server in finally. Ask writes raw ASCII and collects reply bytes up to and
 * including '#', so a missing reply becomes a short or empty string after a 2 s timeout. Each test
 * uses its own port, so none depends on another test's port being released.
 */
using System;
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
            // cmd.Length works as the byte count only because each ASCII character encodes to one
            // byte.
            stream.Write(Encoding.ASCII.GetBytes(cmd), 0, cmd.Length);
            StringBuilder answer = new StringBuilder();
            // A read timeout surfaces as IOException and is swallowed, so a silent server yields
            // whatever was read so far instead of failing the test.
            try
            {
                int b;
                // ReadByte returns -1 when the server closes the connection, which also ends the
                // loop.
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

        /// <summary>
        /// 在127.0.0.1的端口上启动，set设置之后，每个命令用一个新的连接发送，返回各个回答，最后关闭
        /// </summary>
        private static string[] Serve(int port, Action<ComToBiostar> set, params string[] cmds)
        {
            ComToBiostar com = new ComToBiostar(port);
            com.IP = IPAddress.Loopback;
            com.Start();
            try
            {
                Assert.True(com.ServerStarted);
                // Setup runs after Start, so it exercises changes made to a running server.
                set?.Invoke(com);
                return Array.ConvertAll(cmds, cmd =>
                {
                    // Disposing the client closes each connection before the next command opens a
                    // new one.
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        return Ask(client, cmd);
                    }
                });
            }
            finally
            {
                com.Close();
            }
        }

        [Fact]
        public void BytesBeforeCommandAreSkipped()
        {
            // The leading "zz#" must be skipped, so the reply begins as an answer for fermenter 0.
            Assert.StartsWith("$ff0;TEMP:", Serve(61311, null, "zz#$gh0#")[0]);
        }

        [Fact]
        public void IdsAtOrPastFermenterNumAreNotAnsweredAndCountsOutsideOneToFiveAreIgnored()
        {
            //$gh2#没有回答，所以第一个回答属于$gh1#
            string[] answers = Serve(61312, com => { com.FermenterNum = 2; com.FermenterNum = 0; com.FermenterNum = 6; }, "$gh2#$gh1#");
            Assert.StartsWith("$ff1;", answers[0]);
        }

        [Fact]
        public void UpdateDataSetsFOnlineAndOfflineValuesOfTheAnswer()
        {
            // Fermenter 0 is updated before any client connects, so the first answer already
            // carries the new values.
            string answer = Serve(61316, com => com.UpdateData(new FermenterData { F = 2, Online = 1, Offline = 3 }, 0), "$gh0#")[0];
            Assert.Contains(";F:2;", answer);
            Assert.Contains(";OUR:21;", answer);
            Assert.Contains(";P1:3.1;", answer);
        }

        [Fact]
        public void LowerMachineIsAnsweredAgainAfterReconnect()
        {
            // Two commands mean two successive connections, so the server must accept a new client
            // after the first disconnects.
            string[] answers = Serve(61315, null, "$gh0#", "$gh0#");
            Assert.StartsWith("$ff0;", answers[0]);
            Assert.StartsWith("$ff0;", answers[1]);
        }

        [Fact]
        public void StartOnPortInUseLeavesServerStopped()
        {
            // This listener holds the port first, so com's own bind is expected to fail.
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
            // With no commands Serve only starts and closes; the following bind throws
            // SocketException if Close did not release the port.
            Serve(61314, null);
            TcpListener other = new TcpListener(IPAddress.Loopback, 61314);
            other.Start();
            other.Stop();
        }
    }
}
