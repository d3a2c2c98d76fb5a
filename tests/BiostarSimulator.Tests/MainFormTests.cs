/*
 * Drives MainForm as an operator would, while a loopback TcpClient plays the lower machine through
 * ComToBiostarTests.Ask. xUnit builds a new class instance per test, so each test gets its own
 * form, shown in the constructor and closed in Dispose. Controls are found by the Name values
 * MainForm assigns, then filled in or clicked. The status label changes only on the form's
 * WinForms timer, so StatusAfter pumps messages until the expected text appears. PortFree checks
 * whether a server still holds a port.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace selroMex.ComToBio
{
    /// <summary>
    /// 操作员的工作：通过主窗口的控件操作，下位机通过127.0.0.1的TCP连接询问
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private MainForm form = new MainForm();

        public MainFormTests()
        {
            form.Show();
        }

        public void Dispose()
        {
            // The stop test closes the form itself, and closing a shown form disposes it, so Close
            // is skipped then.
            if (!form.IsDisposed)
            {
                form.Close();
            }
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches child controls recursively; a name that is not found throws at [0].
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// 处理窗口消息（包括状态栏的定时器），直到状态栏含有text，最多3秒
        /// </summary>
        private string StatusAfter(string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Stops on a match or after 3000 ms and returns the text either way, so a failing
            // assert shows the actual status.
            while (!Find<Label>("statusLabel").Text.Contains(text) && watch.ElapsedMilliseconds < 3000)
            {
                // Lets the form's Timer tick and RefreshStatus run on this thread.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return Find<Label>("statusLabel").Text;
        }

        private void StartOn(string ip, int port)
        {
            Find<TextBox>("ipBox").Text = ip;
            Find<NumericUpDown>("portBox").Value = port;
            // PerformClick raises Click only while the button is enabled, so this has no effect
            // while the server is already running.
            Find<Button>("startButton").PerformClick();
        }

        private static bool PortFree(int port)
        {
            // Binding succeeds only if nothing is listening on that loopback port.
            TcpListener other = new TcpListener(IPAddress.Loopback, port);
            try
            {
                other.Start();
                other.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void OpensWithThisMachinesIpDefaultPortOneFermenterAndGridOfFive()
        {
            // Compared with a fresh instance's IP, so the test holds for whatever default address
            // this machine gives.
            Assert.Equal(new ComToBiostar().IP.ToString(), Find<TextBox>("ipBox").Text);
            Assert.Equal(61234, Find<NumericUpDown>("portBox").Value);
            Assert.Equal(1, Find<NumericUpDown>("countBox").Value);
            DataGridView grid = Find<DataGridView>("grid");
            Assert.Equal(5, grid.Rows.Count);
            Assert.Equal("4", grid.Rows[4].HeaderCell.Value);
            Assert.Equal(9, grid.Columns.Count);
            Assert.Equal("pH", grid.Columns[0].Name);
            Assert.Equal("N2", grid.Columns[8].Name);
        }

        [Fact]
        public void StartButtonStartsOnIpAndPortAndRefusesTextThatIsNoAddress()
        {
            // "no.address" fails IPAddress.TryParse, so nothing binds and the port stays free.
            StartOn("no.address", 61321);
            Assert.Contains("IP地址无效", StatusAfter("IP地址无效"));
            Assert.True(PortFree(61321));
            StartOn("127.0.0.1", 61321);
            Assert.Contains("服务器已启动", StatusAfter("服务器已启动"));
            Assert.False(PortFree(61321));
        }

        [Fact]
        public void LowerMachineGetsRecordAndStatusShowsConnectionAndSends()
        {
            StartOn("127.0.0.1", 61322);
            using (TcpClient client = new TcpClient("127.0.0.1", 61322))
            {
                string answer = ComToBiostarTests.Ask(client, "$gh0#");
                // Untouched grid values are all zero, so the record starts with zeros for
                // fermenter 0.
                Assert.StartsWith("$ff0;TEMP:0;F:0;ADO:0;PH1:0;V:0;EO2:0;ECO2:0;RPM:0;P:0;", answer);
                Assert.Contains(";ONCALC10:0.045;P1:0.1;P2:0.2;PH2:0;", answer);
                Assert.EndsWith(";OFFCALC10:0.018#", answer);
                // One answered request should raise the shown send count to 1.
                Assert.Contains("下位机已连接    发送次数: 1", StatusAfter("发送次数: 1"));
            }
        }

        [Fact]
        public void FermenterCountLetsHigherIdsBeAnswered()
        {
            StartOn("127.0.0.1", 61323);
            // Set after Start, so the new count reaches the running server through ValueChanged.
            Find<NumericUpDown>("countBox").Value = 2;
            using (TcpClient client = new TcpClient("127.0.0.1", 61323))
            {
                Assert.StartsWith("$ff1;", ComToBiostarTests.Ask(client, "$gh1#"));
            }
        }

        [Fact]
        public void EditedCellGoesIntoNextAnswerAndCellThatIsNoNumberIsRefused()
        {
            DataGridView grid = Find<DataGridView>("grid");
            grid.CurrentCell = grid["Temp", 0];
            grid.BeginEdit(true);
            grid.EditingControl.Text = "37.5";
            Assert.True(grid.EndEdit());
            grid.CurrentCell = grid["pH", 0];
            grid.BeginEdit(true);
            grid.EditingControl.Text = "abc";
            // Validation cancels the edit, so EndEdit fails and CancelEdit below restores the
            // cell's earlier value "0".
            Assert.False(grid.EndEdit());
            grid.CancelEdit();
            Assert.Equal("0", Convert.ToString(grid["pH", 0].Value));
            // The cell was edited before the server started, so the value reaches the answer via
            // com's stored data, not via the connection.
            StartOn("127.0.0.1", 61324);
            using (TcpClient client = new TcpClient("127.0.0.1", 61324))
            {
                Assert.StartsWith("$ff0;TEMP:37.5;F:0;ADO:0;PH1:0;", ComToBiostarTests.Ask(client, "$gh0#"));
            }
        }

        [Fact]
        public void StopButtonAndClosingTheWindowFreeThePortAndEndAnswers()
        {
            StartOn("127.0.0.1", 61325);
            using (TcpClient client = new TcpClient("127.0.0.1", 61325))
            {
                // Stopped while a client is still connected, so that open connection must stop
                // getting answers.
                Find<Button>("stopButton").PerformClick();
                Assert.Contains("服务器未启动", StatusAfter("服务器未启动"));
                Assert.Equal("", ComToBiostarTests.Ask(client, "$gh0#"));
            }
            Assert.True(PortFree(61325));
            StartOn("127.0.0.1", 61325);
            // Closing runs OnFormClosing, which closes com and frees the port without pressing
            // Stop.
            form.Close();
            Assert.True(PortFree(61325));
        }
    }
}
