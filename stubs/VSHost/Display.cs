// The start program's `windows` command: the windows the programs a command started show, as a user
// sees them on the screen: the titles of the shown top-level windows on the X display (libX11).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VSHost
{
    static partial class Program
    {
        [StructLayout(LayoutKind.Sequential)]
        struct XWindowAttributes
        {
            public int x, y, width, height, border_width, depth;
            public IntPtr visual, root;
            public int c_class, bit_gravity, win_gravity, backing_store;
            public IntPtr backing_planes, backing_pixel;
            public int save_under;
            public IntPtr colormap;
            public int map_installed, map_state;
            public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
            public int override_redirect;
            public IntPtr screen;
        }

        const int IsViewable = 2;

        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] static extern int XGetWindowAttributes(IntPtr display, IntPtr w, ref XWindowAttributes attributes);
        [DllImport("libX11")] static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
        [DllImport("libX11")] static extern int XFree(IntPtr data);

        /// <summary>
        /// Prints the titles of the shown top-level windows (the host's own open tool windows among
        /// them), waiting up to 20 s for one while a started program comes up.
        /// </summary>
        static void Windows()
        {
            List<string> titles = null;
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end && (titles = ShownWindows()).Count == 0; )
                Idle(200);
            foreach (string t in titles.Count == 0 ? new List<string> { "none" } : titles)
                Say("[display] " + t);
        }

        static List<string> ShownWindows()
        {
            var titles = new List<string>();
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children;
            if (display == IntPtr.Zero) throw new InvalidOperationException("no X display");
            try
            {
                int count;
                XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
                for (int i = 0; i < count; i++)
                {
                    IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size), name;
                    var a = new XWindowAttributes();
                    if (XGetWindowAttributes(display, w, ref a) == 0 || a.map_state != IsViewable || XFetchName(display, w, out name) == 0 || name == IntPtr.Zero) continue;
                    // WinForms writes the title's UTF-8 bytes.
                    var bytes = new List<byte>();
                    for (byte b; (b = Marshal.ReadByte(name, bytes.Count)) != 0; ) bytes.Add(b);
                    titles.Add(Encoding.UTF8.GetString(bytes.ToArray()));
                    XFree(name);
                }
                if (children != IntPtr.Zero) XFree(children);
            }
            finally { XCloseDisplay(display); }
            return titles;
        }
    }
}
