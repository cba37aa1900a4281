/*
 * Drives a GuidedHelpController through the Host fixture and checks what it announces, speaks and
 * saves. The tests cover first start, the F4 toggle through both HandleKey and raw key messages,
 * focus hints after the pause, cancellation by Ctrl, a failing event handler, a form opened later
 * and closing the owner form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AjudaGuiada;
using Xunit;

namespace AjudaGuiada.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Every focus hint given while help is on is expected to end with this sentence.
        /// </summary>
        private const string Tail = " F4 desliga a ajuda guiada.";

        [Fact]
        public void StartupAnnouncesOnceWhenEnabledAndSaves()
        {
            using (Host host = new Host(new TextBox()))
            {
                // Initialized false models a first run; two Startup calls must still produce one
                // mode-change announcement, one spoken line and one save, and leave the options
                // enabled and initialized.
                host.Options.Initialized = false;
                host.Help.Startup();
                host.Help.Startup();
                HelpAnnouncement only = Assert.Single(host.Announced);
                Assert.True(only.ModeChange);
                Assert.StartsWith("Ajuda guiada ligada.", only.Text);
                Assert.Equal(new[] { only.Text }, host.Spoken);
                Assert.True(host.Options.Enabled && host.Options.Initialized);
                Assert.Equal(1, host.Saves);
            }
            using (Host host = new Host(new TextBox()))
            {
                // Host options are already Initialized, so with Enabled false Startup speaks no
                // announcement; both Startup and Save call the throwing callback, yet the failure
                // notice is spoken only once.
                host.Options.Enabled = false;
                host.FailSave = true;
                host.Help.Startup();
                host.Help.Save();
                Assert.Equal(2, host.Saves);
                Assert.Equal("A opção de ajuda guiada vale nesta sessão, mas não pôde ser guardada.", Assert.Single(host.Spoken));
            }
        }

        [Fact]
        public void F4TogglesThroughHandleKeyAndMessages()
        {
            TextBox box = new TextBox();
            using (Host host = new Host(box))
            {
                // HandleKey returns true when it consumes F4, switching help off and saving once.
                Assert.True(host.Help.HandleKey(Keys.F4, false));
                Assert.False(host.Options.Enabled);
                Assert.Equal("Ajuda guiada desligada. F4 liga novamente.", host.Announced.Last().Text);
                // A repeated F4 (second argument true) is consumed without toggling, since Saves
                // stays at 1; F5 and Ctrl+F4 are not consumed.
                Assert.True(host.Help.HandleKey(Keys.F4, true));
                Assert.False(host.Help.HandleKey(Keys.F5, false));
                Assert.False(host.Help.HandleKey(Keys.Control | Keys.F4, false));
                Assert.Equal(1, host.Saves);

                // Focus moves into the form and the loop is pumped before raw messages are
                // filtered.
                box.Focus();
                Host.Pump(100);
                // 0x0100 is WM_KEYDOWN; an lParam of 1 is a single fresh press, which toggles help
                // back on and saves a second time.
                Message press = Message.Create(host.Form.Handle, 0x0100, (IntPtr)Keys.F4, (IntPtr)1);
                Assert.True(host.Help.PreFilterMessage(ref press));
                Assert.True(host.Options.Enabled);
                Assert.Equal("Ajuda guiada ligada. F4 desliga.", host.Spoken.Last());
                // Bit 30 of 0x40000001 marks the key as already down, an auto-repeat, which is
                // swallowed without another toggle.
                Message repeat = Message.Create(host.Form.Handle, 0x0100, (IntPtr)Keys.F4, (IntPtr)0x40000001);
                Assert.True(host.Help.PreFilterMessage(ref repeat));
                Message other = Message.Create(host.Form.Handle, 0x0100, (IntPtr)Keys.A, (IntPtr)1);
                Assert.False(host.Help.PreFilterMessage(ref other));
                Assert.True(host.Options.Enabled);
                Assert.Equal(2, host.Saves);
                // Only the off and on announcements exist; the repeat and the A key added nothing.
                Assert.Equal(2, host.Announced.Count);
            }
        }

        [Fact]
        public void FocusDeliversHintAfterPause()
        {
            Panel panel = new Panel { Height = 25 };
            TextBox inPanel = new TextBox();
            panel.Controls.Add(inPanel);
            TextBox name = new TextBox(), password = new TextBox { UseSystemPasswordChar = true };
            Button save = new Button();
            CheckBox check = new CheckBox();
            NumericUpDown number = new NumericUpDown();
            using (Host host = new Host(panel, name, password, save, check, number))
            {
                host.Help.SetHint(panel, "Dados do painel.");
                // A hint set on the panel applies to the text box inside it, and the
                // announcement's Target is the focused child, not the panel.
                Assert.Equal("Dados do painel." + Tail, host.Focus(inPanel));
                Assert.False(host.Announced[0].ModeChange);
                Assert.Same(inPanel, host.Announced[0].Target);
                Assert.Equal(host.Announced[0].Text, host.Spoken.Last());

                host.Help.SetHint(save, "Grava o cadastro.");
                host.Help.SetShortcut(save, Keys.Control | Keys.G, false, "gravar");
                // The custom hint comes first, followed by the shortcut sentence and then the
                // tail.
                Assert.Equal("Grava o cadastro. Atalho de gravar: Ctrl+G. Local, funciona na janela do aplicativo." + Tail, host.Focus(save));

                host.Help.HintProvider = delegate(Control control) { return control == name ? "Digite seu nome." : null; };
                Assert.Equal("Digite seu nome." + Tail, host.Focus(name));
                host.Help.SetHint(password, "Segredo.");
                // The password box has a custom hint and the provider returns null for it, yet it
                // gets its type's default hint instead.
                Assert.Equal(GuidedHelpHints.Default(password) + Tail, host.Focus(password));
                // Focus lands on the NumericUpDown's inner child, so the announced Target's parent
                // is the number control.
                Assert.StartsWith("Digite o número", host.Focus(number));
                Assert.Same(number, host.Announced[0].Target.Parent);

                host.Help.RemoveHint(save);
                Assert.Equal(GuidedHelpHints.Default(save) + " Atalho de gravar: Ctrl+G. Local, funciona na janela do aplicativo." + Tail, host.Focus(save));

                host.Help.UseDefaultHints = false;
                // With default hints off and no custom hint or shortcut, nothing arrives within
                // the 3-second wait.
                Assert.Null(host.Focus(check));
                host.Help.ShortcutProvider = delegate(Control control) { return new GuidedHelpShortcut("marcar", Keys.Alt | Keys.M, true); };
                // RefreshHint re-announces the still-focused check box, now with only the
                // provider's shortcut sentence.
                host.Help.RefreshHint();
                Host.Pump(3000, delegate { return host.Announced.Count > 0; });
                Assert.Equal("Atalho de marcar: Alt+M. Global, funciona também fora do aplicativo." + Tail, host.Announced.Single().Text);

                host.Help.SetEnabled(false);
                Assert.Null(host.Focus(name));
            }
        }

        [Fact]
        public void CtrlCancelsPendingHintAndInterruptsSpeech()
        {
            TextBox box = new TextBox();
            using (Host host = new Host(new Button(), box))
            {
                int interrupted = 0;
                host.Help.InterruptSpeech = delegate { interrupted++; };
                // With a 1000 ms pause and only 200 ms pumped, the hint is still pending when Ctrl
                // is pressed.
                host.Options.DelayMilliseconds = 1000;
                box.Focus();
                Host.Pump(200);
                // A lone Ctrl press arrives as ControlKey with the Control modifier; it is not
                // consumed but interrupts speech once, and pumping 1500 ms, past the pause, shows
                // that the pending hint was dropped.
                Assert.False(host.Help.HandleKey(Keys.ControlKey | Keys.Control, false));
                Assert.Equal(1, interrupted);
                Host.Pump(1500);
                Assert.Empty(host.Announced);
            }
        }

        [Fact]
        public void FailingCallbackIsReportedOnceAndOthersStillRun()
        {
            using (Host host = new Host(new TextBox()))
            {
                List<string> diagnostics = new List<string>();
                host.Help.Diagnostic += diagnostics.Add;
                // Every announcement throws in this handler, but across two toggles only one
                // diagnostic is reported and speech still receives both lines.
                host.Help.Announcement += delegate(HelpAnnouncement value) { throw new InvalidOperationException(); };
                host.Help.Toggle();
                host.Help.Toggle();
                Assert.Single(diagnostics);
                Assert.Equal(2, host.Spoken.Count);
            }
        }

        [Fact]
        public void SecondFormGetsNotificationAndItsHints()
        {
            using (Host host = new Host(new TextBox()))
            using (Form second = new Form())
            {
                TextBox field = new TextBox();
                second.Controls.Add(field);
                second.Show();
                // The controller adds a notification control to a form shown later; the test waits
                // up to 3 seconds for it to appear, then expects exactly one.
                Host.Pump(3000, delegate { return second.Controls.OfType<HelpNotificationControl>().Any(); });
                Assert.Single(second.Controls.OfType<HelpNotificationControl>());
                host.Help.SetHint(field, "Campo da segunda janela.");
                Assert.Equal("Campo da segunda janela." + Tail, host.Focus(field));
                Assert.Same(second, host.Announced[0].Target.FindForm());
            }
        }

        [Fact]
        public void ClosingOwnerEndsController()
        {
            TextBox box = new TextBox();
            // Not in a using block, because the test closes the form itself and disposes the host
            // only at the end.
            Host host = new Host(box);
            HelpNotificationControl strip = host.Form.Controls.OfType<HelpNotificationControl>().Single();
            // Closing the owner disposes the notification strip, after which F4 is not consumed
            // and Startup neither announces nor saves.
            host.Form.Close();
            Assert.True(strip.IsDisposed);
            Assert.False(host.Help.HandleKey(Keys.F4, false));
            host.Help.Startup();
            Assert.Empty(host.Announced);
            Assert.Equal(0, host.Saves);
            host.Dispose();
        }
    }
}
