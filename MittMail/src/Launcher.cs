/*
 * Starts or reconnects to a local mail service and hosts the desktop shell around it until the
 * user quits. Main resolves the data directory and queues setup-link and mailto arguments there as
 * files. A named mutex keyed on a hash of that path lets one launcher own each directory, and a
 * later launcher only signals the owner and exits. The owner reuses a service that passes the
 * health check or starts the bundled Python server, waits for its port file, polls its health,
 * then runs a tray-driven message loop. On the way out it tears the window, service, tray, process
 * and handles down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Launcher {
    /// <summary>
    /// Assigned in Main before the first Log call, and Log appends every line to this file.
    /// </summary>
    private static string logPath;
    /// <summary>
    /// Volatile because Log sets it on the process output-reader threads while WaitForReady reads
    /// it on the UI thread.
    /// </summary>
    private static volatile bool preparingMailList;
    private static object logGuard = new object();
    /// <summary>
    /// Keeps every logged line in memory so Failure can search the whole run even when file writes
    /// fail; guarded by logGuard because stdout and stderr events can call Log at the same time.
    /// </summary>
    private static StringBuilder diagnostics = new StringBuilder();

    private static string AppVersion {
        get {
            Version version = typeof(Launcher).Assembly.GetName().Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }
    }

    /// <summary>
    /// Escapes inner quotes for the Python command line, so C:\A"B becomes "C:\A\"B".
    /// </summary>
    private static string Quote(string value) {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static void Log(string text) {
        if (text == null) return;
        // Once the server prints this exact marker, the flag stays set for the rest of the run,
        // which raises the startup budget and changes the dialog text.
        if (text == "MittMailStartup:mail-list-migration") preparingMailList = true;
        // Hides the session token before the line is stored, so "/start?token=abc123 x" is kept as
        // "/start?token=[redacted] x"; the match stops at whitespace or a quote.
        text = Regex.Replace(text, "(/start\\?token=)[^\\s\"']+", "$1[redacted]");
        lock (logGuard) {
            diagnostics.AppendLine(text);
            try {
                // File errors are swallowed so logging never breaks the reader thread, and the
                // in-memory copy still gets the line.
                File.AppendAllText(logPath, text + Environment.NewLine, Encoding.UTF8);
            } catch {
            }
        }
    }

    /// <summary>
    /// 30 minutes after the migration marker has appeared, otherwise one minute.
    /// </summary>
    private static int StartupBudgetSeconds(bool migration) {
        return migration ? 1800 : 60;
    }

    /// <summary>
    /// Returns normally when the ready file appears or the process exits, and the caller tells the
    /// two apart with HasExited. The budget is rechecked on every 25 ms pass, so a marker that
    /// arrives mid-wait extends the limit, still counted from the start.
    /// </summary>
    private static void WaitForReady(Process server, string ready) {
        Stopwatch watch = Stopwatch.StartNew();
        bool cancelled = false;
        using (Form dialog = new Form {
            Text = "Mitt Mail",
            ClientSize = new Size(480, 150),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        }) {
            Label status = new Label { Left = 24, Top = 24, Width = 432, Height = 72, Text = "Opna Mitt Mail…", Font = new Font("Segoe UI", 11f) };
            dialog.Controls.Add(status);
            dialog.Controls.Add(new ProgressBar { Left = 24, Top = 112, Width = 432, Height = 8, Style = ProgressBarStyle.Marquee });
            // Only a user close counts as cancel; the close done by Dispose at the end of the
            // using block has another reason.
            dialog.FormClosing += (sender, e) => {
                if (e.CloseReason == CloseReason.UserClosing) cancelled = true;
            };
            while (!File.Exists(ready) && !server.HasExited) {
                if (watch.Elapsed.TotalSeconds >= StartupBudgetSeconds(preparingMailList)) throw new Exception("Póstþjónustan náði ekki að ljúka ræsingu.\nRæsingarskrá: " + logPath);
                // The dialog appears only after 500 ms so fast starts show nothing. DoEvents pumps
                // its messages because Application.Run has not started yet.
                if (watch.ElapsedMilliseconds >= 500) {
                    if (!dialog.Visible) dialog.Show();
                    status.Text = preparingMailList ? "Undirbý hraðari póstlista eftir uppfærslu.\nÞetta er aðeins gert einu sinni og getur tekið nokkrar mínútur fyrir stór póstsöfn." : "Opna Mitt Mail…";
                    Application.DoEvents();
                    if (cancelled) throw new OperationCanceledException("Hætt var við ræsingu Mitt Mail. Vistaður póstur helst.");
                }
                Thread.Sleep(25);
            }
        }
    }

    private static bool Healthy(string url) {
        try {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/start" || !uri.Query.StartsWith("?token=")) return false;
            // Substring(7) removes "?token=", so everything after it, including any later
            // parameters, counts as the token.
            string token = Uri.UnescapeDataString(uri.Query.Substring(7));
            string instance;
            using (SHA256 sha = SHA256.Create()) {
                instance = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "").ToLowerInvariant();
            }
            // Keeps scheme, host and port and replaces both path and query.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(uri, "/api/health"));
            request.Proxy = null;
            request.Timeout = 1000;
            request.ReadWriteTimeout = 1000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                Dictionary<string, object> health = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                // A missing "service" key throws KeyNotFoundException, and the catch also turns
                // that into false.
                return health != null
                    && health.ContainsKey("instance")
                    && health.ContainsKey("version")
                    && Convert.ToString(health["version"]) == AppVersion
                    && Convert.ToString(health["instance"]) == instance
                    && Convert.ToString(health["service"]) == "northstar-mail";
            }
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Returns the URL saved in service-session.json only if the service there is still healthy; a
    /// missing file, bad JSON or a non-object root all end in the catch and give null.
    /// </summary>
    private static string Existing(string data) {
        try {
            Dictionary<string, object> session = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(data, "service-session.json"))) as Dictionary<string, object>;
            string url = Convert.ToString(session["url"]);
            return Healthy(url) ? url : null;
        } catch {
            return null;
        }
    }

    private static string Failure(Process process) {
        // The parameterless WaitForExit also waits for the redirected output handlers, so the log
        // snapshot below includes the server's last lines.
        process.WaitForExit();
        string log;
        lock (logGuard) {
            log = diagnostics.ToString();
        }
        string message = log.Contains("workspace is already running")
            ? "Vistaða vinnusvæðið er opið í eldri útgáfu Mitt Mail. Lokaðu henni með Ctrl+C eða tákninu á tilkynningasvæðinu og opnaðu svo Mitt Mail aftur."
            : "Póstþjónustan stöðvaðist við ræsingu (kóði " + process.ExitCode + ").";
        return message + "\n\nRæsingarskrá: " + logPath;
    }

    /// <summary>
    /// Asks the service to shut down by posting an empty JSON object to /api/desktop-close with a
    /// same-origin header and the token as a cookie. The 1.5 s timeouts bound the wait, and errors
    /// are ignored. The session URL always passed Healthy, so its query starts with "?token=".
    /// </summary>
    private static void StopService(string session) {
        try {
            Uri uri = new Uri(session);
            string origin = uri.GetLeftPart(UriPartial.Authority);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + "/api/desktop-close");
            request.Proxy = null;
            request.Method = "POST";
            request.Timeout = 1500;
            request.ReadWriteTimeout = 1500;
            request.ContentType = "application/json";
            request.Headers["Origin"] = origin;
            request.Headers[HttpRequestHeader.Cookie] = "northstar=" + Uri.UnescapeDataString(uri.Query.Substring(7));
            byte[] body = Encoding.UTF8.GetBytes("{}");
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) {
                stream.Write(body, 0, body.Length);
            }
            using (request.GetResponse()) {
            }
        } catch {
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string dataDir = Environment.GetEnvironmentVariable("MITT_MAIL_DATA_DIR");
        string portFile = null;
        string session = null;
        Process server = null;
        NotifyIcon tray = null;
        EventWaitHandle activate = null;
        Mutex instance = null;
        bool ownsInstance = false;
        MailNotifications notifications = null;
        DesktopWindow desktop = null;
        try {
            try {
                // GetFullPath normalises the directory so the hash used for the mutex and event
                // names does not depend on how the path was written.
                if (string.IsNullOrEmpty(dataDir)) dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mitt Mail");
                dataDir = Path.GetFullPath(dataDir);
                Directory.CreateDirectory(dataDir);
                logPath = Path.Combine(dataDir, "desktop-startup.log");

                // Setup links are queued before the single-instance check, so a launcher that then
                // exits still leaves them in the data directory.
                foreach (string arg in args) {
                    if (arg.StartsWith("mittmail:", StringComparison.OrdinalIgnoreCase)) {
                        try {
                            AccountSetupLink.Enqueue(dataDir, arg);
                        } catch {
                            MessageBox.Show("Ógildur uppsetningartengill. Engar reikningsstillingar voru vistaðar.", "Mitt Mail");
                        }
                    }
                }

                foreach (string arg in args) {
                    // Skips mailto arguments longer than 16000 characters or containing CR, LF or
                    // NUL.
                    if (!arg.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || arg.Length > 16000 || arg.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) continue;
                    string requests = Path.Combine(dataDir, "compose-requests");
                    Directory.CreateDirectory(requests);
                    // At most 30 pending requests; further mailto arguments are dropped without
                    // notice.
                    if (Directory.GetFiles(requests, "*.json").Length < 30) {
                        // UTC ticks make names sort by time and the GUID prevents collisions;
                        // writing to .tmp and then moving means a *.json file is never seen
                        // half-written.
                        string target = Path.Combine(requests, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N") + ".json");
                        string temp = target + ".tmp";
                        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { url = arg }), new UTF8Encoding(false));
                        File.Move(temp, target);
                    }
                }

                string dataHash;
                using (SHA256 sha = SHA256.Create()) {
                    // Lowercasing first makes paths that differ only in case share one mutex and
                    // one event.
                    dataHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(dataDir.ToLowerInvariant()))).Replace("-", "");
                }
                activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\MittMail-Open-" + dataHash);
                bool createdNew;
                instance = new Mutex(true, "Local\\MittMail-" + dataHash, out createdNew);
                ownsInstance = createdNew;
                // A second launcher sets the auto-reset event so the owner's activation timer
                // opens its window, then returns; finally disposes the handles without releasing
                // the mutex.
                if (!createdNew) {
                    activate.Set();
                    return;
                }

                // The log is truncated only after ownership is confirmed, so a second launcher
                // never wipes the running instance's log.
                File.WriteAllText(logPath, "Mitt Mail desktop " + AppVersion + " startup " + DateTime.UtcNow.ToString("u") + "\n", Encoding.UTF8);
                DesktopWindow.EnsureRuntime(baseDir);
                string url = Existing(dataDir);
                if (url == null) {
                    string python = Path.Combine(baseDir, "runtime", "python.exe");
                    if (!File.Exists(python)) throw new Exception("Python-keyrsluumhverfið vantar. Settu Mitt Mail upp aftur.");
                    // A fresh name per launch keeps a stale file from an earlier run from being
                    // read as ready.
                    portFile = Path.Combine(dataDir, "session-" + Guid.NewGuid().ToString("N") + ".txt");
                    // -B skips writing bytecode, -X utf8 turns on UTF-8 mode, -E ignores PYTHON*
                    // environment variables and -s leaves out user site-packages.
                    ProcessStartInfo startInfo = new ProcessStartInfo(python, "-B -X utf8 -E -s " + Quote(Path.Combine(baseDir, "start_mail.py")) + " --no-open --port-file " + Quote(portFile));
                    startInfo.WorkingDirectory = baseDir;
                    startInfo.EnvironmentVariables["MITT_MAIL_DATA_DIR"] = dataDir;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    // Both streams are read asynchronously into Log, so a full pipe cannot stall
                    // the child and the diagnostics see everything it prints.
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    server = new Process();
                    server.StartInfo = startInfo;
                    server.OutputDataReceived += (sender, e) => Log(e.Data);
                    server.ErrorDataReceived += (sender, e) => Log(e.Data);
                    server.Start();
                    server.BeginOutputReadLine();
                    server.BeginErrorReadLine();
                    WaitForReady(server, portFile);
                    // An early exit may mean another service already serves this directory. If one
                    // is healthy it is adopted, and server becomes null so the monitor and finally
                    // leave it alone.
                    if (server.HasExited) {
                        string running = Existing(dataDir);
                        if (running == null) throw new Exception(Failure(server));
                        server.Dispose();
                        server = null;
                        url = running;
                    } else {
                        if (!File.Exists(portFile)) throw new Exception("Póstþjónustan er enn að ræsa eftir 60 sekúndur.\nRæsingarskrá: " + logPath);
                        // The port file holds the full start URL; it is deleted once read.
                        url = File.ReadAllText(portFile).Trim();
                        File.Delete(portFile);
                        bool healthy = false;
                        // Up to 40 tries 150 ms apart, each with a health timeout of up to 1 s,
                        // failing at once if the server dies meanwhile.
                        for (int attempt = 0; attempt < 40; attempt++) {
                            if (server.HasExited) throw new Exception(Failure(server));
                            if (Healthy(url)) {
                                healthy = true;
                                break;
                            }
                            Thread.Sleep(150);
                        }
                        if (!healthy) throw new Exception("Póstþjónustan ræsti en svaraði ekki á tölvunni.\nRæsingarskrá: " + logPath);
                    }
                }
                // Set only once the URL has proven healthy; finally then asks that service to
                // close, even one that was adopted.
                session = url;
                Log(server == null ? "Connected to an existing Mitt Mail service." : "Mail service started successfully.");

                Application.EnableVisualStyles();
                desktop = new DesktopWindow(url, dataDir, () => Application.Exit(), Log);

                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Opna póst", null, (sender, e) => desktop.Open());
                menu.Items.Add("Loka Mitt Mail", null, (sender, e) => Application.Exit());
                tray = new NotifyIcon {
                    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                    Text = "Mitt Mail",
                    ContextMenuStrip = menu,
                    Visible = true
                };
                tray.MouseClick += (sender, e) => {
                    if (e.Button == MouseButtons.Left) desktop.Open();
                };

                // Checks every 4 s whether the server started here has died; an adopted service
                // (server null) is not watched.
                System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer { Interval = 4000 };
                monitor.Tick += (sender, e) => {
                    if (server != null && server.HasExited) {
                        monitor.Stop();
                        MessageBox.Show(Failure(server), "Mitt Mail");
                        Application.Exit();
                    }
                };
                monitor.Start();

                notifications = new MailNotifications(url, dataDir, baseDir, tray, () => desktop.Open(), () => desktop.Hide(), Log, () => desktop.RefreshMail());

                // Polls the named event without blocking; being auto-reset, each signal from
                // another launcher opens the window once.
                System.Windows.Forms.Timer activation = new System.Windows.Forms.Timer { Interval = 200 };
                activation.Tick += (sender, e) => {
                    if (activate.WaitOne(0)) desktop.Open();
                };
                activation.Start();

                desktop.Open();
                // Runs with no main form until Application.Exit is called from the menu, the
                // window callback or the monitor.
                Application.Run();
                activation.Dispose();
                monitor.Dispose();
                menu.Dispose();
            } catch (Exception ex) {
                // Every startup error, cancellation included, ends here as a message box before
                // cleanup runs.
                MessageBox.Show(ex.Message, "Mitt Mail", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        } finally {
            if (desktop != null) desktop.Dispose();
            if (session != null) {
                // Waits briefly after the window is disposed before asking the service to close.
                Thread.Sleep(300);
                StopService(session);
            }
            if (notifications != null) notifications.Dispose();
            if (tray != null) {
                // Hiding the icon before Dispose keeps it from lingering in the notification area.
                tray.Visible = false;
                tray.Dispose();
            }
            try {
                // Gives the server 2 s to exit after the close request before killing it; errors
                // here are ignored.
                if (server != null && !server.HasExited && !server.WaitForExit(2000)) server.Kill();
            } catch {
            }
            if (server != null) server.Dispose();
            try {
                // Removes a port file left behind when startup failed before it was read.
                if (portFile != null && File.Exists(portFile)) File.Delete(portFile);
            } catch {
            }
            if (activate != null) activate.Dispose();
            if (instance != null) {
                // Only the owner releases, since releasing an unowned mutex throws.
                if (ownsInstance) instance.ReleaseMutex();
                instance.Dispose();
            }
        }
    }
}
