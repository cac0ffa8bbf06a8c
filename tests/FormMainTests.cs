/*
 * Runs the real program end to end in this process and drives its window the way a user would,
 * then checks its labels, log box, message box texts and the files it leaves on disk. xUnit
 * creates FirmwareServer once for the whole class: it copies the firmware-server folder to a fresh
 * temp folder and serves it over HTTP with python3, so tests can compare against the served files
 * or change them. Every run of the program goes through runProgram onto one shared STA thread. The
 * drive callback clicks controls and waits by polling with waitFor, which pumps messages and gives
 * up after 30 seconds. withFileChanged alters files such as version.json and devices.txt for one
 * test and then puts back their original bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    /// <summary>
    /// Serves a copy of the firmware server stand-in on the port that version.json names.
    /// </summary>
    public class FirmwareServer : IDisposable
    {
        /// <summary>
        /// A new Guid per fixture keeps each served folder separate. The folder is public so tests
        /// can read the served bytes and alter or delete served files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "firmware-server-" + Guid.NewGuid());
        private readonly Process server;

        public FirmwareServer()
        {
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(Path.Combine(FormMainTests.ProgramFolder, "firmware-server")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // Standard error is redirected and read asynchronously so the pipe keeps draining
            // while http.server writes its request log there.
            server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 8765 --bind 127.0.0.1 --directory \"{Folder}\"") { UseShellExecute = false, RedirectStandardError = true });
            server.BeginErrorReadLine();
            // Polls until a TCP connection succeeds. The first 100 failures each wait 100 ms,
            // about 10 seconds in all. At tries == 100 the filter no longer matches, so the
            // SocketException escapes the constructor and the fixture fails.
            for (var tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", 8765)) break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // The server process is killed before its folder is deleted recursively.
            server.Kill();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so alerts starts empty every time. The fixture
    /// and the static UI thread are shared by every test in the class.
    /// </summary>
    public class FormMainTests : IClassFixture<FirmwareServer>
    {
        /// <summary>
        /// This is the base directory the program also uses in-process. Tests read and change
        /// version.json, devices.txt, firmware, boards and log here.
        /// </summary>
        public static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string[] FirmwareFiles = { "bootloader.bin", "partitions.bin", "firmware.bin" };
        private readonly FirmwareServer server;
        /// <summary>
        /// Message box texts are added in the order the closer timer found and closed them.
        /// </summary>
        private readonly List<string> alerts = new List<string>();

        public FormMainTests(FirmwareServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the first UI thread only, so every
        /// run of the program shares one UI thread, as in a process.
        /// </summary>
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// The thread consumes uiWork for the life of the process, one action at a time.
        /// IsBackground keeps it from holding the test process open, and it uses STA because
        /// Windows Forms needs it.
        /// </summary>
        static FormMainTests()
        {
            var thread = new Thread(() => { foreach (var work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs Program.Main on the UI thread and hands its window to drive; message boxes are
        /// recorded in alerts and closed. The mutex is closed at the end, as when the process ends.
        /// </summary>
        private void runProgram(Action<Form> drive)
        {
            // failure is written on the UI thread and read here after done.Wait(), which orders
            // the write before the read.
            Exception failure = null;
            var done = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                // Mono does not tick a timer again while its own Tick runs: one timer closes message
                // boxes, another drives the window once it is shown.
                var closer = new System.Windows.Forms.Timer { Interval = 50 };
                // Every open form other than FormMain is treated as a message box. Its text is
                // read through reflection from the private msgbox_text field, then it is closed so
                // the blocking call can return. ToList copies the forms first, because closing
                // them changes OpenForms during the loop.
                closer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is FormMain)).ToList())
                    {
                        alerts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                var driver = new System.Windows.Forms.Timer { Interval = 50 };
                driver.Tick += (s, e) =>
                {
                    // The driver waits until FormMain is visible, then stops itself before calling
                    // drive, so drive runs only once.
                    var form = Application.OpenForms.OfType<FormMain>().FirstOrDefault();
                    if (form == null || !form.Visible) return;
                    driver.Stop();
                    // Exceptions from drive, failed asserts included, are stored here rather than
                    // thrown inside the Tick handler. The window is closed whether drive passed or
                    // threw.
                    try { drive(form); }
                    catch (Exception ex) { failure = ex; }
                    form.Close();
                };
                closer.Start();
                driver.Start();
                // The entry point runs synchronously on this thread. If the program reports an
                // error before showing its window, drive never runs.
                try { typeof(FormMain).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception ex) { failure = ex; }
                closer.Dispose();
                driver.Dispose();
                // The mutex is read from Program._mutex through reflection and released on this UI
                // thread, which matters because ReleaseMutex requires the thread that owns the
                // mutex.
                var mutex = (Mutex)typeof(FormMain).Assembly.GetType("LanmeDex.SuperbotMini.BiSaiBan.Program").GetField("_mutex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                mutex.ReleaseMutex();
                mutex.Dispose();
                // done is set only after the timers and the mutex are cleaned up, so the test
                // thread continues after the run has fully ended.
                done.Set();
            });
            done.Wait();
            // The stored exception is rethrown on the test thread, where xUnit reports it.
            if (failure != null) throw new Exception("The program failed", failure);
        }

        /// <summary>
        /// waitFor is called from drive on the UI thread, so Application.DoEvents lets timers, the
        /// closer and the program's own posted work go on running while it waits. After 30 seconds
        /// the Assert fails with "timed out".
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Find searches nested controls by Name, and Single throws unless exactly one control
        /// matches.
        /// </summary>
        private static T control<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// ToolStrip items are not Controls, so they are looked up by name through the toolbar's
        /// Items.
        /// </summary>
        private static ToolStripItem toolbarButton(Form form, string name) => control<ToolStrip>(form, "toolStripToolbar").Items[name];

        private static string log(Form form) => control<RichTextBox>(form, "richTextBoxEsp32Log").Text;

        private static void download(Form form)
        {
            // 下载 is disabled as the download starts, and enabled again at its end.
            var changes = 0;
            // changes reaches 2 after the button is disabled and then enabled again.
            control<Button>(form, "btnDownload").EnabledChanged += (s, e) => changes++;
            control<Button>(form, "btnDownload").PerformClick();
            waitFor(() => changes == 2);
        }

        private void burn(Form form)
        {
            download(form);
            toolbarButton(form, "toolStripButtonEsp32Start").PerformClick();
            // The first alert marks the end of the burn, whether it reports success or an error.
            waitFor(() => alerts.Count > 0);
        }

        private static void withFileChanged(string path, string contents, Action action)
        {
            // The file must exist at the start, because ReadAllBytes throws otherwise. Writing the
            // original bytes back in the finally block restores the file even after a delete or a
            // failed action.
            var original = File.ReadAllBytes(path);
            try
            {
                if (contents == null) File.Delete(path); else File.WriteAllText(path, contents);
                action();
            }
            finally
            {
                File.WriteAllBytes(path, original);
            }
        }

        [Fact]
        public void StartOpensTheWindowWithTheVersionInItsTitle()
        {
            string title = null;
            runProgram(form => title = form.Text);
            Assert.Equal("星程烧录器(版本1.0.0)", title);
            Assert.Empty(alerts);
        }

        [Fact]
        public void StartWithoutVersionJsonReportsAndEnds()
        {
            var opened = false;
            // Without version.json the window never shows, so opened stays false and the only
            // alert is the load failure.
            withFileChanged(Path.Combine(ProgramFolder, "version.json"), null, () => runProgram(form => opened = true));
            Assert.False(opened);
            Assert.Equal(new[] { "加载版本配置失败" }, alerts);
        }

        [Fact]
        public void DownloadFetchesEveryFileAndEnablesTheToolbar()
        {
            // The firmware files are deleted first, so matching bytes at the end prove this run
            // downloaded them.
            Directory.CreateDirectory(Path.Combine(ProgramFolder, "firmware"));
            foreach (var name in FirmwareFiles) File.Delete(Path.Combine(ProgramFolder, "firmware", name));
            runProgram(form =>
            {
                Assert.False(control<ToolStrip>(form, "toolStripToolbar").Enabled);
                download(form);
                Assert.Equal("所有文件下载完成!", control<Label>(form, "lblStatus").Text);
                Assert.True(control<ToolStrip>(form, "toolStripToolbar").Enabled);
            });
            foreach (var name in FirmwareFiles)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, name)), File.ReadAllBytes(Path.Combine(ProgramFolder, "firmware", name)));
            }
        }

        [Fact]
        public void DownloadWithAFileMissingOnTheServerLeavesTheToolbarDisabled()
        {
            var served = Path.Combine(server.Folder, "partitions.bin");
            var original = File.ReadAllBytes(served);
            // With partitions.bin gone from the server, the label shows 2 files done and the
            // toolbar stays disabled.
            withFileChanged(served, null, () => runProgram(form =>
            {
                download(form);
                Assert.Equal("2 已完成", control<Label>(form, "lblCompletedFiles").Text);
                Assert.False(control<ToolStrip>(form, "toolStripToolbar").Enabled);
                // Once all have arrived, a download that fails at a file disables the toolbar again.
                File.WriteAllBytes(served, original);
                download(form);
                Assert.True(control<ToolStrip>(form, "toolStripToolbar").Enabled);
                // This handler deletes the served partitions.bin as soon as the window shows it as
                // the current file, so the third download fails partway after the second one
                // succeeded. withFileChanged restores the file afterwards.
                control<Label>(form, "lblCurrentFile").TextChanged += (s, e) => { if (control<Label>(form, "lblCurrentFile").Text == "partitions.bin") File.Delete(served); };
                download(form);
                Assert.Equal("2 已完成", control<Label>(form, "lblCompletedFiles").Text);
                Assert.False(control<ToolStrip>(form, "toolStripToolbar").Enabled);
            }));
        }

        [Fact]
        public void CancelStopsTheDownload()
        {
            runProgram(form =>
            {
                download(form);
                // 取消 is clicked as the first file of a second download starts to arrive.
                control<Label>(form, "lblCurrentFile").TextChanged += (s, e) => control<Button>(form, "btnCancel").PerformClick();
                download(form);
                Assert.Equal("下载已取消", control<Label>(form, "lblStatus").Text);
                // The completed count shows 0 after cancelling, and the toolbar is disabled again.
                Assert.Equal("0 已完成", control<Label>(form, "lblCompletedFiles").Text);
                Assert.False(control<ToolStrip>(form, "toolStripToolbar").Enabled);
            });
        }

        [Fact]
        public void BurnWritesEveryFirmwareFileToEachBoard()
        {
            var boards = Path.Combine(ProgramFolder, "boards");
            // Removing boards first means only files written in this run are found.
            if (Directory.Exists(boards)) Directory.Delete(boards, true);
            var logFile = Path.Combine(ProgramFolder, "log", "loginfo.log");
            // The log file grows across runs, so only the part after logStart is checked.
            // FileShare.ReadWrite lets the reader open it even if it is still open for writing.
            var logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var windowLog = string.Empty;
            runProgram(form =>
            {
                burn(form);
                windowLog = log(form);
            });
            Assert.Equal(new[] { "烧录完毕！" }, alerts);
            Assert.Equal(new[] { "COM3.bin", "COM4.bin" }, Directory.GetFiles(boards).Select(Path.GetFileName).OrderBy(n => n));
            string fileLog;
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
                fileLog = reader.ReadToEnd();
            }
            // One board at a time: each is ready only after the one before it is written.
            Assert.Equal(new[] { true, false, true, false }, windowLog.Split('\n').Where(l => l.Contains("准备写入") || l.Contains("执行写入固件成功")).Select(l => l.Contains("准备写入")));
            foreach (var com in new[] { "COM3", "COM4" })
            {
                // Each expected board image is 4 MiB of 0xFF, the erased state, with
                // bootloader.bin copied in at 4096 (0x1000), partitions.bin at 32768 (0x8000) and
                // firmware.bin at 65536 (0x10000).
                var expected = Enumerable.Repeat((byte)0xFF, 4 * 1024 * 1024).ToArray();
                foreach (var (address, name) in new[] { (4096, "bootloader.bin"), (32768, "partitions.bin"), (65536, "firmware.bin") })
                {
                    var firmware = File.ReadAllBytes(Path.Combine(server.Folder, name));
                    firmware.CopyTo(expected, address);
                }
                Assert.Equal(expected, File.ReadAllBytes(Path.Combine(boards, com + ".bin")));
                foreach (var step in new[] { "清除FLASH", "写入固件" })
                {
                    Assert.Contains($"第1次对{com}执行{step}成功", windowLog);
                    Assert.Contains($"第1次对{com}执行{step}成功", fileLog);
                }
            }
        }

        [Fact]
        public void BurnWithoutAMatchingDeviceReportsIt()
        {
            // devices.txt is left with one entry that the program's device query does not match,
            // so the burn reports 检测不到设备.
            withFileChanged(Path.Combine(ProgramFolder, "devices.txt"), "ACPI\\PNP0501\\1\tCommunications Port (COM1)\n", () => runProgram(burn));
            Assert.Equal(new[] { "检测不到设备" }, alerts);
        }

        [Fact]
        public void BurnWithAFirmwareFileMissingReportsIt()
        {
            runProgram(form =>
            {
                download(form);
                // The file is deleted after the download has enabled the toolbar, so only the
                // burn's own check can catch it.
                File.Delete(Path.Combine(ProgramFolder, "firmware", "partitions.bin"));
                toolbarButton(form, "toolStripButtonEsp32Start").PerformClick();
                waitFor(() => alerts.Count > 0);
            });
            Assert.Equal(new[] { "固件文件不完整" }, alerts);
        }

        [Fact]
        public void BurnOfAFailingBoardStopsRetryingAtTheMaximum()
        {
            var served = Path.Combine(server.Folder, "version.json");
            var windowLog = string.Empty;
            // The served version.json says 64KB instead of 4MB. The test expects the erase to
            // succeed on the first try and every write to fail on both boards.
            withFileChanged(served, File.ReadAllText(served).Replace("\"4MB\"", "\"64KB\""), () => runProgram(form =>
            {
                burn(form);
                windowLog = log(form);
            }));
            Assert.Equal(new[] { "烧录完毕！" }, alerts);
            Assert.Contains("第1次对COM3执行清除FLASH成功", windowLog);
            Assert.Contains("第3次对COM3执行写入固件失败", windowLog);
            Assert.Contains("第3次对COM4执行写入固件失败", windowLog);
            // The test expects no fourth try, so three attempts are the most allowed.
            Assert.DoesNotContain("第4次", windowLog);
        }

        [Fact]
        public void StopEndsTheBurnAndEnablesStart()
        {
            var boards = Path.Combine(ProgramFolder, "boards");
            if (Directory.Exists(boards)) Directory.Delete(boards, true);
            runProgram(form =>
            {
                download(form);
                var start = toolbarButton(form, "toolStripButtonEsp32Start");
                start.PerformClick();
                // Start stays disabled while a burn is running.
                Assert.False(start.Enabled);
                waitFor(() => log(form).Contains("执行写入固件"));
                toolbarButton(form, "toolStripButtonEsp32Stop").PerformClick();
                waitFor(() => log(form).Contains("操作停止"));
                Assert.True(start.Enabled);
                // This waits three more seconds while pumping messages, so a late write success
                // would have time to reach the log.
                var until = DateTime.Now.AddSeconds(3);
                waitFor(() => DateTime.Now > until);
                Assert.DoesNotContain("执行写入固件成功", log(form));
            });
            // esptool is stopped too: the erased flash is left as it was.
            Assert.All(Directory.GetFiles(boards), board => Assert.True(File.ReadAllBytes(board).All(b => b == 0xFF)));
            // Stopping a burn shows no message box.
            Assert.Empty(alerts);
        }
    }
}
