using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    /// <summary>
    /// Runs code that shows modal dialogs and closes them as they appear.
    /// </summary>
    internal static class Dialogs
    {
        /// <summary>
        /// Runs the action on this thread while a timer closes every form this thread shows, and
        /// returns the captions of the closed forms in the order they were closed.
        /// </summary>
        public static List<string> CloseDialogs(Action action)
        {
            var closed = new List<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).Except(closed).ToList())
                    {
                        closed.Add(form);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return closed.Select(form => form.Text).ToList();
        }
    }
}
