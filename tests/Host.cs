/*
 * Test fixture that stacks the given controls on a form, wires a controller to record every
 * announcement, spoken line and save attempt, and shows the form. Pump runs the Windows message
 * loop on the current thread so focus events and timers fire, and Focus combines a focus change
 * with a bounded wait for the first announcement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AjudaGuiada;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AjudaGuiada.Tests
{
    /// <summary>Janela mostrada com um controlador, como um programa hospedeiro faria.</summary>
    public sealed class Host : IDisposable
    {
        public readonly Form Form = new Form();
        /// <summary>
        /// Initialized is true so Startup does not take the first-use path, and 100 ms is the
        /// shortest pause the options allow.
        /// </summary>
        public readonly GuidedHelpOptions Options = new GuidedHelpOptions { Initialized = true, DelayMilliseconds = 100 };
        public readonly List<HelpAnnouncement> Announced = new List<HelpAnnouncement>();
        public readonly List<string> Spoken = new List<string>();
        public readonly GuidedHelpController Help;
        public int Saves;
        public bool FailSave;

        public Host(params Control[] controls)
        {
            int top = 0;
            // Controls are stacked 30 pixels apart in the order given.
            foreach (Control control in controls) { control.Top = top; top += 30; Form.Controls.Add(control); }
            // The count goes up before the throw, so Saves includes failed attempts.
            Help = new GuidedHelpController(Form, Options, delegate(GuidedHelpOptions saved) { Saves++; if (FailSave) throw new IOException(); });
            Help.Announcement += Announced.Add;
            Help.SpeechOutput = delegate(string text, bool modeChange) { Spoken.Add(text); };
            Form.Show();
            Pump(50);
        }

        public static void Pump(int milliseconds, Func<bool> done = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The loop stops at the time limit or as soon as done returns true; with no done it
            // waits the full time.
            while (clock.ElapsedMilliseconds < milliseconds && (done == null || !done()))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Move o foco e devolve o primeiro anúncio que chega, ou null.</summary>
        public string Focus(Control control)
        {
            Announced.Clear();
            control.Focus();
            // Announced is cleared first so only announcements caused by this focus change count;
            // null means none arrived within 3 seconds.
            Pump(3000, delegate { return Announced.Count > 0; });
            return Announced.Select(delegate(HelpAnnouncement value) { return value.Text; }).FirstOrDefault();
        }

        public void Dispose()
        {
            // Close runs before Dispose so the controller sees the owner closing, as
            // ClosingOwnerEndsController relies on.
            Form.Close();
            Form.Dispose();
        }
    }
}
