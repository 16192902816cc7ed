/*
 * Hosts a web app inside a WebView2 control and acts as its native back end over a JSON message
 * channel. The constructor picks the data folder and starts WebView2 setup. After that, every page
 * message arrives at CoreWebView2_WebMessageReceived, which dispatches on its "action" field to
 * file pickers, config and cache storage, an HTTP fetch proxy, a download speed test, fullscreen
 * control and app info. Every reply goes back through PostToWeb, which moves to the UI thread and
 * serializes an anonymous object to JSON. Config and cache saves are chained onto per-file tasks
 * and guarded by per-file locks, and running fetches are kept by request id so the page or the
 * closing form can cancel them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace BelbeVik
{
    /// <summary>
    /// BelbeVik - C# WinForms + WebView2 host
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set to null when the form closes, and PostToWeb checks for that, so late background
        /// replies are dropped.
        /// </summary>
        private WebView2 webView;
        private readonly string appDataFolder;
        private readonly string configPath;
        private readonly string configBackupPath;
        private readonly string cachePath;

        /// <summary>
        /// Set by EnterFullscreen and cleared by ExitFullscreen; read by the toggle, the Escape
        /// handling and the APP_INFO reply.
        /// </summary>
        private bool isFullscreen = false;
        /// <summary>
        /// Becomes true after the first navigation completes and is never reset; Escape is
        /// forwarded to the page only once it is true.
        /// </summary>
        private bool webViewReady = false;
        /// <summary>
        /// Captured on entering fullscreen so ExitFullscreen can restore the window; the default
        /// rectangle is used if exit happens before any enter.
        /// </summary>
        private FormWindowState prevWindowState = FormWindowState.Normal;
        private Rectangle prevBounds = new Rectangle(100, 60, 1280, 800);

        /// <summary>
        /// Each lock guards one file; WriteFileAtomic, ReadJsonFileSafe and the CLEAR_CACHE delete
        /// all take it, so a read never sees a half-finished replace.
        /// </summary>
        private readonly object configLock = new object();
        private readonly object cacheLock = new object();
        // Saves run one after another, in the order their messages came
        private Task configWrite = Task.FromResult(0);
        /// <summary>
        /// Plays the same role for the cache file; both chains start as completed tasks, so the
        /// first continuation runs at once.
        /// </summary>
        private Task cacheWrite = Task.FromResult(0);
        /// <summary>
        /// Maps a page request id to the token source of its running fetch. Entries are added in
        /// HandleFetchUrlAsync and removed when the fetch ends, when CANCEL_FETCH arrives, or all
        /// at once on close. A reused id replaces the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> activeFetches = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// One client serves every fetch and speed test, so connections are pooled; per-request
        /// tokens normally end requests before its own timeout does.
        /// </summary>
        private static readonly HttpClient sharedHttpClient;

        /// <summary>
        /// Runs once before the first MainForm is built, and sets process-wide ServicePointManager
        /// values that every later connection uses.
        /// </summary>
        static MainForm()
        {
            // Sets the protocol set used for HTTPS connections made by HttpClient on .NET
            // Framework.
            ServicePointManager.SecurityProtocol = 
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Windows Desktop specific: Increase max HTTP connections to handle high-concurrency M3U catalog requests
            ServicePointManager.DefaultConnectionLimit = 32;

            // Bodies are decompressed automatically, up to 10 redirects are followed, and no
            // cookie container is used, so no cookies are kept between requests.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 10,
                UseCookies = false
            };

            sharedHttpClient = new HttpClient(handler);
            // 180 seconds equals the largest timeoutSec FETCH_URL accepts, so for fetches the
            // per-request token is what normally fires first.
            sharedHttpClient.Timeout = TimeSpan.FromSeconds(180);
            // Default headers for every request; the fetch and speed-test paths also add their own
            // headers on each request.
            sharedHttpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "IXVIVIA-TV/3.0 (Windows NT 10.0; Win64; x64)");
            sharedHttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json, text/plain, */*");
        }

        /// <summary>
        /// Application Entry Point
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes; the form's constructor does all further setup.
            Application.Run(new MainForm());
        }

        /// <summary>
        /// appDataFolder must be set before InitializeWebViewAsync runs, because the WebView2
        /// profile folder is placed under it.
        /// </summary>
        public MainForm()
        {
            this.Text = "IXVIVIA TV";
            this.Size = new Size(1380, 880);
            this.MinimumSize = new Size(960, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(4, 9, 20);
            this.KeyPreview = true;

            // 1. Setup App Data Folder & path override
            string envOverride = Environment.GetEnvironmentVariable("ALINTV_APPDATA_DIR");
            // A non-blank ALINTV_APPDATA_DIR moves the whole data set (config, backup, cache and
            // WebView2 profile) to that folder.
            if (!string.IsNullOrWhiteSpace(envOverride))
            {
                appDataFolder = envOverride;
            }
            else
            {
                appDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "IxviviaTv"
                );
            }
            // Does nothing if the folder exists; it must exist before the file paths below are
            // used.
            Directory.CreateDirectory(appDataFolder);
            configPath = Path.Combine(appDataFolder, "config.json");
            // Only the config gets a backup; the cache is written with no backup path.
            configBackupPath = Path.Combine(appDataFolder, "config.json.bak");
            cachePath = Path.Combine(appDataFolder, "catalog_cache.json");

            // 2. Set Icon
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelbeVik.ico");
            if (File.Exists(iconPath))
            {
                // A bad icon file is ignored and the window keeps the default icon.
                try { this.Icon = new Icon(iconPath); } catch { }
            }

            // 3. Initialize WebView2 Control
            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(4, 9, 20)
            };
            // The control fills the form and uses the same background RGB as the form, so the area
            // matches the form before the page draws.
            this.Controls.Add(webView);

            // 4. Events
            this.FormClosing += MainForm_FormClosing;

            // 5. Initialize CoreWebView2
            InitializeWebViewAsync();
        }

        /// <summary>
        /// Cancels and disposes every pending fetch, then disposes the browser control and nulls
        /// the field so later PostToWeb calls return early. Clearing the map means the fetch tasks'
        /// finally blocks find nothing to remove, so each token source is disposed only once. All
        /// errors are swallowed, so closing always goes ahead.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                foreach (var kvp in activeFetches)
                {
                    try
                    {
                        kvp.Value.Cancel();
                        kvp.Value.Dispose();
                    }
                    catch { }
                }
                activeFetches.Clear();
                if (webView != null)
                {
                    webView.Dispose();
                    webView = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// async void, started from the constructor without waiting; its continuations resume on
        /// the UI thread, and any failure is shown in a message box, not thrown.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                // Configure WebView2 user data folder inside our AppData directory (portable)
                string userDataFolder = Path.Combine(appDataFolder, "WebView2Data");
                Directory.CreateDirectory(userDataFolder);

                // Lets media start playing without a user click or key press in the page.
                var browserArgs = new StringBuilder("--autoplay-policy=no-user-gesture-required");

                // Optional test automation: open CDP remote-debugging port for Playwright/Puppeteer test
                string cdpPortEnv = Environment.GetEnvironmentVariable("ALINTV_CDP_PORT");
                bool cdpEnabled = !string.IsNullOrWhiteSpace(cdpPortEnv);
                // When ALINTV_CDP_PORT is set, its trimmed value is passed as the remote debugging
                // port, and dev tools are turned on as well below.
                if (cdpEnabled)
                {
                    browserArgs.Append(" --remote-debugging-port=").Append(cdpPortEnv.Trim());
                }

                var envOptions = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = browserArgs.ToString()
                };
                // A null browser folder makes WebView2 use the installed runtime; the user data
                // folder keeps cookies, storage and cache under appDataFolder.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    null, userDataFolder, envOptions
                );
                // CoreWebView2 is only non-null after this completes, so every setting and handler
                // below must come after it.
                await webView.EnsureCoreWebView2Async(env);

                // Configure CoreWebView2 settings
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = cdpEnabled;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Context menus and zoom are turned off, so the page alone controls its look.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Listen for messages from the web application
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // Fires for every navigation, even a failed one, because ev.IsSuccess is not
                // checked.
                webView.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs ev)
                {
                    webViewReady = true;
                };

                // Load web application
                string indexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html");
                // index.html must sit next to the executable; it is loaded through its file URI.
                // Without it an error is shown and webViewReady stays false.
                if (File.Exists(indexPath))
                {
                    webView.CoreWebView2.Navigate(new Uri(indexPath).AbsoluteUri);
                }
                else
                {
                    MessageBox.Show("IXVIVIA TV index.html not found.", "IXVIVIA TV Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Any setup failure leaves the form open with an empty control after the message.
                MessageBox.Show("Error initializing IXVIVIA TV Engine: " + ex.Message, "IXVIVIA TV Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large playlists, configs and cache blobs are
        /// not rejected for size; a new serializer is made on each call.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// Can be called from any thread. It runs inline on the UI thread or queues with
        /// BeginInvoke, and it serializes there, so anonymous property names become JSON keys; new
        /// { action = "CACHE_CLEARED" } is sent as {"action":"CACHE_CLEARED"}. Every error is
        /// swallowed, so a lost message is silent.
        /// </summary>
        private void PostToWeb(object payload)
        {
            try
            {
                // BeginInvoke on a disposed form would throw, so closed forms are skipped here.
                if (this.IsDisposed || webView == null || webView.IsDisposed)
                {
                    return;
                }
                Action action = delegate
                {
                    try
                    {
                        // Checked again inside the queued action, because the form can close
                        // between queuing and running.
                        if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                        {
                            var serializer = CreateSerializer();
                            string json = serializer.Serialize(payload);
                            webView.CoreWebView2.PostWebMessageAsJson(json);
                        }
                    }
                    catch { }
                };
                if (this.InvokeRequired)
                {
                    // Does not wait, so background tasks posting progress are never blocked by the
                    // UI thread.
                    this.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the value after "password=" or "pass=", case-insensitive, up to an ampersand,
        /// whitespace or quote. For example "get.php?username=a&amp;password=xyz&amp;type=m3u"
        /// becomes "get.php?username=a&amp;password=***&amp;type=m3u". The second pattern does not
        /// match "password=" again, because "pass" there is followed by "word".
        /// </summary>
        private static string MaskSensitiveText(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            string masked = System.Text.RegularExpressions.Regex.Replace(input, "(?i)(password=)[^&\\s\"']+", "$1***");
            masked = System.Text.RegularExpressions.Regex.Replace(masked, "(?i)(pass=)[^&\\s\"']+", "$1***");
            return masked;
        }

        /// <summary>
        /// Each message is a JSON object deserialized into a dictionary keyed by property name.
        /// Unknown actions are ignored and any exception is swallowed, so a bad message never
        /// reaches the form. Long work is pushed to the thread pool or queued with BeginInvoke, so
        /// this handler returns quickly.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string jsonStr = e.WebMessageAsJson;
                if (string.IsNullOrEmpty(jsonStr)) return;

                var serializer = CreateSerializer();
                var request = serializer.Deserialize<Dictionary<string, object>>(jsonStr);
                if (request == null || !request.ContainsKey("action") || request["action"] == null) return;

                // Values come back as strings, ints, decimals or dictionaries, so each field is
                // read through ToString.
                string action = request["action"].ToString();

                if (action == "FETCH_URL")
                {
                    // An empty reqId still fetches, but the fetch is not registered and cannot be
                    // cancelled by id.
                    string reqId = request.ContainsKey("reqId") && request["reqId"] != null ? request["reqId"].ToString() : "";
                    string targetUrl = request.ContainsKey("url") && request["url"] != null ? request["url"].ToString() : "";
                    // Stays 45 unless timeoutSec is a whole number from 3 to 180. For example 60
                    // is used, while 2, 300, "abc" or 10.5 (whose text fails int parsing) all
                    // leave 45.
                    int timeoutSec = 45;
                    if (request.ContainsKey("timeoutSec") && request["timeoutSec"] != null)
                    {
                        int tParsed;
                        if (int.TryParse(request["timeoutSec"].ToString(), out tParsed) && tParsed >= 3 && tParsed <= 180)
                            timeoutSec = tParsed;
                    }

                    // Returns at once; the request runs on the thread pool and its answer arrives
                    // later as FETCH_URL_RESPONSE.
                    HandleFetchUrlAsync(reqId, targetUrl, timeoutSec);
                }
                else if (action == "CANCEL_FETCH")
                {
                    string reqId = request.ContainsKey("reqId") && request["reqId"] != null ? request["reqId"].ToString() : "";
                    if (!string.IsNullOrEmpty(reqId))
                    {
                        CancellationTokenSource cts;
                        // Taking the entry out here means the fetch's finally block finds nothing,
                        // so the source is disposed only once. The cancelled fetch then posts a
                        // response with cancelled set to true.
                        if (activeFetches.TryRemove(reqId, out cts))
                        {
                            try { cts.Cancel(); cts.Dispose(); } catch { }
                        }
                    }
                }
                else if (action == "SPEED_TEST")
                {
                    string reqId = request.ContainsKey("reqId") && request["reqId"] != null ? request["reqId"].ToString() : "";
                    // The reqId is echoed in every progress and result message so the page can
                    // match them.
                    HandleSpeedTestAsync(reqId);
                }
                else if (action == "PICK_M3U_FILE")
                {
                    // Queued so the modal dialog opens after this handler returns, not inside the
                    // WebView2 event.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            using (OpenFileDialog ofd = new OpenFileDialog())
                            {
                                ofd.Filter = "M3U Playlists (*.m3u;*.m3u8)|*.m3u;*.m3u8|All Files (*.*)|*.*";
                                ofd.Title = "Select IXVIVIA TV M3U / M3U8 Playlist File";
                                if (ofd.ShowDialog(this) == DialogResult.OK)
                                {
                                    string path = ofd.FileName;
                                    string name = Path.GetFileName(path);
                                    // The whole file is read as UTF-8 and sent in one message
                                    // along with its full path. Closing the dialog without a
                                    // choice sends nothing.
                                    string text = File.ReadAllText(path, Encoding.UTF8);

                                    PostToWeb(new
                                    {
                                        action = "M3U_FILE_SELECTED",
                                        filePath = path,
                                        fileName = name,
                                        content = text
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Read failures go back to the page with the message masked.
                            PostToWeb(new { action = "M3U_FILE_ERROR", error = MaskSensitiveText(ex.Message) });
                        }
                    });
                }
                else if (action == "PICK_SUBTITLE_FILE")
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            using (OpenFileDialog ofd = new OpenFileDialog())
                            {
                                ofd.Filter = "Subtitles (*.vtt;*.srt)|*.vtt;*.srt|All Files (*.*)|*.*";
                                ofd.Title = "Select Subtitle File (.vtt / .srt)";
                                if (ofd.ShowDialog(this) == DialogResult.OK)
                                {
                                    string name = Path.GetFileName(ofd.FileName);
                                    // Only the file name and text go back here; the full path is
                                    // not sent.
                                    string text = File.ReadAllText(ofd.FileName, Encoding.UTF8);

                                    PostToWeb(new
                                    {
                                        action = "SUBTITLE_FILE_SELECTED",
                                        fileName = name,
                                        content = text
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PostToWeb(new { action = "SUBTITLE_FILE_ERROR", error = MaskSensitiveText(ex.Message) });
                        }
                    });
                }
                else if (action == "SAVE_CONFIG")
                {
                    if (request.ContainsKey("data") && request["data"] != null)
                    {
                        // The data is turned back into JSON text now, so a save writes the value
                        // as it was when the message came.
                        string jsonContent = serializer.Serialize(request["data"]);
                        // Each save continues the previous one, so writes run on the thread pool
                        // in arrival order. The continuation runs even if the previous write
                        // faulted, and the file lock also keeps a write apart from reads.
                        configWrite = configWrite.ContinueWith(t => WriteFileAtomic(configPath, configBackupPath, jsonContent, configLock));
                    }
                }
                else if (action == "LOAD_CONFIG")
                {
                    // Runs off the UI thread; the page gets a null config when neither the file
                    // nor its backup gives readable JSON.
                    Task.Run(() =>
                    {
                        object configObj = ReadJsonFileSafe(configPath, configBackupPath, configLock);
                        PostToWeb(new
                        {
                            action = "CONFIG_LOADED",
                            config = configObj
                        });
                    });
                }
                else if (action == "SAVE_CACHE")
                {
                    if (request.ContainsKey("data") && request["data"] != null)
                    {
                        string jsonContent = serializer.Serialize(request["data"]);
                        // Same chaining as the config save, but with no backup file.
                        cacheWrite = cacheWrite.ContinueWith(t => WriteFileAtomic(cachePath, null, jsonContent, cacheLock));
                    }
                }
                else if (action == "LOAD_CACHE")
                {
                    Task.Run(() =>
                    {
                        object cacheObj = ReadJsonFileSafe(cachePath, null, cacheLock);
                        PostToWeb(new
                        {
                            action = "CACHE_LOADED",
                            cache = cacheObj
                        });
                    });
                }
                else if (action == "CLEAR_CACHE")
                {
                    Task.Run(() =>
                    {
                        // Deleting under the cache lock keeps the delete from cutting into a
                        // write. A save queued after this creates the file again, and
                        // CACHE_CLEARED is sent even if the delete failed.
                        lock (cacheLock)
                        {
                            try
                            {
                                if (File.Exists(cachePath)) File.Delete(cachePath);
                            }
                            catch { }
                        }
                        PostToWeb(new { action = "CACHE_CLEARED" });
                    });
                }
                else if (action == "OPEN_EXTERNAL_URL")
                {
                    string urlStr = request.ContainsKey("url") && request["url"] != null ? request["url"].ToString() : "";
                    // Only http and https addresses, checked by prefix, are passed to the shell,
                    // which opens them in the default handler.
                    if (!string.IsNullOrWhiteSpace(urlStr) &&
                        (urlStr.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                         urlStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(urlStr) { UseShellExecute = true });
                        }
                        catch { }
                    }
                }
                else if (action == "TOGGLE_FULLSCREEN")
                {
                    // Form properties must change on the UI thread, so each fullscreen action is
                    // queued there.
                    this.BeginInvoke((MethodInvoker)delegate { ToggleFullscreen(); });
                }
                else if (action == "ENTER_FULLSCREEN")
                {
                    this.BeginInvoke((MethodInvoker)delegate { EnterFullscreen(); });
                }
                else if (action == "EXIT_FULLSCREEN")
                {
                    this.BeginInvoke((MethodInvoker)delegate { ExitFullscreen(); });
                }
                else if (action == "GET_APP_INFO")
                {
                    // Stays empty when the browser is not ready or the version cannot be read.
                    string webview2Ver = "";
                    try
                    {
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            webview2Ver = webView.CoreWebView2.Environment.BrowserVersionString;
                        }
                    }
                    catch { }
                    PostToWeb(new
                    {
                        action = "APP_INFO",
                        version = "3.0.0",
                        arch = Environment.Is64BitProcess ? "x64" : "x86",
                        webviewVersion = webview2Ver,
                        dataDir = appDataFolder,
                        isFullscreen = isFullscreen
                    });
                }
                else if (action == "CLOSE_APP")
                {
                    // Close raises FormClosing, which cancels fetches and disposes the browser.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        this.Close();
                    });
                }
            }
            catch { }
        }

        // --- Disk Operations (Thread-Safe Atomic Writes) ---

        private void WriteFileAtomic(string path, string backupPath, string content, object fileLock)
        {
            // The whole sequence runs under the file lock. It writes content to path + ".tmp",
            // copies the current file to the backup, deletes the current file and moves the temp
            // file into place. A reader taking the same lock never sees the gap between delete and
            // move. Every failure is swallowed and nothing is reported to the page.
            lock (fileLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // For config.json this is config.json.tmp in the same folder, so the move
                    // stays on one volume.
                    string tempPath = path + ".tmp";
                    File.WriteAllText(tempPath, content, Encoding.UTF8);

                    // Create backup only if the destination already exists & backup is specified
                    if (!string.IsNullOrEmpty(backupPath) && File.Exists(path))
                    {
                        // The backup keeps the previously saved contents, which ReadJsonFileSafe
                        // falls back to.
                        try { File.Copy(path, backupPath, true); } catch { }
                    }

                    // File.Move on .NET Framework does not overwrite existing targets,
                    // so the existing target is deleted before moving over it
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    File.Move(tempPath, path);
                }
                catch { }
            }
        }

        /// <summary>
        /// Tries the main file first, then the backup, under the same lock as writes. The first
        /// file that exists, is not blank and parses wins; if config.json is corrupt, the parse
        /// error is caught and config.json.bak is used. A null backupPath is skipped, and null
        /// comes back when nothing works.
        /// </summary>
        private object ReadJsonFileSafe(string path, string backupPath, object fileLock)
        {
            lock (fileLock)
            {
                var serializer = CreateSerializer();
                foreach (string p in new[] { path, backupPath })
                {
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        try
                        {
                            string content = File.ReadAllText(p, Encoding.UTF8);
                            if (!string.IsNullOrWhiteSpace(content))
                            {
                                return serializer.DeserializeObject(content);
                            }
                        }
                        catch { }
                    }
                }
                return null;
            }
        }

        // --- Network Fetch (C# HTTP Client Proxy) ---

        private void HandleFetchUrlAsync(string reqId, string targetUrl, int timeoutSec)
        {
            // An empty URL gets an immediate failure reply and starts no task.
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                PostToWeb(new
                {
                    action = "FETCH_URL_RESPONSE",
                    reqId = reqId,
                    success = false,
                    statusCode = 0,
                    error = "Empty URL"
                });
                return;
            }

            // The source cancels itself after timeoutSec. CANCEL_FETCH and form closing cancel the
            // same token, so all three end in the same cancelled reply.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
            if (!string.IsNullOrEmpty(reqId))
            {
                // Registered before the task starts, so a CANCEL_FETCH that arrives right away can
                // find it.
                activeFetches[reqId] = cts;
            }

            Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Uri uri;
                    // Only absolute http or https URLs are fetched; anything else throws and is
                    // reported through the general catch.
                    if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out uri) || 
                        (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        throw new ArgumentException("Invalid HTTP/HTTPS URL");
                    }

                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.TryAddWithoutValidation("User-Agent", "IXVIVIA-TV/3.0 (Windows NT 10.0)");
                        request.Headers.TryAddWithoutValidation("Accept", "application/json, text/plain, */*");

                        // ResponseContentRead buffers the whole body before returning, so the
                        // token's time limit covers the download as well as the headers.
                        using (var response = await sharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                        {
                            byte[] rawBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            // The body is always decoded as UTF-8, whatever charset the response
                            // declares.
                            string bodyText = Encoding.UTF8.GetString(rawBytes);
                            sw.Stop();

                            // success follows the 2xx check, but the status code and body are sent
                            // for any status.
                            PostToWeb(new
                            {
                                action = "FETCH_URL_RESPONSE",
                                reqId = reqId,
                                success = response.IsSuccessStatusCode,
                                statusCode = (int)response.StatusCode,
                                responseText = bodyText,
                                finalUrl = response.RequestMessage != null && response.RequestMessage.RequestUri != null ? MaskSensitiveText(response.RequestMessage.RequestUri.ToString()) : MaskSensitiveText(targetUrl),
                                bytes = rawBytes.Length,
                                durationMs = sw.ElapsedMilliseconds
                            });
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Covers the token's timer, CANCEL_FETCH, form closing and the client's own
                    // timeout, since TaskCanceledException derives from
                    // OperationCanceledException.
                    sw.Stop();
                    PostToWeb(new
                    {
                        action = "FETCH_URL_RESPONSE",
                        reqId = reqId,
                        success = false,
                        statusCode = 0,
                        cancelled = true,
                        durationMs = sw.ElapsedMilliseconds,
                        error = "Request timed out or cancelled"
                    });
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    PostToWeb(new
                    {
                        action = "FETCH_URL_RESPONSE",
                        reqId = reqId,
                        success = false,
                        statusCode = 0,
                        durationMs = sw.ElapsedMilliseconds,
                        error = MaskSensitiveText(ex.Message)
                    });
                }
                finally
                {
                    CancellationTokenSource removedCts;
                    // Removes and disposes only if the entry is still there; if CANCEL_FETCH or
                    // closing removed it, the source was already disposed there.
                    if (!string.IsNullOrEmpty(reqId) && activeFetches.TryRemove(reqId, out removedCts))
                    {
                        try { removedCts.Dispose(); } catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Downloads from a list of URLs for about 6 seconds in total under a hard 10-second token.
        /// It posts progress every 250 ms or more and one final result, with rates counted from the
        /// test's start.
        /// </summary>
        private void HandleSpeedTestAsync(string reqId)
        {
            Task.Run(async () =>
            {
                string[] testUrls = new[] {
                    "https://speed.cloudflare.com/__down?bytes=10000000",
                    "https://proof.ovh.net/files/10Mb.dat"
                };
                // Optional: download from this address instead of the built-in ones
                string speedTestUrlEnv = Environment.GetEnvironmentVariable("ALINTV_SPEEDTEST_URL");
                if (!string.IsNullOrWhiteSpace(speedTestUrlEnv))
                {
                    // A set ALINTV_SPEEDTEST_URL replaces the whole list with that one trimmed
                    // URL.
                    testUrls = new[] { speedTestUrlEnv.Trim() };
                }

                long totalBytes = 0;
                double maxMbps = 0;
                double currentMbps = 0;
                long pingMs = 0;
                var sw = Stopwatch.StartNew();

                bool downloadStarted = false;
                string lastErrorMsg = "";
                // One token covers the whole test, across every URL and including connect time.
                var testCts = new CancellationTokenSource(TimeSpan.FromSeconds(10.0));

                try
                {
                    foreach (string urlTarget in testUrls)
                    {
                        // The stopwatch is shared, so time spent on one URL counts against the
                        // 6-second budget of the next.
                        if (sw.ElapsedMilliseconds > 6000) break;

                        try
                        {
                            var chunkSw = Stopwatch.StartNew();
                            using (var request = new HttpRequestMessage(HttpMethod.Get, urlTarget))
                            {
                                request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 IXVIVIA TV SpeedTest");

                                using (var response = await sharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, testCts.Token).ConfigureAwait(false))
                                {
                                    chunkSw.Stop();
                                    // The ping is the time to get headers for the first request
                                    // that returns any, including connect and TLS setup, and it is
                                    // set only once.
                                    if (pingMs == 0) pingMs = chunkSw.ElapsedMilliseconds;

                                    // A non-2xx response is dropped unread and the next URL is
                                    // tried.
                                    if (!response.IsSuccessStatusCode) continue;

                                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    {
                                        byte[] buffer = new byte[32768];
                                        int bytesRead;
                                        long lastUpdateMs = 0;

                                        // Reads 32 KiB chunks until the stream ends or total
                                        // elapsed time passes 6000 ms.
                                        do
                                        {
                                            bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, testCts.Token).ConfigureAwait(false);
                                            if (bytesRead <= 0) break;
                                            downloadStarted = true;
                                            totalBytes += bytesRead;

                                            // The rate uses time since the test started, not since
                                            // the body began. For example 5,000,000 bytes at 2.0 s
                                            // gives 5,000,000 × 8 / 2 / 1e6 = 20 Mbps.
                                            double sec = sw.ElapsedMilliseconds / 1000.0;
                                            // No rate is computed in the first 0.12 s, when a tiny
                                            // divisor would give very large values.
                                            if (sec > 0.12)
                                            {
                                                double instantMbps = (totalBytes * 8.0 / sec) / 1e6;
                                                currentMbps = instantMbps;
                                                if (instantMbps > maxMbps) maxMbps = instantMbps;

                                                // Limits progress messages to one per 250 ms;
                                                // lastUpdateMs restarts at zero for each URL's
                                                // stream.
                                                if (sw.ElapsedMilliseconds - lastUpdateMs >= 250)
                                                {
                                                    lastUpdateMs = sw.ElapsedMilliseconds;
                                                    PostToWeb(new
                                                    {
                                                        action = "SPEED_TEST_PROGRESS",
                                                        reqId = reqId,
                                                        mbps = Math.Round(instantMbps, 1),
                                                        peakMbps = Math.Round(maxMbps, 1),
                                                        bytes = totalBytes,
                                                        elapsedMs = sw.ElapsedMilliseconds
                                                    });
                                                }
                                            }
                                        }
                                        while (sw.ElapsedMilliseconds <= 6000);
                                    }
                                }
                            }
                        }
                        catch (Exception chunkEx)
                        {
                            // Failures, including the token firing, are recorded; the last one is
                            // reported only if no byte ever arrived.
                            lastErrorMsg = chunkEx.Message;
                        }

                        if (sw.ElapsedMilliseconds > 6000) break;
                    }
                }
                finally
                {
                    try { testCts.Dispose(); } catch { }
                }

                sw.Stop();
                // success is true if any byte was read; mbps is the last average computed and
                // peakMbps the highest seen.
                PostToWeb(new
                {
                    action = "SPEED_TEST_RESULT",
                    reqId = reqId,
                    success = downloadStarted,
                    mbps = Math.Round(currentMbps, 1),
                    peakMbps = Math.Round(maxMbps, 1),
                    pingMs = pingMs,
                    bytes = totalBytes,
                    durationMs = sw.ElapsedMilliseconds,
                    error = downloadStarted ? "" : MaskSensitiveText(lastErrorMsg)
                });
            });
        }

        // --- Fullscreen & Window Manipulation ---

        private void ToggleFullscreen()
        {
            if (isFullscreen)
            {
                ExitFullscreen();
            }
            else
            {
                EnterFullscreen();
            }
        }

        private void EnterFullscreen()
        {
            // State is saved only when not yet fullscreen, so a second ENTER_FULLSCREEN does not
            // overwrite it with the borderless maximized bounds.
            if (!isFullscreen)
            {
                prevWindowState = this.WindowState;
                prevBounds = this.Bounds;
            }

            // The border is removed before maximizing, so the maximized window has no frame.
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
            isFullscreen = true;
            NotifyFullscreenState(true);
        }

        private void ExitFullscreen()
        {
            this.FormBorderStyle = FormBorderStyle.Sizable;
            // A saved Maximized state is restored as maximized; any other saved state, including
            // Minimized, becomes Normal.
            this.WindowState = (prevWindowState == FormWindowState.Maximized) ? FormWindowState.Maximized : FormWindowState.Normal;
            // Saved bounds are reused only if at least 800 by 500; the default 1280 by 800 passes,
            // while smaller saved bounds keep the current size.
            if (this.WindowState == FormWindowState.Normal && prevBounds.Width >= 800 && prevBounds.Height >= 500)
            {
                this.Bounds = prevBounds;
            }
            isFullscreen = false;
            NotifyFullscreenState(false);
        }

        private void NotifyFullscreenState(bool isFS)
        {
            // Tells the page the new state after every enter or exit, including a repeated enter.
            PostToWeb(new
            {
                action = "FULLSCREEN_CHANGED",
                isFullscreen = isFS
            });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F11 and Alt+Enter toggle fullscreen; returning true marks the key as handled.
            if (keyData == Keys.F11 || keyData == (Keys.Alt | Keys.Enter))
            {
                ToggleFullscreen();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                // Once the page has loaded, Escape is passed to the page to handle; before that,
                // it exits fullscreen here directly, and otherwise gets default processing.
                if (webViewReady)
                {
                    PostToWeb(new { action = "ESCAPE_PRESSED" });
                    return true;
                }
                else if (isFullscreen)
                {
                    ExitFullscreen();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
