/*
 * Provides a Windows Forms tool that fetches a JSON firmware description (flash addresses, file
 * URLs, flash settings), downloads the listed binaries into a local firmware folder while showing
 * progress, and then flashes every detected serial device by running esptool through Python.
 * Downloading runs from the download button through a config refresh, a size probe that fills
 * downloadQueue, and a sequential download loop, all on the UI thread via async/await; these steps
 * share the byte and file counters with the progress methods. Flashing is reachable only after a
 * complete download enables the toolbar. The start button checks the local files, finds COM ports
 * through WMI and starts one background thread per port, and a lock on a shared list keeps to one
 * esptool run at a time. Worker threads reach the UI only through BeginInvoke or Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using LanmeDex.SuperbotMini.BiSaiBan.Models;

namespace LanmeDex.SuperbotMini.BiSaiBan
{
    public class FormMain : Form
    {
        /// <summary>
        /// Set by the cancel button and read by the size probe, the download loop and each chunk
        /// read; reset to false at the start of every download run.
        /// </summary>
        private bool cancelRequested;
        /// <summary>
        /// Counts files fully written in the current run; compared with totalFiles at the end to
        /// decide whether the toolbar is enabled.
        /// </summary>
        private int completedFiles;
        /// <summary>
        /// Starts as the content of version.json and is replaced by the downloaded copy each time
        /// the download button runs; the flashing code reads its Details and flash settings.
        /// </summary>
        private Esp32FirmwareInfo config;
        /// <summary>
        /// Running byte total across all files of a run, not per file, so the overall percentage
        /// divides it by totalBytes.
        /// </summary>
        private long downloadedBytes;
        private HttpClient httpClient;
        private bool isDownloading;
        /// <summary>
        /// Sum of the Content-Length values from the size probe; stays 0 when no file reported a
        /// length, which switches the progress display to a file count.
        /// </summary>
        private long totalBytes;
        private int totalFiles;
        /// <summary>
        /// True while a flash run is in progress; loadPort returns early while it is set.
        /// </summary>
        private bool isProcessing;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imageListEsp32Toolbar;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Refresh;
        private System.Windows.Forms.ImageList imageListEsp32Status;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ToolStrip toolStripToolbar;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Stop;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Start;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Uncheck;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32LoadPort;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Check;
        private System.Windows.Forms.ToolStripButton toolStripButtonEsp32Edit;
        private System.Windows.Forms.Label lblCurrentFile;
        private System.Windows.Forms.Label lblTotalSize;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblCompletedFiles;
        private System.Windows.Forms.Label lblTotalFiles;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnDownload;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.RichTextBox richTextBoxEsp32Log;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel2;
        /// <summary>
        /// COM port names found by loadPort, e.g. "COM3"; cleared and rebuilt on every call that is
        /// not skipped.
        /// </summary>
        private List<string> coms = new List<string>();
        /// <summary>
        /// Downloaded binaries land here, and the start button looks for them here by file name.
        /// </summary>
        private string downloadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware");
        /// <summary>
        /// Filled by getTotalDownloadSizeAsync and consumed by downloadAllFilesAsync; cleared at
        /// each download start.
        /// </summary>
        private List<DownloadItem> downloadQueue = new List<DownloadItem>();
        /// <summary>
        /// Holds every flashing thread started by the start button, so the stop button can abort
        /// them and workers can count the live ones.
        /// </summary>
        private Queue<Thread> threads = new Queue<Thread>();
        public FormMain()
        {
            // Must run first because the following steps and the Stop button setter touch controls
            // created here.
            InitializeComponent();
            setupHttpClient();
            // Has to run before any click, since both button handlers dereference config.
            loadConfig();
            isProcessing = false;
            toolStripButtonEsp32Stop.Enabled = false;
            // The title shows the assembly version trimmed to three parts by getVersion.
            Text = $"星程烧录器(版本{getVersion()})";
        }
        /// <summary>
        /// Appends a timestamped line and scrolls to it; it touches the RichTextBox directly, so
        /// worker threads call it through BeginInvoke.
        /// </summary>
        private void addLog(string msg)
        {
            var logMsg = $"[{DateTime.Now}]{msg}";
            richTextBoxEsp32Log.AppendText(logMsg);
            richTextBoxEsp32Log.AppendText("\r\n");
            richTextBoxEsp32Log.ScrollToCaret();
        }
        private void alert(string msg)
        {
            MessageBox.Show(msg);
        }
        /// <summary>
        /// Returns false at the first missing path and true when every path exists, including for
        /// an empty array; a null array throws instead.
        /// </summary>
        public bool checkAllFilesExist(string[] filePaths)
        {
            if (filePaths == null)
            {
                throw new ArgumentNullException(nameof(filePaths));
            }

            foreach (var path in filePaths)
            {
                if (!File.Exists(path))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Downloads queued items one after another, so the next file starts only after the current
        /// one is written. A cancellation that surfaces while cancelRequested is set ends the whole
        /// loop; any other exception shows its message in the status label and the loop goes on
        /// with the next item without counting that file as completed.
        /// </summary>
        private async Task downloadAllFilesAsync()
        {
            foreach (var downloadItem in downloadQueue)
            {
                if (cancelRequested) break;

                try
                {
                    await downloadFileAsync(downloadItem.Url);
                    completedFiles++;
                    lblCompletedFiles.Text = $"{completedFiles} 已完成";
                    updateTotalProgress();
                }
                catch (OperationCanceledException) when (cancelRequested)
                {
                    lblStatus.Text = "下载已取消";
                    return;
                }
                catch (Exception ex)
                {
                    lblStatus.Text = $"下载出错: {ex.Message}";
                }
            }
        }
        /// <summary>
        /// Returns the response body as text; a non-success status throws from
        /// EnsureSuccessStatusCode, which retrieveConfigAsync catches.
        /// </summary>
        private async Task<string> downloadConfigAsync(string cfgUrl)
        {
            using (var response = await httpClient.GetAsync(cfgUrl))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
        /// <summary>
        /// Streams one URL into the firmware folder in 8 KB chunks and names the file after the
        /// last segment of the URL path, e.g. ".../fw/app.bin?x=1" becomes "app.bin" because
        /// AbsolutePath excludes the query. A file of the same name is overwritten. Cancellation is
        /// checked after each read, before that chunk is written, and is raised as
        /// OperationCanceledException so the caller's filter can stop the run.
        /// </summary>
        private async Task downloadFileAsync(string url)
        {
            string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            // When the path yields no name, e.g. a URL ending in "/", a timestamped .tmp name is
            // used so the save path still points at a file.
            if (string.IsNullOrEmpty(fileName) || fileName == "/")
            {
                fileName = $"download_{DateTime.Now:yyyyMMddHHmmss}.tmp";
            }

            var savePath = Path.Combine(downloadPath, fileName);
            updateCurrentFile(fileName);

            // Creates the folder on first use; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));

            // ResponseHeadersRead lets the body be read as a stream instead of being buffered
            // first, and exposes Content-Length before the body arrives.
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Null when the server sends no Content-Length; updateCurrentFileProgress then
                // shows 0%.
                var fileSize = response.Content.Headers.ContentLength;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[8192];
                    int bytesReceived;
                    DateTime lastUpdate = DateTime.Now;
                    long fileBytesRead = 0;

                    while ((bytesReceived = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancelRequested)
                            throw new OperationCanceledException();

                        await fileStream.WriteAsync(buffer, 0, bytesReceived);
                        fileBytesRead += bytesReceived;
                        downloadedBytes += bytesReceived;

                        // Throttles label and bar updates to at most one per 100 ms of transfer.
                        if ((DateTime.Now - lastUpdate).TotalMilliseconds >= 100)
                        {
                            updateTotalProgress();
                            updateCurrentFileProgress(fileName, fileBytesRead, fileSize);
                            lastUpdate = DateTime.Now;
                        }
                    }
                    // A final update after the loop makes the display reach the end value even
                    // when the last chunk fell inside the 100 ms window.
                    updateTotalProgress();
                    updateCurrentFileProgress(fileName, fileBytesRead, fileSize);
                }
            }
        }
        /// <summary>
        /// Picks the unit from the base-1024 logarithm and prints up to two decimals: 1536 gives a
        /// log of about 1.06, so i = 1 and 1536 / 1024 = 1.5, giving "1.5 KB"; 1048576 gives "1
        /// MB". Zero and negative values return "0 B" early, which also keeps Math.Log away from
        /// non-positive input.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";

            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = (int)Math.Log(bytes, 1024);
            double formattedSize = bytes / Math.Pow(1024, i);

            return $"{formattedSize:0.##} {suffix[i]}";
        }

        /// <summary>
        /// Probes each URL with a GET that completes at the headers, adds Content-Length to
        /// totalBytes and builds downloadQueue in URL order. A URL whose request throws is still
        /// queued without a size. A URL that answers with a non-success status is not queued at
        /// all, so it is not downloaded and completedFiles stays below totalFiles for that run. The
        /// marquee style shows activity while sizes are unknown.
        /// </summary>
        private async Task getTotalDownloadSizeAsync(string[] urls)
        {
            totalBytes = 0;
            progressBar.Style = ProgressBarStyle.Marquee;

            foreach (var url in urls)
            {
                if (cancelRequested) break;

                try
                {
                    using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            if (response.Content.Headers.ContentLength.HasValue)
                            {
                                // Only sized responses contribute, so totalBytes covers just the
                                // files whose server sent a length.
                                totalBytes += response.Content.Headers.ContentLength.Value;
                                downloadQueue.Add(new DownloadItem
                                {
                                    Url = url,
                                    Size = response.Content.Headers.ContentLength.Value
                                });
                            }
                            else
                            {
                                downloadQueue.Add(new DownloadItem { Url = url });
                            }
                        }
                    }
                }
                catch
                {
                    downloadQueue.Add(new DownloadItem { Url = url });
                }
            }

            progressBar.Style = ProgressBarStyle.Continuous;
            lblTotalSize.Text = FormatBytes(totalBytes);
        }
        /// <summary>
        /// Reads version.json beside the executable into config; when the file is missing or
        /// parsing throws, it shows an error box and calls Close.
        /// </summary>
        private void loadConfig()
        {
            try
            {
                var cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                if (File.Exists(cfgPath))
                {
                    var json = File.ReadAllText(cfgPath);
                    config = JsonConvert.DeserializeObject<Esp32FirmwareInfo>(json);
                }
                else
                {
                    MessageBox.Show($"加载版本配置失败", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载版本配置触发异常: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
        }
        /// <summary>
        /// Queries WMI for Plug and Play devices whose DeviceID contains the configured filter and
        /// keeps the first "COMn" match in each device name, for n from 1 to 999. While a flash run
        /// is active it returns at once and leaves coms as it was.
        /// </summary>
        private void loadPort()
        {
            if (isProcessing) return;
            coms.Clear();
            // Single quotes are escaped with a backslash so a quote in the setting stays part of
            // the LIKE pattern inside the quoted WQL string.
            var deviceIdFilter = ConfigurationManager.AppSettings["esp32_deviceid_filter"].ToString().Replace("'", "\\'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", $"SELECT * FROM WIN32_PnPEntity WHERE DeviceID like '%{deviceIdFilter}%'"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Matches e.g. "USB Serial Device (COM12)" to "COM12"; the two optional digits
                    // allow up to three digits in all.
                    var pattern = @"COM[1-9][0-9]?[0-9]?";
                    var value = mo["Name"].ToString();
                    if (!string.IsNullOrEmpty(Regex.Match(value, pattern).Value))
                    {
                        coms.Add(Regex.Match(value, pattern).Value);
                    }
                }
                searcher.Dispose();
            }

            if (coms.Count.Equals(0)) return;

            // Uses the default string ordering, so "COM10" sorts before "COM3"; ports are dequeued
            // and their threads started in this order.
            coms.Sort();
        }
        /// <summary>
        /// Replaces config with the JSON downloaded from cfgUrl. On any failure config keeps its
        /// previous value, an error box is shown and the form is closed, which is why the caller
        /// checks IsDisposed afterwards.
        /// </summary>
        private async Task retrieveConfigAsync(string cfgUrl)
        {
            try
            {
                config = JsonConvert.DeserializeObject<Esp32FirmwareInfo>(await downloadConfigAsync(cfgUrl));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"下载版本配置触发异常: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
        }

        /// <summary>
        /// Keeps isProcessing and the Start and Stop buttons in step, so that while processing only
        /// Stop is enabled; workers reach it through BeginInvoke.
        /// </summary>
        private void setProcessing(bool status)
        {
            isProcessing = status;
            toolStripButtonEsp32Start.Enabled = !status;
            toolStripButtonEsp32Stop.Enabled = status;
        }
        /// <summary>
        /// One HttpClient serves every request of the form; the 30 second timeout applies to each
        /// GetAsync call.
        /// </summary>
        private void setupHttpClient()
        {
            httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Verifies that every firmware file named in config exists locally, finds the ports, then
        /// starts one background thread per port. Each thread waits on the conns list until fewer
        /// than maxBurningLimit ports are being flashed, runs burnEsptool, then removes its port
        /// and wakes the waiting threads, so with a limit of 1 the ports are flashed one after
        /// another. The handler returns as soon as all threads are started.
        /// </summary>
        private void toolStripButtonEsp32Start_Click(object sender, EventArgs e)
        {
            // 检测下载文件
            var filePaths = config.Details.Select(d =>
            {
                var sp = d.DownloadPath.Split('/');
                return Path.Combine(downloadPath, sp[sp.Length - 1]);
            }).ToArray();
            if (!checkAllFilesExist(filePaths))
            {
                alert("固件文件不完整");
                return;
            }
            // 获取端口
            loadPort();
            if (coms.Count().Equals(0))
            {
                alert("检测不到设备");
                return;
            }
            // Pairs each flash address with its local file in config order; burnEsptool passes
            // them as address and path arguments.
            var bins = config.Details.Select(d =>
            {
                var sp = d.DownloadPath.Split('/');
                var filepath = Path.Combine(downloadPath, sp[sp.Length - 1]);
                return new KeyValuePair<int, string>(d.Address, filepath);
            }).ToList();
            setProcessing(true);
            // Working directory for the Python process; the interpreter path comes from app
            // settings.
            var workdir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python3");
            var pythonPath = ConfigurationManager.AppSettings["python_path"].ToString();
            var board = "esp32";
            var baudrate = config.Baudrate;
            var isEraseFlash = config.IsEraseFlash;
            var isBurn = config.IsBurn;
            var flashmode = config.FlashMode;
            var flashfrequency = config.FlashFrequency;
            var flashsize = config.FlashSize;
            // A copy of coms, so later loadPort calls do not change which ports this run uses.
            var ports = new Queue<string>(coms.ToArray());
            //burning
            var maxRetryCount = uint.Parse(ConfigurationManager.AppSettings["max_retry_count"].ToString());
            var keywordError = ConfigurationManager.AppSettings["keyword_error"].ToString();
            var keywordSuccess = ConfigurationManager.AppSettings["keyword_success"].ToString();
            var logbasepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            // Maximum number of esptool runs at once; 1 serialises flashing across ports.
            var maxBurningLimit = 1;
            var conns = new List<string>();
            // Runs once per port and exits when the queue is empty; no thread is waited on here.
            while (true)
            {
                if (!ports.Count().Equals(0))
                {
                    var com = ports.Dequeue();
                    // com is declared inside the loop body, so each thread's closure captures its
                    // own port.
                    var thread = new Thread(new ThreadStart(delegate ()
                    {
                        lock (conns)
                        {
                            while (conns.Count() >= maxBurningLimit) Monitor.Wait(conns);
                            conns.Add(com);
                        }
                        var log = $"准备写入{com}";
                        BeginInvoke(new dlg_addLog(addLog), log);
                        var debuglog = string.Empty;
                        // Runs on this worker thread and blocks it for the whole erase and write
                        // sequence, retries included.
                        burnEsptool(workdir, pythonPath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esptool", "esptool.py"), board, com, baudrate, isEraseFlash, isBurn, flashmode, flashfrequency, flashsize, bins, keywordError, keywordSuccess, logbasepath, ref debuglog, maxRetryCount);

                        lock (conns)
                        {
                            // Removing the port and pulsing under the same lock means that, with a
                            // limit of 1, only the first woken thread to reacquire the lock gets
                            // past the check and the others wait again.
                            conns.RemoveAll(i => i.Equals(com));
                            Monitor.PulseAll(conns);
                        }
                        // Counts the queued threads that are still alive; when only the current
                        // one is, it treats itself as the last and posts the idle state and a
                        // completion alert to the UI thread.
                        if (threads.Count(t => t.IsAlive).Equals(1))
                        {
                            BeginInvoke(new dlg_setProcessing(setProcessing), false);
                            BeginInvoke(new dlg_alert(alert), "烧录完毕！");
                        }
                    }));
                    threads.Enqueue(thread);
                    // Background threads do not keep the process alive after the form closes.
                    thread.IsBackground = true; thread.Start();
                }
                else
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Runs up to two esptool steps for one port: erasing the whole flash when isEraseFlash is
        /// set, then writing all binaries when isBurn is set. Each step is retried until runCommand
        /// reports success; after maxRetryCount failed attempts the method returns false without
        /// running later steps. An empty bins list returns false at once, and with both flags off
        /// it returns true without starting a process.
        /// </summary>
        private bool burnEsptool(string workdir, string python, string esptool, string chip, string com, string baud, bool isEraseFlash, bool isBurn, string flashmode, string flashfreq, string flashsize, List<KeyValuePair<int, string>> bins, string keywordError, string keywordSuccess, string logbasepath, ref string debuglog, uint maxRetryCount = 10u)
        {
            if (bins.Count().Equals(0)) return false;
            string step;
            var arguments = new List<string>();
            if (isEraseFlash)
            {
                step = "清除FLASH";
                // The script path is quoted because the base directory may contain spaces; python
                // receives the script as its first argument.
                arguments.Add("\"" + esptool + "\"");
                arguments.Add($"--chip {chip}");
                arguments.Add($"--port {com}");
                arguments.Add($"-b {baud}");
                arguments.Add("--before=default_reset");
                arguments.Add("erase_flash");
                var data = string.Empty;
                var information = string.Empty;
                var keepTrying = true;
                // attempts counts from 1, so with maxRetryCount = 3 attempts 1 to 3 run and the
                // check fails when attempts reaches 4.
                var attempts = 1u;
                while (keepTrying)
                {
                    if (attempts > maxRetryCount) return false;
                    var elapsedSeconds = "0";
                    var startTime = DateTime.Now;
                    var message = $"第{attempts.ToString()}次尝试对{com}执行{step}";
                    Logger.Add(message);
                    BeginInvoke(new dlg_addLog(addLog), message);

                    // data receives the command line plus process output; information receives an
                    // exception message when the process could not be run.
                    if (runCommand(workdir, python, arguments, keywordError, keywordSuccess, ref data, ref information))
                    {
                        keepTrying = false;
                        elapsedSeconds = Math.Round((DateTime.Now - startTime).TotalSeconds).ToString();
                        message = $"第{attempts.ToString()}次对{com}执行{step}成功，用时{elapsedSeconds}秒";
                        Logger.Add(message);
                        BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    else
                    {
                        elapsedSeconds = Math.Round((DateTime.Now - startTime).TotalSeconds).ToString();
                        message = $"第{attempts.ToString()}次对{com}执行{step}失败，用时{elapsedSeconds}秒\r\n{information}";
                        Logger.Add(message);
                        BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    // The full process output is logged after every attempt, whether it succeeded
                    // or not.
                    Logger.Add(data);

                ++attempts;
                }
            }


            if (isBurn)
            {
                step = "写入固件";
                // The erase arguments are cleared so the write step builds its own list.
                arguments.Clear();
                arguments.Add("\"" + esptool + "\"");
                arguments.Add($"--chip {chip}");
                arguments.Add($"--port {com}");
                arguments.Add($"-b {baud}");
                arguments.Add("--before=default_reset");
                // Two tokens in one entry; the space join in runCommand turns them into separate
                // arguments.
                arguments.Add("--after=hard_reset write_flash");
                arguments.Add($"--flash_mode {flashmode}");
                arguments.Add($"--flash_freq {flashfreq}");
                arguments.Add($"--flash_size {flashsize}");
                // Add address-binary pairs
                foreach (var item in bins)
                {
                    // Prints the address in decimal with the path quoted, e.g. Key 65536 and a
                    // file "...\firmware\app.bin" give 65536 "...\firmware\app.bin".
                    arguments.Add($"{item.Key.ToString()} \"{item.Value}\" ");
                }

                var data = string.Empty;
                var information = string.Empty;
                var keepTrying = true;
                var attempts = 1u;
                while (keepTrying)
                {
                    if (attempts > maxRetryCount) return false;
                    var elapsedSeconds = "0";
                    var startTime = DateTime.Now;
                    var message = $"第{attempts.ToString()}次尝试对{com}执行{step}";
                    Logger.Add(message);
                    BeginInvoke(new dlg_addLog(addLog), message);

                    if (runCommand(workdir, python, arguments, keywordError, keywordSuccess, ref data, ref information))
                    {
                        keepTrying = false;
                        elapsedSeconds = Math.Round((DateTime.Now - startTime).TotalSeconds).ToString();
                        message = $"第{attempts.ToString()}次对{com}执行{step}成功，用时{elapsedSeconds}秒";
                        Logger.Add(message);
                        BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    else
                    {
                        elapsedSeconds = Math.Round((DateTime.Now - startTime).TotalSeconds).ToString();
                        message = $"第{attempts.ToString()}次对{com}执行{step}失败，用时{elapsedSeconds}秒\r\n{information}";
                        Logger.Add(message);
                        BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    Logger.Add(data);

                    ++attempts;
                }
            }
            return true;
        }
        /// <summary>
        /// Starts fileName with the joined arguments in dir, collects stdout and stderr lines into
        /// one buffer and waits for exit. It returns true only when the collected text lacks
        /// keyword_error and contains keyword_success; the exit code is not consulted. Because
        /// output begins with the command line itself, the keywords are also matched against the
        /// program path and arguments.
        /// </summary>
        public bool runCommand(string dir, string fileName, List<string> arguments, string keyword_error, string keyword_success, ref string output, ref string debuglog)
        {
            var ret = false;
            Process p = null;

            try
            {
                var arg = string.Join(" ", arguments.ToArray());
                output = $"{fileName} {arg}\r\n";
                var processInfo = new ProcessStartInfo(fileName, arg);
                processInfo.WorkingDirectory = dir;
                processInfo.CreateNoWindow = true;
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardError = true;
                processInfo.RedirectStandardOutput = true;
                var sb = new StringBuilder();
                p = Process.Start(processInfo);
                // Both handlers run on thread-pool threads and may overlap, so each appends under
                // a lock on the same StringBuilder.
                p.OutputDataReceived += new DataReceivedEventHandler((s, e) => {
                    lock (sb) sb.AppendLine(e.Data);
                });
                p.ErrorDataReceived += new DataReceivedEventHandler((s, e) => {
                    lock (sb) sb.AppendLine(e.Data);
                });
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous output readers to
                // finish, so sb holds all lines before it is read.
                p.WaitForExit();
                output += sb.ToString();

                if (!output.Contains(keyword_error))
                {
                    if (output.Contains(keyword_success))
                    {
                        ret = true;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when the stop button aborts this worker; the child is killed so esptool
                // does not keep running, and the runtime rethrows ThreadAbortException at the end
                // of this block.
                if (p != null && !p.HasExited) p.Kill();
            }
            catch (Exception ex)
            {
                // The exception text goes back through debuglog and the method returns false.
                debuglog = ex.Message;
                return ret;
            }
            finally
            {
                // Runs on every path, the abort path included.
                p?.Dispose();
            }
            return ret;
        }
        /// <summary>
        /// Aborts and removes every thread in the queue, finished ones included, then logs the stop
        /// and resets the buttons. Thread.Abort works on .NET Framework; runCommand's abort handler
        /// then kills any running esptool process.
        /// </summary>
        private void toolStripButtonEsp32Stop_Click(object sender, EventArgs e)
        {
            while (threads.Count.Equals(0) is false)
            {
                threads.Dequeue().Abort();
            }
            var log = "操作停止";
            Logger.Add(log);
            BeginInvoke(new dlg_addLog(addLog), log);
            BeginInvoke(new dlg_setProcessing(setProcessing), false);
            return;
        }
        /// <summary>
        /// Invoke is synchronous, so the download loop waits until the label is set.
        /// </summary>
        private void updateCurrentFile(string fileName)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => updateCurrentFile(fileName)));
                return;
            }

            lblCurrentFile.Text = fileName;
        }
        /// <summary>
        /// Shows the current file's percentage capped at 100, e.g. 512 KB of 2048 KB gives 25;
        /// without a known total it shows 0%.
        /// </summary>
        private void updateCurrentFileProgress(string fileName, long downloaded, long? total)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => updateCurrentFileProgress(fileName, downloaded, total)));
                return;
            }

            int progress = 0;
            if (total.HasValue && total.Value > 0)
            {
                progress = (int)Math.Min(100, (double)downloaded / total.Value * 100);
            }

            lblCurrentFile.Text = $"{fileName} ({progress}%)";
        }
        /// <summary>
        /// Prefers bytes, so 3 MB of 4 MB gives 75%; with totalBytes 0 it uses files, so 2 of 5
        /// gives 40%. downloadedBytes also counts files whose size was unknown, so the byte ratio
        /// can pass 100, and Math.Min caps it there.
        /// </summary>
        private void updateTotalProgress()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(updateTotalProgress));
                return;
            }

            int percentage = 0;

            if (totalBytes > 0)
            {
                percentage = (int)Math.Min(100, (double)downloadedBytes / totalBytes * 100);
            }
            else if (totalFiles > 0)
            {
                percentage = (int)((double)completedFiles / totalFiles * 100);
            }

            progressBar.Value = percentage;
            lblProgress.Text = $"{percentage}%";

            string sizeInfo = totalBytes > 0 ?
                $"{FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)}" :
                $"{completedFiles}/{totalFiles} 文件";

            lblStatus.Text = $"{sizeInfo} ({percentage}%)";
        }
        private string getVersion()
        {
            System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"{ver.Major}.{ver.Minor}.{ver.Build}";
        }
        /// <summary>
        /// Fetches config again from the current config's SyncPath, then resets counters and
        /// labels, probes sizes and downloads sequentially. The toolbar is disabled at the end and
        /// enabled again only when every file completed, the only place in the code where it
        /// becomes enabled.
        /// </summary>
        private async void btnDownload_Click(object sender, EventArgs e)
        {
            await retrieveConfigAsync(config.SyncPath);
            // IsDisposed covers a failed config fetch that closed the form during the await.
            if (isDownloading || IsDisposed) return;
            var urls = config.Details.Select(d => d.DownloadPath).ToArray();
            isDownloading = true;
            cancelRequested = false;
            btnDownload.Enabled = false;
            btnCancel.Enabled = true;
            progressBar.Value = 0;
            downloadedBytes = 0;
            completedFiles = 0;
            downloadQueue.Clear();
            lblStatus.Text = "准备下载...";

            totalFiles = urls.Length;
            lblTotalFiles.Text = $"{totalFiles} 个文件";
            lblCompletedFiles.Text = "0 已完成";
            lblTotalSize.Text = "计算大小...";

            await getTotalDownloadSizeAsync(urls);
            await downloadAllFilesAsync();

            isDownloading = false;
            btnDownload.Enabled = true;
            btnCancel.Enabled = false;
            toolStripToolbar.Enabled = false;
            if (cancelRequested)
            {
                lblStatus.Text = "下载已取消";
            }
            else if (completedFiles == totalFiles)
            {
                lblStatus.Text = "所有文件下载完成!";
                progressBar.Value = 100;
                toolStripToolbar.Enabled = true;
            }
        }
        /// <summary>
        /// Only sets the flag; the loops stop at their next check, which comes between URLs in the
        /// probe, between files, or after the next chunk read.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            cancelRequested = true;
            btnCancel.Enabled = false;
        }
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // components owns the image lists created in InitializeComponent, so disposing it
            // releases them before the base form cleans up.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.imageListEsp32Toolbar = new System.Windows.Forms.ImageList(this.components);
            this.toolStripButtonEsp32Refresh = new System.Windows.Forms.ToolStripButton();
            this.imageListEsp32Status = new System.Windows.Forms.ImageList(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.richTextBoxEsp32Log = new System.Windows.Forms.RichTextBox();
            this.toolStripToolbar = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonEsp32Start = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEsp32Stop = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEsp32Check = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEsp32Uncheck = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEsp32LoadPort = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEsp32Edit = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lblCurrentFile = new System.Windows.Forms.Label();
            this.lblTotalSize = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lblCompletedFiles = new System.Windows.Forms.Label();
            this.lblTotalFiles = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnDownload = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.toolStripToolbar.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageListEsp32Toolbar
            // 
            this.imageListEsp32Toolbar.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListEsp32Toolbar.ImageStream")));
            this.imageListEsp32Toolbar.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListEsp32Toolbar.Images.SetKeyName(0, "board.png");
            this.imageListEsp32Toolbar.Images.SetKeyName(1, "error.png");
            this.imageListEsp32Toolbar.Images.SetKeyName(2, "ok.png");
            // 
            // toolStripButtonEsp32Refresh
            // 
            this.toolStripButtonEsp32Refresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEsp32Refresh.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonEsp32Refresh.Image")));
            this.toolStripButtonEsp32Refresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonEsp32Refresh.Name = "toolStripButtonEsp32Refresh";
            this.toolStripButtonEsp32Refresh.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonEsp32Refresh.Text = "toolStripButton3";
            // 
            // imageListEsp32Status
            // 
            this.imageListEsp32Status.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListEsp32Status.ImageStream")));
            this.imageListEsp32Status.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListEsp32Status.Images.SetKeyName(0, "board.png");
            this.imageListEsp32Status.Images.SetKeyName(1, "error.png");
            this.imageListEsp32Status.Images.SetKeyName(2, "ok.png");
            this.imageListEsp32Status.Images.SetKeyName(3, "boardEmpty.png");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.panel1);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(464, 138);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "同步升级";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.richTextBoxEsp32Log);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 39);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(464, 104);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "输出";
            // 
            // richTextBoxEsp32Log
            // 
            this.richTextBoxEsp32Log.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxEsp32Log.Location = new System.Drawing.Point(3, 17);
            this.richTextBoxEsp32Log.Name = "richTextBoxEsp32Log";
            this.richTextBoxEsp32Log.ReadOnly = true;
            this.richTextBoxEsp32Log.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.richTextBoxEsp32Log.Size = new System.Drawing.Size(458, 84);
            this.richTextBoxEsp32Log.TabIndex = 0;
            this.richTextBoxEsp32Log.Text = "";
            // 
            // toolStripToolbar
            // 
            this.toolStripToolbar.Enabled = false;
            this.toolStripToolbar.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStripToolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonEsp32Start,
            this.toolStripButtonEsp32Stop,
            this.toolStripButtonEsp32Check,
            this.toolStripButtonEsp32Uncheck,
            this.toolStripButtonEsp32LoadPort,
            this.toolStripButtonEsp32Edit});
            this.toolStripToolbar.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.toolStripToolbar.Location = new System.Drawing.Point(0, 0);
            this.toolStripToolbar.Name = "toolStripToolbar";
            this.toolStripToolbar.Size = new System.Drawing.Size(464, 39);
            this.toolStripToolbar.TabIndex = 7;
            // 
            // toolStripButtonEsp32Start
            // 
            this.toolStripButtonEsp32Start.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonEsp32Start.Image")));
            this.toolStripButtonEsp32Start.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonEsp32Start.Name = "toolStripButtonEsp32Start";
            this.toolStripButtonEsp32Start.Size = new System.Drawing.Size(68, 36);
            this.toolStripButtonEsp32Start.Text = "开始";
            this.toolStripButtonEsp32Start.Click += new System.EventHandler(this.toolStripButtonEsp32Start_Click);
            // 
            // toolStripButtonEsp32Stop
            // 
            this.toolStripButtonEsp32Stop.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonEsp32Stop.Image")));
            this.toolStripButtonEsp32Stop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonEsp32Stop.Name = "toolStripButtonEsp32Stop";
            this.toolStripButtonEsp32Stop.Size = new System.Drawing.Size(68, 36);
            this.toolStripButtonEsp32Stop.Text = "停止";
            this.toolStripButtonEsp32Stop.Click += new System.EventHandler(this.toolStripButtonEsp32Stop_Click);
            // 
            // toolStripButtonEsp32Check
            // 
            this.toolStripButtonEsp32Check.Name = "toolStripButtonEsp32Check";
            this.toolStripButtonEsp32Check.Size = new System.Drawing.Size(23, 4);
            // 
            // toolStripButtonEsp32Uncheck
            // 
            this.toolStripButtonEsp32Uncheck.Name = "toolStripButtonEsp32Uncheck";
            this.toolStripButtonEsp32Uncheck.Size = new System.Drawing.Size(23, 4);
            // 
            // toolStripButtonEsp32LoadPort
            // 
            this.toolStripButtonEsp32LoadPort.Name = "toolStripButtonEsp32LoadPort";
            this.toolStripButtonEsp32LoadPort.Size = new System.Drawing.Size(23, 4);
            // 
            // toolStripButtonEsp32Edit
            // 
            this.toolStripButtonEsp32Edit.Name = "toolStripButtonEsp32Edit";
            this.toolStripButtonEsp32Edit.Size = new System.Drawing.Size(23, 4);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.lblProgress);
            this.panel1.Controls.Add(this.btnDownload);
            this.panel1.Controls.Add(this.lblCurrentFile);
            this.panel1.Controls.Add(this.lblTotalSize);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.lblCompletedFiles);
            this.panel1.Controls.Add(this.lblTotalFiles);
            this.panel1.Controls.Add(this.lblStatus);
            this.panel1.Controls.Add(this.progressBar);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(3, 55);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(458, 80);
            this.panel1.TabIndex = 6;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.groupBox2);
            this.panel2.Controls.Add(this.toolStripToolbar);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 138);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(464, 143);
            this.panel2.TabIndex = 8;
            // 
            // lblCurrentFile
            // 
            this.lblCurrentFile.AutoSize = true;
            this.lblCurrentFile.Location = new System.Drawing.Point(3, 20);
            this.lblCurrentFile.Name = "lblCurrentFile";
            this.lblCurrentFile.Size = new System.Drawing.Size(53, 12);
            this.lblCurrentFile.TabIndex = 20;
            this.lblCurrentFile.Text = "当前文件";
            // 
            // lblTotalSize
            // 
            this.lblTotalSize.AutoSize = true;
            this.lblTotalSize.Location = new System.Drawing.Point(186, 4);
            this.lblTotalSize.Name = "lblTotalSize";
            this.lblTotalSize.Size = new System.Drawing.Size(23, 12);
            this.lblTotalSize.TabIndex = 19;
            this.lblTotalSize.Text = "0 B";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(125, 4);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 12);
            this.label3.TabIndex = 18;
            this.label3.Text = "总大小:";
            // 
            // lblCompletedFiles
            // 
            this.lblCompletedFiles.AutoSize = true;
            this.lblCompletedFiles.Location = new System.Drawing.Point(64, 4);
            this.lblCompletedFiles.Name = "lblCompletedFiles";
            this.lblCompletedFiles.Size = new System.Drawing.Size(53, 12);
            this.lblCompletedFiles.TabIndex = 17;
            this.lblCompletedFiles.Text = "0 已完成";
            // 
            // lblTotalFiles
            // 
            this.lblTotalFiles.AutoSize = true;
            this.lblTotalFiles.Location = new System.Drawing.Point(3, 4);
            this.lblTotalFiles.Name = "lblTotalFiles";
            this.lblTotalFiles.Size = new System.Drawing.Size(53, 12);
            this.lblTotalFiles.TabIndex = 16;
            this.lblTotalFiles.Text = "0 个文件";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(3, 61);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(53, 12);
            this.lblStatus.TabIndex = 15;
            this.lblStatus.Text = "等待下载";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(3, 37);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(452, 21);
            this.progressBar.TabIndex = 14;
            // 
            // btnDownload
            // 
            this.btnDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDownload.Location = new System.Drawing.Point(278, 10);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(75, 21);
            this.btnDownload.TabIndex = 21;
            this.btnDownload.Text = "下载";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(212, 41);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(17, 12);
            this.lblProgress.TabIndex = 22;
            this.lblProgress.Text = "0%";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(359, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 21);
            this.btnCancel.TabIndex = 23;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("SimHei", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(52, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(378, 33);
            this.label1.TabIndex = 3;
            this.label1.Text = "超霸编程大师基础版专用";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 281);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.toolStripToolbar.ResumeLayout(false);
            this.toolStripToolbar.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        /// <summary>
        /// Typed delegates let BeginInvoke post these calls, with their arguments, from worker
        /// threads to the UI thread.
        /// </summary>
        private delegate void dlg_addLog(string input);
        private delegate void dlg_alert(string msg);
        private delegate void dlg_changePortStatus(string com, int iconidx, string status);
        private delegate void dlg_setProcessing(bool status);
    }
}
