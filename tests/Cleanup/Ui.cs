using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Security.Tests.Cleanup
{
    /// <summary>
    /// Runs window code on an STA thread of its own, as the tool's Main does, and answers every
    /// message box it shows (noting its caption and text), since nobody sits at the screen.
    /// </summary>
    internal static class Ui
    {
        public static List<string> Run(Action action)
        {
            var boxes = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToArray())
                    {
                        FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        boxes.Add(box.Text + ": " + (text == null ? "" : text.GetValue(box)));
                        box.Close();
                    }
                };
                timer.Start();
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return boxes;
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display, window, message_type;
            public int format;
            public IntPtr l0, l1, l2, l3, l4;
        }

        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] private static extern int XFetchName(IntPtr display, IntPtr window, out string name);
        [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
        [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Answers the message boxes of another process that bear one of the captions: each gets
        /// the window manager's close request, as if its close button were clicked.
        /// </summary>
        public static void CloseBoxes(params string[] captions)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children;
            int count;
            XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
            for (int i = 0; i < count; i++)
            {
                IntPtr window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                string name;
                if (XFetchName(display, window, out name) != 0 && captions.Contains(name))
                {
                    var close = new XClientMessageEvent { type = 33, window = window, message_type = XInternAtom(display, "WM_PROTOCOLS", false), format = 32, l0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
                    XSendEvent(display, window, false, IntPtr.Zero, ref close);
                }
            }
            XCloseDisplay(display);
        }

        /// <summary>The control of that name anywhere on the form.</summary>
        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
