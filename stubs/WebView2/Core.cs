// Stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core), which needs Windows.
// It has no browser: each line of standard input is a message from the page,
// and each message posted to the page is written as one line on standard output.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 core types over a WinForms control: the first Navigate to an existing
    /// file starts one background reader, whose lines are raised as WebMessageReceived on the
    /// control's thread, and posts are written under a lock and flushed at once.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public string BrowserVersionString
        {
            get { return "stand-in (stubs/WebView2): no browser, standard input and output stand in for the page"; }
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private static readonly TextWriter pageOut = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        private readonly Control host;
        private Thread reader;

        internal CoreWebView2(Control host, CoreWebView2Environment environment)
        {
            this.host = host;
            Environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            // WebView2 loads any URI it is given, but this stub loads nothing and returns silently
            // unless the URI names an existing local file.
            if (!File.Exists(new Uri(uri).LocalPath)) return;
            host.BeginInvoke((MethodInvoker)delegate
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
                if (reader != null) return;
                // A background thread: it does not keep the process alive once the window has closed.
                reader = new Thread(ReadPage) { IsBackground = true };
                reader.Start();
            });
        }

        private void ReadPage()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null && !host.IsDisposed)
            {
                string json = line;
                try
                {
                    host.BeginInvoke((MethodInvoker)delegate
                    {
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
                    });
                }
                catch (InvalidOperationException)
                {
                    return; // the window has closed meanwhile
                }
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (pageOut)
            {
                pageOut.WriteLine(webMessageAsJson);
                pageOut.Flush();
            }
        }
    }
}
