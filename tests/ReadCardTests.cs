/*
 * End-to-end tests that start the built program as its own mono process and read the JSON answers
 * from its HTTP address, with a folder of plain files standing in for the card reader. Every
 * ReadCardTests case shares one RunningProgram fixture, so the cases share one process, one reader
 * folder and its card file. Each case therefore writes or deletes that card file before it reads.
 * The window case starts Form1 a second time, in the test process, on another port. SettingsTests
 * calls Form1's static settings methods directly from an empty temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace DaldeFen.Tests
{
    // The built program as a user starts it: DaldeFen.exe beside this test, its 100UServer.ini naming a free
    // port and the one page that may read its answers in a browser, and a reader folder of its own (see
    // stubs/CommonInterface.c) holding a SAM id.
    public sealed class RunningProgram : IDisposable
    {
        public const string SamId = "05.01-20101215-0011223344";
        public const string Page = "http://localhost:8080";
        public readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own reader
        /// folder.
        /// </summary>
        public readonly string Reader = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process process;

        public RunningProgram()
        {
            int port = FreePort();
            Url = WriteSettings(port);
            Directory.CreateDirectory(Reader);
            // The samid line carries a suffix after the SAM id, and the tests expect only SamId
            // back, so the answer must leave the suffix off.
            File.WriteAllText(Path.Combine(Reader, "samid"), SamId + "-9876543210\n");
            // UseShellExecute must be false for EnvironmentVariables to take effect, and
            // CARD_READER is how the program finds this run's reader folder.
            var start = new ProcessStartInfo("mono", "DaldeFen.exe") { WorkingDirectory = Dir, UseShellExecute = false };
            start.EnvironmentVariables["CARD_READER"] = Reader;
            process = Process.Start(start);
            // This polls for a TCP connection every 100 ms. The filter stops catching after 300
            // tries (about 30 s) or once the process has exited, so the SocketException escapes
            // and a program that failed to start fails the fixture instead of hanging.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (i < 300 && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 asks the OS for any free port; the probe is stopped so the program can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Writes the 100UServer.ini that the program beside this test reads when it starts, and gives the
        // address it then serves.
        public string WriteSettings(int port)
        {
            // The file holds a netParam section with port and origin keys. The window test
            // rewrites it later with a new port.
            File.WriteAllText(Path.Combine(Dir, "100UServer.ini"), "[netParam]\nport=" + port + "\norigin=" + Page + "\n");
            return "http://127.0.0.1:" + port + "/ReadCard/";
        }

        public Dictionary<string, string> Read(string url = null)
        {
            // WebClient throws on an error status, so every answer the tests compare came back as
            // a success response.
            string json = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url ?? Url);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
        }

        public void Dispose()
        {
            // Only kill a live process, then remove the reader folder and everything in it.
            if (!process.HasExited) process.Kill();
            Directory.Delete(Reader, true);
        }
    }

    public class ReadCardTests : IClassFixture<RunningProgram>
    {
        private readonly RunningProgram program;

        public ReadCardTests(RunningProgram program)
        {
            this.program = program;
        }

        private string Card
        {
            get { return Path.Combine(program.Reader, "card"); }
        }

        // A record with a distinct value in each field the program reads, and a 3x2 photo.
        private static string[] Record(string kind)
        {
            string photo;
            using (var bitmap = new Bitmap(3, 2))
            using (var stream = new MemoryStream())
            {
                // One red pixel means the photo is not a blank bitmap.
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(stream, ImageFormat.Bmp);
                photo = Convert.ToBase64String(stream.ToArray());
            }
            // Index 0 is the card kind and index 14 is the Base64 BMP. The expected answers below
            // map indices 1 to 14, except 4, to named keys.
            return new[] { kind, "张三", "ZHANG SAN", "男", "1", "汉", "P1234", "19900101", "北京市东城区",
                "110101199001011234", "东城分局", "20200101", "20300101", "02", photo };
        }

        /// <summary>
        /// The first field sets CardType: "J" gives 1, "I" gives 2, and an empty field gives 0.
        /// </summary>
        [Theory]
        [InlineData("J", "1")]
        [InlineData("I", "2")]
        [InlineData("", "0")]
        public void ReadsTheCardOnTheReaderAndSavesItsPhoto(string kind, string cardType)
        {
            string[] fields = Record(kind);
            // The card is one colon-separated line ending in a newline.
            File.WriteAllText(Card, string.Join(":", fields) + "\n");
            string bmp = Path.Combine(program.Dir, "zp.bmp"), jpg = Path.Combine(program.Dir, "zp.jpg");
            // The old photos are removed first so the size check below proves this read saved
            // them; File.Delete does nothing if a file is absent.
            File.Delete(bmp);
            File.Delete(jpg);

            var expected = new Dictionary<string, string>
            {
                { "retcode", "1" }, { "retmsg", "读卡成功" }, { "SamId", RunningProgram.SamId }, { "CardType", cardType },
                { "name", fields[1] }, { "EngName", fields[2] }, { "sex", fields[3] }, { "nation", fields[5] }, { "born", fields[7] },
                { "address", fields[8] }, { "cardno", fields[9] }, { "police", fields[10] }, { "userlifeb", fields[11] },
                { "userlifee", fields[12] }, { "PassID", fields[6] }, { "photobase64", fields[14] }, { "IssuesTimes", fields[13] },
            };
            // The dictionary comparison ignores key order but fails on any missing or extra key.
            Assert.Equal(expected, program.Read());
            foreach (string saved in new[] { bmp, jpg })
            {
                // Both the BMP and the JPG must open as images with the 3x2 size of the photo in
                // the record.
                using (var image = new Bitmap(saved))
                {
                    Assert.Equal(new Size(3, 2), image.Size);
                }
            }
        }

        [Fact]
        public void NoCardOnTheReaderFailsWithTheSamId()
        {
            File.Delete(Card);
            var expected = new Dictionary<string, string>
            {
                { "retcode", "0" }, { "retmsg", "读卡失败" }, { "SamId", RunningProgram.SamId },
            };
            // Unlike the photo-less card below, a missing card still reports the SAM id.
            Assert.Equal(expected, program.Read());
        }

        [Fact]
        public void ACardWithoutItsPhotoFailsWithAnAnswer()
        {
            // string.Join with start 0 and count 14 keeps fields 0 to 13 and drops the photo.
            File.WriteAllText(Card, string.Join(":", Record("J"), 0, 14) + "\n");
            var expected = new Dictionary<string, string> { { "retcode", "0" }, { "retmsg", "读卡失败" } };
            Assert.Equal(expected, program.Read());
        }

        // Two reads sent together while the reader is unplugged are served one after the other: the second
        // starts only once the first has answered, so it finds the reader plugged back.
        [Fact]
        public void UnpluggedReaderIsReportedAndReadsWorkOncePluggedBack()
        {
            File.WriteAllText(Card, string.Join(":", Record("J")) + "\n");
            string unplugged = program.Reader + "-unplugged";
            Directory.Move(program.Reader, unplugged);
            var reads = new[] { Task.Run(() => program.Read()), Task.Run(() => program.Read()) };
            // WaitAny returns the index of whichever read answered first, and only then is the
            // reader folder restored.
            int first = Task.WaitAny(reads);
            Directory.Move(unplugged, program.Reader);
            var expected = new Dictionary<string, string> { { "retcode", "0" }, { "retmsg", "设备已断开" } };
            Assert.Equal(expected, reads[first].Result);
            // 1 - first picks the other task: if first is 0, this checks reads[1].
            Assert.Equal("读卡成功", reads[1 - first].Result["retmsg"]);
        }

        [Fact]
        public void OnlyTheSetPageMayReadAnswersInABrowser()
        {
            File.Delete(Card);
            // This sends one request with the given Origin header and returns the CORS header,
            // which is null when absent.
            string AllowedOrigin(string page)
            {
                var client = new WebClient();
                client.Headers["Origin"] = page;
                client.DownloadString(program.Url);
                return client.ResponseHeaders["Access-Control-Allow-Origin"];
            }
            Assert.Null(AllowedOrigin("http://example.com"));
            Assert.Equal(RunningProgram.Page, AllowedOrigin(RunningProgram.Page));
        }

        // The window runs in a domain of its own, whose folder ends with a separator as the program's does,
        // so that the settings path that its loading sets stays out of SettingsTests.
        [Fact]
        public void TheWindowLoadsAndLeavesItsThreadFreeWhileTheServiceRuns()
        {
            File.WriteAllText(Card, string.Join(":", Record("J")) + "\n");
            // A fresh port keeps the window's service from clashing with the fixture process,
            // which already read the old settings.
            string url = program.WriteSettings(RunningProgram.FreePort());
            // The window runs inside the test process, so it needs CARD_READER set here to find
            // the same reader folder.
            Environment.SetEnvironmentVariable("CARD_READER", program.Reader);
            // Trimming first and then appending guarantees exactly one trailing separator.
            AppDomain window = AppDomain.CreateDomain("window", null, new AppDomainSetup { ApplicationBase = program.Dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar });
            window.DoCallBack(ShowWindow);
            // ShowWindow stores false here if Load did not fire within 10 s.
            Assert.True((bool)window.GetData("loaded"));
            // A successful read through the window's address shows its service answers while the
            // form's message loop runs on another thread.
            Assert.Equal("读卡成功", program.Read(url)["retmsg"]);
        }

        private static void ShowWindow()
        {
            var loaded = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                var form = new Form1();
                form.Load += delegate { loaded.Set(); };
                System.Windows.Forms.Application.Run(form);
            }) { IsBackground = true };
            thread.Start();
            AppDomain.CurrentDomain.SetData("loaded", loaded.WaitOne(10000));
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SetValueWritesWhatGetValueReads()
        {
            string before = Environment.CurrentDirectory;
            // An empty new folder means no settings file exists yet, so the first GetValue returns
            // the missing-file message.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                Assert.Equal("配置文件不存在，未取到参数", Form1.GetValue("netParam", "port"));
                Form1.SetValue("netParam", "port", "8989");
                Form1.SetValue("netParam", "host", "localhost");
                // The same key in another section is kept apart, as the "1" read below shows.
                Form1.SetValue("other", "port", "1");
                // Setting port again replaces the value: the read below expects 9090, not 8989.
                Form1.SetValue("netParam", "port", "9090");
                Assert.Equal("9090", Form1.GetValue("netParam", "port"));
                // Section and key lookups ignore case.
                Assert.Equal("localhost", Form1.GetValue("NETPARAM", "Host"));
                Assert.Equal("1", Form1.GetValue("other", "port"));
                // A key that is absent from an existing file gives the same message as a missing
                // file.
                Assert.Equal("配置文件不存在，未取到参数", Form1.GetValue("other", "host"));
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }
    }
}
