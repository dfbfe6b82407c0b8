using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DaldeFen
{
    public class Form1 : Form
    {
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private static string ExePath = "";
        private static bool bInProcessHttpClient = false;
        private static string SamId = "";
        private static int OpenDeviceValue = 0;
        private bool IsCloseForm;
        private NotifyIcon notifyIcon1;
        private delegate void ChangeUI();
        private ToolStripMenuItem 退出程序ToolStripMenuItem;
        private ToolStripMenuItem 显示界面ToolStripMenuItem;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            int num;
            if (IsCloseForm)
            {
                notifyIcon1.Visible = false;
                num = CommonInterface.CloseDevice();
                string str = "{\"SdtReadCard ret\":\"" + num.ToString() + "\"}";
                Console.WriteLine("responseString5:" + str);
                base.OnClosing(e);
            }
            else
            {
                Hide();
                e.Cancel = true;
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            ExePath = AppDomain.CurrentDomain.BaseDirectory;
            HttpListener listener = new HttpListener();
            listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            string value = GetValue("netParam", "port");
            Console.WriteLine("port is:" + value);
            listener.Prefixes.Add("http://127.0.0.1:" + value + "/ReadCard/");
            listener.Start();
            Console.WriteLine("Listernning ...");
            string portType = "AUTO";
            string portPara = "";
            string extendPara = "";
            OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
            Console.WriteLine("OpenDeviceValue0 ret:" + OpenDeviceValue);
            if (OpenDeviceValue > 0)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        try
                        {
                            while (!IsCloseForm)
                            {
                                if (!bInProcessHttpClient)
                                {
                                    HttpListenerContext state = listener.GetContext();
                                    bInProcessHttpClient = true;
                                    ThreadPool.QueueUserWorkItem(ProcessHttpClient, state);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception.Message);
                        }
                    }
                    finally
                    {
                        listener.Stop();
                        int num = CommonInterface.CloseDevice();
                        string str2 = "{\"SdtReadCard ret\":\"" + num.ToString() + "\"}";
                        Console.WriteLine("responseString5:" + str2);
                    }
                });
            }
            else if (MessageBox.Show("打开读卡器失败，请确认设备已正确连接！", "提示", MessageBoxButtons.OK) == DialogResult.OK)
            {
                IsCloseForm = true;
                int num2 = CommonInterface.CloseDevice();
                string str3 = "{\"SdtReadCard ret\":\"" + num2.ToString() + "\"}";
                Console.WriteLine("responseString5:" + str3);
                Close();
            }
            Hide();
        }

        public Form1()
        {
            InitializeComponent();
        }

        public static string GetValue(string section, string key)
        {
            StringBuilder retVal = new StringBuilder(0xff);
            string filePath = ExePath + "100UServer.ini";
            CommonInterface.GetPrivateProfileString(section, key, "配置文件不存在，未取到参数", retVal, 0xff, filePath);
            return retVal.ToString();
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.显示界面ToolStripMenuItem = new ToolStripMenuItem();
            this.退出程序ToolStripMenuItem = new ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            base.SuspendLayout();
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = (Icon) resources.GetObject("notifyIcon1.Icon");
            this.notifyIcon1.Text = "示例CYSALOR读卡器服务";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.显示界面ToolStripMenuItem, this.退出程序ToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(125, 0x30);
            this.显示界面ToolStripMenuItem.Name = "显示界面ToolStripMenuItem";
            this.显示界面ToolStripMenuItem.Size = new Size(0x7c, 0x16);
            this.显示界面ToolStripMenuItem.Text = "显示界面";
            this.显示界面ToolStripMenuItem.Click += new EventHandler(this.显示界面ToolStripMenuItem_Click);
            this.退出程序ToolStripMenuItem.Name = "退出程序ToolStripMenuItem";
            this.退出程序ToolStripMenuItem.Size = new Size(0x7c, 0x16);
            this.退出程序ToolStripMenuItem.Text = "退出程序";
            this.退出程序ToolStripMenuItem.Click += new EventHandler(this.退出程序ToolStripMenuItem_Click);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x11c, 0x106);
            base.Icon = (Icon) resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "Form1";
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "示例CYSALOR读卡器服务V1.0.0.1";
            base.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            base.Load += new EventHandler(this.Form1_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.WindowState = FormWindowState.Normal;
            base.Show();
        }

        private void 显示界面ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Normal;
            base.Show();
        }

        private void 退出程序ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("   退出后可能无法读取二代证！", "", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                this.IsCloseForm = true;
                int num = CommonInterface.CloseDevice();
                string str = "{\"SdtReadCard ret\":\"" + num.ToString() + "\"}";
                Console.WriteLine("responseString5:" + str);
                base.Close();
            }
        }

        public static void SetValue(string section, string key, string value)
        {
            string filePath = ExePath + "100UServer.ini";
            CommonInterface.WritePrivateProfileString(section, key, value, filePath);
        }

        private static void ProcessHttpClient(object obj)
        {
            bInProcessHttpClient = true;
            Console.WriteLine("bInProcessHttpClient is true");
            HttpListenerContext context = obj as HttpListenerContext;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string str = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\" }";
            response.StatusCode = 200;
            response.ContentType = "text/html;charset=UTF-8";
            response.ContentEncoding = Encoding.UTF8;
            response.AppendHeader("Content-Type", "text/html;charset=UTF-8");
            string origin = request.Headers["Origin"];
            if (string.Equals(origin, GetValue("netParam", "origin")))
            {
                response.AppendHeader("Access-Control-Allow-Credentials", "true");
                response.AppendHeader("Access-control-allow-Origin", origin);
            }
            string portType = "AUTO";
            string portPara = "";
            string extendPara = "";
            Console.WriteLine("OpenDeviceValue0 is:" + OpenDeviceValue);
            if ((OpenDeviceValue == 0) || (OpenDeviceValue < 0))
            {
                int num = 0;
                while (num < 5)
                {
                    Thread.Sleep(0x3e8);
                    OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
                    Console.WriteLine("OpenDeviceValue1 is:" + OpenDeviceValue);
                    if (OpenDeviceValue > 0)
                    {
                        break;
                    }
                    num++;
                }
            }
            try
            {
                StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding);
                string s = reader.ReadToEnd();
                Console.WriteLine("RequestInfo:" + s);
                reader.Close();
                Stream outputStream = response.OutputStream;
                s = "OK";
                Console.WriteLine("jsonstr:" + s);
                if ((s != null) && (s.Length > 0))
                {
                    var ret = 9999;
                    if (ret > 0)
                    {
                        byte num4;
                        byte num5;
                        StringBuilder retVal = new StringBuilder(0x64000);
                        num4 = 16;
                        num5 = 1;
                        if (SamId.Length == 0)
                        {
                            StringBuilder builder3 = new StringBuilder(0x400);
                            ret = CommonInterface.SdtSamGetIdStr(builder3);
                            Console.WriteLine("SdtSamGetIdStr ret:" + ret);
                            SamId = builder3.ToString();
                            if (SamId.Length > 0)
                            {
                                SamId = SamId.Substring(0, 0x19);
                            }
                        }
                        ret = CommonInterface.SdtReadCard(num4, num5, retVal, 0);
                        Console.WriteLine("IdReadCard ret:" + ret);
                        Console.WriteLine("IdReadCard IdCardInfo:" + retVal);
                        if (ret == 0)
                        {
                            string[] strArray = retVal.ToString().Split(new char[] { ':' });
                            string str4 = "0";
                            if (string.Equals(strArray[0], "J"))
                            {
                                str4 = "1";
                            }
                            else if (string.Equals(strArray[0], "I"))
                            {
                                str4 = "2";
                            }
                            str = "{\"retcode\":\"1\",\"retmsg\":\"读卡成功\",\"SamId\":\"" + SamId + "\",\"CardType\":\"" + str4 + "\",\"name\":\"" + strArray[1] + "\",\"EngName\":\"" + strArray[2] + "\",\"sex\":\"" + strArray[3] + "\",\"nation\":\"" + strArray[5] + "\",\"born\":\"" + strArray[7] + "\",\"address\":\"" + strArray[8] + "\",\"cardno\":\"" + strArray[9] + "\",\"police\":\"" + strArray[10] + "\",\"userlifeb\":\"" + strArray[11] + "\",\"userlifee\":\"" + strArray[12] + "\",\"PassID\":\"" + strArray[6] + "\",\"photobase64\":\"" + strArray[14] + "\",\"IssuesTimes\":\"" + strArray[13] + "\"}";
                            if ((str != null) && (str.Length > 0))
                            {
                                Console.WriteLine("responseString3:" + str);
                            }
                            else
                            {
                                Console.WriteLine("Results is null");
                            }
                            byte[] photo = Convert.FromBase64String(strArray[14]);
                            MemoryStream stream2 = new MemoryStream(photo);
                            Bitmap image = new Bitmap(stream2);
                            image.Save(ExePath + "zp.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            image.Save(ExePath + "zp.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                            image.Dispose();
                        }
                        else
                        {
                            portType = "AUTO";
                            portPara = "";
                            extendPara = "";
                            StringBuilder builder5 = new StringBuilder(0x400);
                            ret = CommonInterface.SdtSamGetIdStr(builder5);
                            Console.WriteLine("SdtSamGetIdStr2 ret is:" + ret);
                            if (ret != 0)
                            {
                                CommonInterface.CloseDevice();
                                int num;
                                for (num = 0; num < 5; num++)
                                {
                                    Thread.Sleep(0x3e8);
                                    OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
                                    Console.WriteLine("OpenDeviceValue2 is:" + OpenDeviceValue);
                                    if (OpenDeviceValue > 0)
                                    {
                                        break;
                                    }
                                }
                                if (num > 4)
                                {
                                    str = "{\"retcode\":\"0\",\"retmsg\":\"设备已断开\"}";
                                }
                            }
                            else
                            {
                                str = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\",\"SamId\":\"" + SamId + "\"}";
                            }
                        }
                    }
                    else
                    {
                        str = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\",\"SamId\":\"" + SamId + "\"}";
                    }
                    byte[] buffer = Encoding.UTF8.GetBytes(str);
                    response.ContentLength64 = buffer.Length;
                    outputStream.Write(buffer, 0, buffer.Length);
                    outputStream.Close();
                    bInProcessHttpClient = false;
                    Console.WriteLine("bInProcessHttpClient is false");
                }
            }
            catch (Exception exception)
            {
                string str5 = "{\"SdtReadCard Exception\":\"" + exception.ToString() + "\"}";
                Console.WriteLine("responseString4:" + str5);
                try
                {
                    response.Close(Encoding.UTF8.GetBytes("{\"retcode\":\"0\",\"retmsg\":\"读卡失败\" }"), false);
                }
                catch (Exception)
                {
                    response.Abort();
                }
                bInProcessHttpClient = false;
            }
        }
    }
}
