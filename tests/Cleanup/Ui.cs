using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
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

        /// <summary>The control of that name anywhere on the form.</summary>
        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
