/*
 * Runs a tray-resident program that opens the card reader at load and serves HTTP requests on a
 * loopback /ReadCard/ prefix, answering each one with JSON built from an identity-card read.
 * Form1_Load opens the device and starts a pool-thread accept loop. That loop hands each context
 * to ProcessHttpClient, which reopens the device if needed, reads the SAM id once, reads the card,
 * builds the reply and saves the photo. Static fields carry shared state: the busy flag that
 * serialises requests, the last OpenDevice result and the cached SAM id. IsCloseForm decides
 * whether closing the window hides it or really exits. Settings come from 100UServer.ini beside
 * the executable.
 */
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
        /// <summary>
        /// Set in Form1_Load; GetValue and SetValue prepend it to the INI name, and the photo files
        /// are written under it.
        /// </summary>
        private static string ExePath = "";
        /// <summary>
        /// True from the moment a context is accepted until its response is written or its
        /// exception is handled; the accept loop only calls GetContext while it is false, so
        /// requests are handled one at a time.
        /// </summary>
        private static bool bInProcessHttpClient = false;
        /// <summary>
        /// Empty until the first request fetches it; afterwards it holds at most the first 25
        /// characters of the SAM id and is reused in every reply.
        /// </summary>
        private static string SamId = "";
        /// <summary>
        /// Last OpenDevice result, shared by the load handler and the request handler; positive
        /// means the device is open.
        /// </summary>
        private static int OpenDeviceValue = 0;
        /// <summary>
        /// Stays false for a plain window close, so the form only hides; the exit menu and a failed
        /// initial open set it true.
        /// </summary>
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

        /// <summary>
        /// With IsCloseForm set, the tray icon is removed and the device is closed before the close
        /// proceeds. Otherwise the close is cancelled and the window is hidden, so the program
        /// keeps serving from the tray.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (IsCloseForm)
            {
                notifyIcon1.Visible = false;
                int ret = CommonInterface.CloseDevice();
                string responseString = "{\"SdtReadCard ret\":\"" + ret.ToString() + "\"}";
                Console.WriteLine("responseString5:" + responseString);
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
            // When the file or key is missing, GetValue returns its fallback text instead of a
            // number.
            string port = GetValue("netParam", "port");
            Console.WriteLine("port is:" + port);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/ReadCard/");
            listener.Start();
            Console.WriteLine("Listernning ...");
            string portType = "AUTO";
            string portPara = "";
            string extendPara = "";
            // "AUTO" with empty parameters; the same values are used for every later reopen in
            // ProcessHttpClient.
            OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
            Console.WriteLine("OpenDeviceValue0 ret:" + OpenDeviceValue);
            if (OpenDeviceValue > 0)
            {
                // The accept loop runs on a pool thread so the blocking GetContext never stalls
                // the UI thread.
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
                                    HttpListenerContext context = listener.GetContext();
                                    // Set here before queuing, so the loop cannot accept a second
                                    // context before the handler starts.
                                    bInProcessHttpClient = true;
                                    ThreadPool.QueueUserWorkItem(ProcessHttpClient, context);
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
                        // Runs when the loop ends or throws: stops listening and releases the
                        // reader.
                        listener.Stop();
                        int ret = CommonInterface.CloseDevice();
                        string responseString = "{\"SdtReadCard ret\":\"" + ret.ToString() + "\"}";
                        Console.WriteLine("responseString5:" + responseString);
                    }
                });
            }
            else if (MessageBox.Show("打开读卡器失败，请确认设备已正确连接！", "提示", MessageBoxButtons.OK) == DialogResult.OK)
            {
                IsCloseForm = true;
                int ret = CommonInterface.CloseDevice();
                string responseString = "{\"SdtReadCard ret\":\"" + ret.ToString() + "\"}";
                Console.WriteLine("responseString5:" + responseString);
                Close();
            }
            // The form starts hidden and only the tray icon shows; the tray double-click and the
            // context menu show it again.
            Hide();
        }

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The 255-character buffer caps the value length. A missing file or key yields the
        /// fallback message text, never an empty string, so callers compare against that text.
        /// </summary>
        public static string GetValue(string section, string key)
        {
            StringBuilder retVal = new StringBuilder(255);
            string filePath = ExePath + "100UServer.ini";
            CommonInterface.GetPrivateProfileString(section, key, "配置文件不存在，未取到参数", retVal, retVal.Capacity, filePath);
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
            this.contextMenuStrip1.Size = new Size(125, 48);
            this.显示界面ToolStripMenuItem.Name = "显示界面ToolStripMenuItem";
            this.显示界面ToolStripMenuItem.Size = new Size(124, 22);
            this.显示界面ToolStripMenuItem.Text = "显示界面";
            this.显示界面ToolStripMenuItem.Click += new EventHandler(this.显示界面ToolStripMenuItem_Click);
            this.退出程序ToolStripMenuItem.Name = "退出程序ToolStripMenuItem";
            this.退出程序ToolStripMenuItem.Size = new Size(124, 22);
            this.退出程序ToolStripMenuItem.Text = "退出程序";
            this.退出程序ToolStripMenuItem.Click += new EventHandler(this.退出程序ToolStripMenuItem_Click);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(284, 262);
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

        /// <summary>
        /// After the user confirms, IsCloseForm is set before Close so the close is not turned into
        /// a hide, and the accept loop stops at its next check.
        /// </summary>
        private void 退出程序ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("   退出后可能无法读取二代证！", "", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                this.IsCloseForm = true;
                int ret = CommonInterface.CloseDevice();
                string responseString = "{\"SdtReadCard ret\":\"" + ret.ToString() + "\"}";
                Console.WriteLine("responseString5:" + responseString);
                base.Close();
            }
        }

        public static void SetValue(string section, string key, string value)
        {
            string filePath = ExePath + "100UServer.ini";
            CommonInterface.WritePrivateProfileString(section, key, value, filePath);
        }

        /// <summary>
        /// Every reply starts as the generic read-failure JSON and is replaced only on the paths
        /// below, so any path that does not overwrite it returns that failure.
        /// </summary>
        private static void ProcessHttpClient(object obj)
        {
            bInProcessHttpClient = true;
            Console.WriteLine("bInProcessHttpClient is true");
            HttpListenerContext context = obj as HttpListenerContext;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string responseString = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\" }";
            response.StatusCode = 200;
            response.ContentType = "text/html;charset=UTF-8";
            response.ContentEncoding = Encoding.UTF8;
            response.AppendHeader("Content-Type", "text/html;charset=UTF-8");
            string origin = request.Headers["Origin"];
            // CORS headers are added only when the Origin header exactly matches the INI origin
            // value (case-sensitive); a missing header gets none.
            if (string.Equals(origin, GetValue("netParam", "origin")))
            {
                response.AppendHeader("Access-Control-Allow-Credentials", "true");
                response.AppendHeader("Access-control-allow-Origin", origin);
            }
            string portType = "AUTO";
            string portPara = "";
            string extendPara = "";
            Console.WriteLine("OpenDeviceValue0 is:" + OpenDeviceValue);
            // Up to five reopen attempts, one second apart, leaving the loop on the first positive
            // result; if all fail, processing still continues and the card read then reports
            // failure.
            if ((OpenDeviceValue == 0) || (OpenDeviceValue < 0))
            {
                int tries = 0;
                while (tries < 5)
                {
                    Thread.Sleep(1000);
                    OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
                    Console.WriteLine("OpenDeviceValue1 is:" + OpenDeviceValue);
                    if (OpenDeviceValue > 0)
                    {
                        break;
                    }
                    tries++;
                }
            }
            try
            {
                // The body is only logged; s is then overwritten with "OK", so the reply branch
                // below is always entered whatever the request contained.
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
                        StringBuilder idCardInfo = new StringBuilder(409600);
                        byte cardType = 16;
                        byte infoEncoding = 1;
                        // The SAM id is queried only while none is cached, so a single successful
                        // query serves every later request.
                        if (SamId.Length == 0)
                        {
                            StringBuilder samIdStr = new StringBuilder(1024);
                            ret = CommonInterface.SdtSamGetIdStr(samIdStr);
                            Console.WriteLine("SdtSamGetIdStr ret:" + ret);
                            SamId = samIdStr.ToString();
                            if (SamId.Length > 0)
                            {
                                SamId = SamId.Substring(0, 25);
                            }
                        }
                        ret = CommonInterface.SdtReadCard(cardType, infoEncoding, idCardInfo, 0);
                        Console.WriteLine("IdReadCard ret:" + ret);
                        Console.WriteLine("IdReadCard IdCardInfo:" + idCardInfo);
                        if (ret == 0)
                        {
                            // Field mapping used below: 0 is a type marker ("J" gives CardType 1,
                            // "I" gives 2, anything else gives 0), 1 name, 2 English name, 3 sex,
                            // 5 nation, 6 PassID, 7 birth date, 8 address, 9 card number, 10
                            // issuing office, 11 and 12 validity start and end, 13 issue count, 14
                            // Base64 photo. Index 4 is not sent.
                            string[] fields = idCardInfo.ToString().Split(new char[] { ':' });
                            string cardTypeCode = "0";
                            if (string.Equals(fields[0], "J"))
                            {
                                cardTypeCode = "1";
                            }
                            else if (string.Equals(fields[0], "I"))
                            {
                                cardTypeCode = "2";
                            }
                            responseString = "{\"retcode\":\"1\",\"retmsg\":\"读卡成功\",\"SamId\":\"" + SamId + "\",\"CardType\":\"" + cardTypeCode + "\",\"name\":\"" + fields[1] + "\",\"EngName\":\"" + fields[2] + "\",\"sex\":\"" + fields[3] + "\",\"nation\":\"" + fields[5] + "\",\"born\":\"" + fields[7] + "\",\"address\":\"" + fields[8] + "\",\"cardno\":\"" + fields[9] + "\",\"police\":\"" + fields[10] + "\",\"userlifeb\":\"" + fields[11] + "\",\"userlifee\":\"" + fields[12] + "\",\"PassID\":\"" + fields[6] + "\",\"photobase64\":\"" + fields[14] + "\",\"IssuesTimes\":\"" + fields[13] + "\"}";
                            if ((responseString != null) && (responseString.Length > 0))
                            {
                                Console.WriteLine("responseString3:" + responseString);
                            }
                            else
                            {
                                Console.WriteLine("Results is null");
                            }
                            // The photo is decoded again and written as zp.bmp and zp.jpg under
                            // ExePath, overwriting the previous read. If decoding or saving
                            // throws, the catch block sends the generic failure instead of the
                            // JSON built above.
                            byte[] photo = Convert.FromBase64String(fields[14]);
                            MemoryStream photoStream = new MemoryStream(photo);
                            Bitmap image = new Bitmap(photoStream);
                            image.Save(ExePath + "zp.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            image.Save(ExePath + "zp.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                            image.Dispose();
                        }
                        else
                        {
                            // A failed read is followed by a SAM query to decide whether the
                            // reader is still attached.
                            portType = "AUTO";
                            portPara = "";
                            extendPara = "";
                            StringBuilder samIdStr = new StringBuilder(1024);
                            ret = CommonInterface.SdtSamGetIdStr(samIdStr);
                            Console.WriteLine("SdtSamGetIdStr2 ret is:" + ret);
                            // A failed SAM query means the reader is treated as disconnected: it
                            // is closed and reopened up to five times, one second apart.
                            if (ret != 0)
                            {
                                CommonInterface.CloseDevice();
                                int tries;
                                for (tries = 0; tries < 5; tries++)
                                {
                                    Thread.Sleep(1000);
                                    OpenDeviceValue = CommonInterface.OpenDevice(portType, portPara, extendPara);
                                    Console.WriteLine("OpenDeviceValue2 is:" + OpenDeviceValue);
                                    if (OpenDeviceValue > 0)
                                    {
                                        break;
                                    }
                                }
                                // tries reaches 5 only when every attempt failed; a reopen on,
                                // say, the third try breaks with tries at 2, and the reply keeps
                                // the generic failure text.
                                if (tries > 4)
                                {
                                    responseString = "{\"retcode\":\"0\",\"retmsg\":\"设备已断开\"}";
                                }
                            }
                            else
                            {
                                // The reader still answers, so only the card read failed; the
                                // reply includes the cached SamId.
                                responseString = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\",\"SamId\":\"" + SamId + "\"}";
                            }
                        }
                    }
                    else
                    {
                        responseString = "{\"retcode\":\"0\",\"retmsg\":\"读卡失败\",\"SamId\":\"" + SamId + "\"}";
                    }
                    byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                    // HttpListener requires ContentLength64 to be set before any body bytes are
                    // written.
                    response.ContentLength64 = buffer.Length;
                    outputStream.Write(buffer, 0, buffer.Length);
                    outputStream.Close();
                    // Cleared only after the response stream is closed, so the accept loop takes
                    // the next request only once this reply is complete.
                    bInProcessHttpClient = false;
                    Console.WriteLine("bInProcessHttpClient is false");
                }
            }
            catch (Exception exception)
            {
                // The exception text is only logged; the client gets the generic failure body. If
                // closing with that body also throws, the connection is aborted, and the busy flag
                // is cleared either way so the accept loop does not stall.
                string exceptionString = "{\"SdtReadCard Exception\":\"" + exception.ToString() + "\"}";
                Console.WriteLine("responseString4:" + exceptionString);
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
