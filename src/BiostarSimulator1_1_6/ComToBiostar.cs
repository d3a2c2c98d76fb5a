/*
 * A simulated fermenter data source served over TCP. The constructor picks a local IPv4 address
 * and gives the five fermenter slots the IDs "0" to "4". Start binds a listening socket and runs
 * NetThread, which serves one client at a time: it gathers ASCII text, cuts out frames that begin
 * with "$gh" and end with '#', and answers each matching frame with a record built by CheckCmd.
 * UpdateData writes into the shared fData array while the server thread reads it, with no locking
 * between them. Close aborts the thread and closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows.Forms;


namespace selroMex.ComToBio
{
    /// <summary>
    /// 发酵罐数据结构。每个单个发酵罐数据在这里决定。
    /// </summary>
    internal struct FermenterData 
    {
        /// <summary>
        /// 发酵罐ID号
        /// </summary>
        public String Id { get; set; }
        /// <summary>
        /// Besides PH1, CheckCmd also sends this value as OD1 and PH2.
        /// </summary>
        public float pH { get; set; }
        public float Temp { get; set; }
        /// <summary>
        /// 发酵罐溶氧
        /// </summary>
        public float DO { get; set; }
        public float Agit { get; set; }
        public float F { get; set; }
        public float V { get; set; }
        /// <summary>
        /// 发酵罐压力
        /// </summary>
        public float P { get; set; }
        public float O2 { get; set; }
        public float CO2 { get; set; }
        public float N2 { get; set; }
        /// <summary>
        /// Base value for every derived online field in the reply (OUR, CER, RQ, KLA, AF, RF, ONR,
        /// ONCALC).
        /// </summary>
        public float Online { get; set; }
        /// <summary>
        /// Base value for every offline field in the reply, each one offset from it.
        /// </summary>
        public float Offline { get; set; }
    }

    /// <summary>
    /// 在线采集模块
    /// </summary>
    internal class ComToBiostar
    {

        private Socket server;                  //Socket        做服务器用
        private Thread netServer;                //Thread        服务器线程
        private IPHostEntry MyEntry;          //IP服务        用于获取本机IP
        private IPAddress MyAddress;         //IP地址        服务器的IP地址
        private IPEndPoint iep;              //Socket端       IP地址和端口合成的客户连接端

        private int port;                    //使用的端口
        /// <summary>
        /// CheckCmd answers requests only for the first fermenterNum slots of fData.
        /// </summary>
        private int fermenterNum;             //发酵罐数量

        /// <summary>
        /// Set only by Start and Close.
        /// </summary>
        public bool ServerStarted
        {
            get;
            private set;
        }
        /// <summary>
        /// 数据传送次数。每一次成功向下位机发送数据,这个值将加一。
        /// </summary>
        public int DataSendsTimes
        {
            // Incremented on the server thread after each reply is sent.
            get;
            private set;
        }
        /// <summary>
        /// 发酵罐数量
        /// </summary>
        public int FermenterNum
        {
            get
            {
                return fermenterNum;
            }
            set
            {
                // Only 1 to 5 is accepted, so the count never exceeds the five slots of fData. Any
                // other value is ignored and the old count stays.
                if (value < 6 && value > 0)
                {
                    fermenterNum = value;
                }
            }
        }
        /// <summary>
        /// 判断服务器是否和下位机相连
        /// </summary>
        public bool Connected
        {
            // Written by the server thread: false while it waits in Accept, true while a client is
            // being served.
            get;
            private set;
        }
        /// <summary>
        /// Array of structs, so callers change elements through an index, as UpdateData does.
        /// </summary>
        public FermenterData[] fData = new FermenterData[5];                    //发酵罐数据
        public IPAddress IP
        {
            get
            {
                // Start reads this when it builds the endpoint, so a new value only takes effect
                // on the next Start.
                return MyAddress;
            }
            set
            {
                MyAddress = value;
            }
        }
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        /// <summary>
        /// 指定端口参数初始化各项
        /// </summary>
        /// <param name="p">端口号，int</param>
        public ComToBiostar(int p)
        {
            port = p;
            //获得本机IP地址
            MyEntry = Dns.GetHostEntry(Dns.GetHostName());
            int i = 0;
            // Looks for the first IPv4 address, because Start creates an InterNetwork socket.
            while (i < MyEntry.AddressList.Length && MyEntry.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
            {
                i++;
            }
            if (i < MyEntry.AddressList.Length)
            {
                MyAddress = MyEntry.AddressList[i];
            }
            else
            {
                // With no IPv4 address, the first address of any family is used. An empty address
                // list throws here.
                MyAddress = MyEntry.AddressList[0];
            }
            // With the default count of 1, only the request "$gh0#" gets an answer.
            fermenterNum = 1;
            for (i = 0; i < 5; i++)
            {
                // The slot IDs become "0" to "4", so the request for slot 2 is "$gh2#".
                fData[i].Id = i.ToString();
            }

        }


        /// <summary>
        /// 没有参数，默认端口61234初始化
        /// </summary>
        public ComToBiostar()
            :this(61234)
        {
        }



        /// <summary>
        /// 由netServer线程调用的函数，检查接收的数据，返回要发送的数据
        /// </summary>
        private void NetThread()
        {
            Socket s;
            string receiveBuffer="";
            // Loops until the thread is aborted. Only one client is served at a time, and other
            // clients wait in the listen backlog.
            while (true)
            {
                
                Connected = false;
                s = server.Accept();               
                if (s != null)
                {
                    Connected = true;
                    while (s.Connected)
                    {
                        try
                        {
                            // A zero-timeout Poll that reports the socket readable while no bytes
                            // are available means the peer has closed the connection.
                            if (s.Poll(0, SelectMode.SelectRead) && s.Available == 0)
                            {
                                break;          //下位机已断开
                            }
                            if (s.Available > 0)
                            {
                                // Reads up to 512 bytes per pass and appends them as ASCII, so a
                                // frame may arrive over several passes.
                                byte[] byteRe = new byte[512];
                                int rlength = 0;
                                rlength = s.Receive(byteRe);
                                receiveBuffer +=  Encoding.ASCII.GetString(byteRe, 0, rlength);
                            }
                            // Five characters is the shortest possible request, for example
                            // "$gh0#".
                            if (receiveBuffer.Length >= 5)
                            {
                                // With no "$gh" in the buffer, the whole buffer is dropped.
                                // Otherwise any text before it is removed, so the frame starts at
                                // index 0.
                                int cmdStartChar = receiveBuffer.IndexOf("$gh");
                                if (cmdStartChar < 0)
                                {
                                    receiveBuffer = "";
                                }
                                else if (cmdStartChar != 0)
                                {
                                    receiveBuffer = receiveBuffer.Remove(0, cmdStartChar);
                                }
                                int cmdEndChar = receiveBuffer.IndexOf('#');
                                // With the frame at index 0, a '#' past index 3 means at least one
                                // ID character came between. With no '#' yet (-1), the text stays
                                // buffered until more data arrives.
                                if (cmdEndChar > 3)
                                {
                                    byte[] sendByte = Encoding.ASCII.GetBytes(CheckCmd(receiveBuffer.Substring(0, cmdEndChar + 1)));
                                    // The frame is consumed whether or not it matched a fermenter.
                                    receiveBuffer = receiveBuffer.Remove(0, cmdEndChar + 1);
                                    // CheckCmd returns an empty string for an unknown ID, so
                                    // unmatched requests get no reply and are not counted.
                                    if (sendByte.Length > 5)
                                    {
                                        s.Send(sendByte);
                                        DataSendsTimes++;
                                    }
                                }
                            }
                            // Paces the polling loop at roughly 20 ms per pass.
                            Thread.Sleep(20);
                        }
                        catch (SocketException)
                        {
                            // On a socket error the connection is closed, and the inner loop then
                            // ends when s.Connected reports false.
                            s.Close();
                        }
                        
                    }
                    // After the client leaves, the loop goes back to Accept for the next
                    // connection.
                    s.Close();
                }
            }
        }         //线程处理过程

        /// <summary>
        /// 检查从下位机来的命令，如果命令合法，返回一个字符串。
        /// </summary>
        /// <param name="cmd">接收到的字符命令流</param>
        /// <returns></returns>
        private string CheckCmd(string cmd)
        {
            string onlineMessage="";
            string offlineMessage="";
            string recipeString="";
            bool checkOK = false;
            /*用于检查各个发酵罐发来的命令*/
            for (int i = 0; i < fermenterNum && !checkOK; i++)
            {

                // The whole frame must equal "$gh" + Id + "#". For example, "$gh1#" matches slot 1
                // only if fermenterNum is at least 2.
                if (cmd == "$gh"+fData[i].Id+"#")
                {        //如果命令合法，选择合适的模式，发送数据
                    // The reply starts with "$ff" + Id, followed by NAME:value fields separated by
                    // ';'. With Online = 5, OUR is 25, CER is 15, RQ is 15/25 = 0.6 and KLA is 35.
                    // float.ToString uses the current culture, so the decimal separator can vary.
                    onlineMessage = "$ff" + fData[i].Id + ";TEMP:" + fData[i].Temp.ToString() + ";F:" +
                        fData[i].F.ToString() + ";ADO:"+fData[i].DO.ToString() +
                        ";PH1:" + fData[i].pH.ToString() + ";V:" + fData[i].V.ToString() +
                        ";EO2:" + fData[i].O2.ToString() + ";ECO2:" + fData[i].CO2.ToString() +
                        ";RPM:" + fData[i].Agit.ToString() + ";P:" + fData[i].P.ToString() +
                        ";OD1:" + fData[i].pH.ToString() + ";OUR:" + (fData[i].Online+20f).ToString() + ";CER:" +
                        (fData[i].Online+10f).ToString() + ";RQ:" + ((fData[i].Online+10f) / (fData[i].Online+20f)).ToString() +
                        ";KLA:" + (fData[i].Online+30f).ToString();
                    string TOH="", TOH_R="", ONRA="", ONCA="";                    //在线在罐连续变量数据
                    // Produces AF1–AF6 and RF1–RF6 (j < 6), ONR1–ONR20, and ONCALC1–ONCALC10 (j <
                    // 10). Each value adds the slot index and a step times j: with Online 5 in
                    // slot 1 and j = 2, AF3 is 6.02 and RF3 is 6.04.
                    for (int j = 0; j < 20; j++)
                    {
                        /*连续变量 Titrator */
                        if (j < 6)
                        {
                            TOH += ";AF" + (j + 1).ToString() + ":" + (fData[i].Online + i + j * 0.01f).ToString();
                            TOH_R += ";RF" + (j + 1).ToString() + ":" + (fData[i].Online + i + j * 0.02f).ToString();

                        }
                        ONRA += ";ONR" + (j + 1).ToString() + ":" + (fData[i].Online + i + j * 0.002f).ToString();
                        if (j < 10)
                        {
                            ONCA += ";ONCALC" + (j + 1).ToString() + ":" + (fData[i].Online + i + j * 0.005f).ToString();
                        }
                    }
                    /*数据组合*/                    
                    onlineMessage = onlineMessage+TOH+TOH_R+ONRA+ONCA;

                    /*下面是离线数据*/
                    offlineMessage = ";P1:" + (fData[i].Offline + 0.1f).ToString() + ";P2:" + (fData[i].Offline + 0.2f).ToString()+
                        ";PH2:"+fData[i].pH.ToString()+ ";POFF:" + (fData[i].Offline + 0.3f).ToString() + 
                        ";X:" + (fData[i].Offline + 0.4f).ToString() + ";NH2N:" + (fData[i].Offline + 0.5f).ToString() + 
                        ";S1:" + (fData[i].Offline + 0.6f).ToString() + ";S2:" + (fData[i].Offline + 0.7f).ToString() + 
                        ";MU:" + (fData[i].Offline + 0.15f).ToString()+ ";RP1:" + (fData[i].Offline + 0.25f).ToString()+ 
                        ";RP2:" + (fData[i].Offline + 0.35f).ToString() + ";RS1:" + (fData[i].Offline + 0.45f).ToString()+ 
                        ";RS2:" + (fData[i].Offline + 0.55f).ToString();
                    string MR = "",OFFCA="";
                    // Produces R1–R6 and OFFCALC1–OFFCALC10, using the same index-plus-step
                    // pattern as the online loop.
                    for (int j = 0; j < 10; j++)
                    {
                        if (j < 6)
                        {
                            MR += ";R" + (j + 1).ToString() + ":" + (fData[i].Offline + i+j*0.005f).ToString();
                        }
                        OFFCA += ";OFFCALC" + (j + 1).ToString() + ":" + (fData[i].Offline + i+j*0.002f).ToString();
                           
                    }
                    offlineMessage = offlineMessage+MR+OFFCA;
                        // A complete reply is the online part, then the offline part, then the
                        // closing '#'.
                        recipeString = onlineMessage + offlineMessage + "#";
                    // Stops the search after the first matching slot.
                    checkOK = true;
                }
            }
            // Empty when no active slot matched.
            return recipeString;
        }

        /// <summary>
        /// 关闭socket相关内容
        /// </summary>
        private void CloseNet()
        {
            // Any error is swallowed, including null fields when Start never ran.
            try
            {
                netServer.Abort();
                server.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 开启在线仿真模块
        /// </summary>
        public void Start()
        {
            // Built from the current IP and Port, so changes to either only take effect here.
            iep = new IPEndPoint(MyAddress, port);
            try
            {
                server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                server.Bind(iep);
                // Allows up to five pending connections to wait while the thread serves a client.
                server.Listen(5);
                netServer = new Thread(NetThread);
                // A new Thread is foreground by default, so it keeps the process alive until Close
                // aborts it.
                netServer.Start();
            }
            catch (SocketException )
            {
                // A bind or listen failure, such as the port already being in use, leaves
                // ServerStarted false, and no thread is started.
                ServerStarted = false;
                return;
            }
            ServerStarted = true;
        }


        /// <summary>
        /// 关闭在线仿真模块
        /// </summary>
        public void Close()
        {
            CloseNet();
            // Cleared even if CloseNet hit an error.
            ServerStarted = false;
        }


        /// <summary>
        /// 使用当前的data更新整个功能模块的发酵罐数据。
        /// </summary>
        /// <param name="data">需要更新的发酵罐数据</param>
        /// <param name="index">对用的发酵罐号，从0开始，到4结束</param>
        public void UpdateData(FermenterData data, int index)
        {
            // An index outside 0–4 is ignored. Id is not copied, so the slot keeps its own request
            // ID.
            if (index < 5 && index >= 0)
            {

                fData[index].pH = data.pH;
                fData[index].Temp = data.Temp;
                fData[index].DO = data.DO;
                fData[index].Agit = data.Agit;
                fData[index].V = data.V;
                fData[index].P = data.P;
                fData[index].O2 = data.O2;
                fData[index].CO2 = data.CO2;
                fData[index].N2 = data.N2;
                fData[index].F = data.F;
                fData[index].Online = data.Online;
                fData[index].Offline = data.Offline;
            }
        }


    }


}
