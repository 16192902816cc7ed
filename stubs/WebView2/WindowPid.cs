// Part of the stand-in for the WebView2 browser, which needs Windows.
// Mono's Windows Forms does not mark its X11 windows with _NET_WM_PID, by which tools
// (xdotool search --pid) find a program's windows, as Windows finds them by process id:
// this marks the top-level window of each open form of the process, dialogs included.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    internal static class WindowPid
    {
        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] private static extern int XFree(IntPtr data);
        [DllImport("libX11")] private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, ref IntPtr data, int count);
        [DllImport("libX11")] private static extern int XFlush(IntPtr display);

        private const int XA_CARDINAL = 6, PropModeReplace = 0;
        private static readonly HashSet<IntPtr> marked = new HashSet<IntPtr>();
        private static IntPtr display;

        internal static void Start()
        {
            if (display != IntPtr.Zero || Type.GetType("Mono.Runtime") == null || Environment.OSVersion.Platform != PlatformID.Unix) return;
            display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return;
            Application.Idle += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.IsHandleCreated) Mark(form.Handle);
                }
            };
        }

        private static void Mark(IntPtr window)
        {
            IntPtr root, parent, children;
            int count;
            while (XQueryTree(display, window, out root, out parent, out children, out count) != 0)
            {
                if (children != IntPtr.Zero) XFree(children);
                if (parent == root || parent == IntPtr.Zero) break;
                window = parent;
            }
            if (!marked.Add(window)) return;
            IntPtr pid = (IntPtr)Process.GetCurrentProcess().Id;
            XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", false), (IntPtr)XA_CARDINAL, 32, PropModeReplace, ref pid, 1);
            XFlush(display);
        }
    }
}
