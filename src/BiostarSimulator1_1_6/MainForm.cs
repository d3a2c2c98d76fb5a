/*
 * Builds the window that drives a ComToBiostar server: the IP, port and count boxes feed the
 * shared com object, Start and Stop open or close it, and the grid's rows mirror com.fData, with
 * each edited row pushed back through UpdateData. Because com raises no events here, a 500 ms
 * timer polls its server, connection and send-count state into the status label. That same refresh
 * enables only the button that fits the current state. Closing the window closes com.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;


namespace selroMex.ComToBio
{
    /// <summary>
    /// 主窗口。设置IP、端口、发酵罐数量和各发酵罐数据，启动、停止在线采集模块，显示它的状态。
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Every handler shares this one instance, and the IP, port and count controls are seeded
        /// from its current values.
        /// </summary>
        private ComToBiostar com = new ComToBiostar();      //在线采集模块
        private TextBox ipBox;                 //服务器IP地址
        private NumericUpDown portBox;         //端口
        private NumericUpDown countBox;        //发酵罐数量
        private Button startButton;            //启动
        private Button stopButton;             //停止
        private DataGridView grid = new DataGridView();     //发酵罐数据，一行一个发酵罐
        private Label statusLabel;             //状态栏
        private Timer timer = new Timer();     //定时刷新状态栏
        /// <summary>
        /// Set only when Start rejects the address and cleared on the next Start click, so the
        /// message survives timer refreshes until then.
        /// </summary>
        private string note = "";              //状态栏前面的提示

        public MainForm()
        {
            Text = "Biostar Simulator";
            ClientSize = new System.Drawing.Size(720, 215);
            Place(new Label { Text = "IP" }, 10, 13, 30);
            Place(ipBox = new TextBox { Name = "ipBox", Text = com.IP.ToString() }, 40, 10, 120);
            Place(new Label { Text = "端口" }, 170, 13, 40);
            Place(portBox = new NumericUpDown { Name = "portBox", Minimum = 1, Maximum = 65535, Value = com.Port }, 210, 10, 70);
            Place(new Label { Text = "发酵罐数量" }, 290, 13, 70);
            // ValueChanged writes to com at once, so a change reaches a server that is already
            // running; the tests expect counts outside 1..5 to be ignored by com.
            Place(countBox = new NumericUpDown { Name = "countBox", Minimum = 1, Maximum = 5, Value = com.FermenterNum }, 360, 10, 50);
            Place(startButton = new Button { Name = "startButton", Text = "启动" }, 420, 9, 60);
            Place(stopButton = new Button { Name = "stopButton", Text = "停止" }, 490, 9, 60);
            Place(statusLabel = new Label { Name = "statusLabel" }, 10, 192, 700);
            countBox.ValueChanged += (s, e) => com.FermenterNum = (int)countBox.Value;
            startButton.Click += StartButton_Click;
            // Refreshing right after Close flips the buttons without waiting for the next tick.
            stopButton.Click += (s, e) => { com.Close(); RefreshStatus(); };

            //表格：一行一个发酵罐（0到4），列名就是FermenterData的属性名
            grid.Name = "grid";
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Column names must match FermenterData property names exactly, because Field looks
            // properties up by column name; GetProperty returns null for a misspelt name and the
            // GetValue below would then throw.
            foreach (string name in new string[] { "pH", "Temp", "DO", "Agit", "V", "P", "O2", "CO2", "N2" })
            {
                grid.Columns.Add(name, name);
            }
            // Rows are filled before CellValueChanged is subscribed, so loading the initial values
            // does not call UpdateData once per cell.
            for (int i = 0; i < com.fData.Length; i++)
            {
                grid.Rows.Add();
                grid.Rows[i].HeaderCell.Value = i.ToString();
                for (int j = 0; j < grid.Columns.Count; j++)
                {
                    grid[j, i].Value = Field(j).GetValue(com.fData[i]);
                }
            }
            grid.CellValidating += Grid_CellValidating;
            grid.CellValueChanged += Grid_CellValueChanged;
            Place(grid, 10, 45, 700);
            // Height is set after Place because Place keeps the control's default height.
            grid.Height = 140;

            timer.Interval = 500;
            timer.Tick += (s, e) => RefreshStatus();
            timer.Start();
            RefreshStatus();
        }

        /// <summary>
        /// 把控件放到窗口的指定位置
        /// </summary>
        private void Place(Control c, int x, int y, int width)
        {
            c.SetBounds(x, y, width, c.Height);
            Controls.Add(c);
        }

        /// <summary>
        /// 表格第col列对应的发酵罐数据属性
        /// </summary>
        private PropertyInfo Field(int col)
        {
            // Reflection lookup on every call, for a public property named like the column.
            return typeof(FermenterData).GetProperty(grid.Columns[col].Name);
        }

        /// <summary>
        /// 启动：IP地址合法时设置IP和端口，开启在线仿真模块
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            IPAddress ip;
            note = "";
            // An address that does not parse leaves com's IP, port and running state untouched.
            if (IPAddress.TryParse(ipBox.Text, out ip))
            {
                com.IP = ip;
                com.Port = (int)portBox.Value;
                com.Start();
            }
            else
            {
                note = "IP地址无效，未启动。    ";
            }
            RefreshStatus();
        }

        /// <summary>
        /// 单元格输入不是数字时拒绝，原值不变
        /// </summary>
        private void Grid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            float value;
            // An unparsable text, including an empty one, cancels validation, so the cell stays in
            // edit mode and EndEdit returns false; parsing follows the current culture.
            e.Cancel = !float.TryParse(Convert.ToString(e.FormattedValue), out value);
        }

        /// <summary>
        /// 单元格改变：用这一行组成发酵罐数据，更新到在线采集模块
        /// </summary>
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Kept as object and cast back at the end, so every reflective SetValue writes into
            // the same instance whether FermenterData is a class or a struct.
            object data = new FermenterData();
            for (int j = 0; j < grid.Columns.Count; j++)
            {
                // The whole row is re-parsed, not only the changed cell; e.g. setting Temp in row
                // 0 to 37.5 sends all nine values of row 0 with Temp 37.5.
                Field(j).SetValue(data, float.Parse(Convert.ToString(grid[j, e.RowIndex].Value)));
            }
            // The grid's row index is used as the fermenter index.
            com.UpdateData((FermenterData)data, e.RowIndex);
        }

        /// <summary>
        /// 刷新状态栏：服务器是否启动，下位机是否连接，数据传送次数
        /// </summary>
        private void RefreshStatus()
        {
            // After a successful start with one answered request, this reads "服务器已启动    下位机已连接
            // 发送次数: 1".
            statusLabel.Text = note + (com.ServerStarted ? "服务器已启动" : "服务器未启动") +
                (com.Connected ? "    下位机已连接" : "    下位机未连接") + "    发送次数: " + com.DataSendsTimes;
            // A Start that leaves the server stopped, such as on a busy port, keeps Start enabled
            // for another try.
            startButton.Enabled = !com.ServerStarted;
            stopButton.Enabled = com.ServerStarted;
        }

        /// <summary>
        /// 关闭窗口时关闭在线仿真模块
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // com is closed before the base handler so the listening port is freed whenever the
            // window closes.
            com.Close();
            base.OnFormClosing(e);
        }
    }
}
