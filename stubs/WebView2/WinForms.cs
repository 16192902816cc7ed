// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms), which needs Windows.
// It shows no page: see CoreWebView2 in Core.cs for what stands in for it.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TaskCompletionSource<bool> handleCreated = new TaskCompletionSource<bool>();

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Like the real control, completes only once the control's window handle exists.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await handleCreated.Task;
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this, environment);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            WindowPid.Start();
            handleCreated.TrySetResult(true);
        }
    }
}
