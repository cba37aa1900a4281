/*
 * Gives spoken and UI Automation guidance for whichever control holds keyboard focus in a WinForms
 * application. A controller polls the focused control, builds a hint for it and waits a
 * configurable pause before announcing it. The hint is either text registered for the control or
 * an ancestor, a global provider, or a built-in default per control type, followed by any shortcut
 * description. Announcements go to an event, to a hidden 1x1 control added to each open form that
 * raises UI Automation notifications, and to an optional speech callback. F4 toggles the feature
 * and a Ctrl press silences it; keys come from a low-level keyboard hook, or from the application
 * message filter when the hook is absent. All work runs on the owner form's UI thread, and the
 * controller disposes itself when that form closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AjudaGuiada
{
    /// <summary>Estado e padrão das orientações de ajuda.</summary>
    public sealed class GuidedHelpOptions
    {
        /// <summary>
        /// While false, the next Initialize call decides Enabled; after that call Enabled is left
        /// alone.
        /// </summary>
        public bool Initialized;
        public bool Enabled = true;
        /// <summary>
        /// Pause before a queued hint is spoken; Normalize clamps it to 100..5000.
        /// </summary>
        public int DelayMilliseconds = 650;

        /// <summary>Define o primeiro acionamento e limita a pausa entre 100 e 5000 ms.</summary>
        public void Initialize(bool existingSettings)
        {
            if (!Initialized)
            {
                // Enabled only when no earlier settings existed: Initialize(false) gives true,
                // Initialize(true) gives false.
                Enabled = !existingSettings;
                Initialized = true;
            }
            Normalize();
        }

        /// <summary>
        /// Clamps the pause, for example 50 becomes 100, 9000 becomes 5000 and 650 stays 650.
        /// </summary>
        public void Normalize() => DelayMilliseconds = Math.Max(100, Math.Min(5000, DelayMilliseconds));
    }

    /// <summary>Texto anunciado, com indicação de mudança de modo e controle de destino.</summary>
    public sealed class HelpAnnouncement
    {
        /// <summary>
        /// Emit passes a null target for mode messages and the focused control for hints.
        /// </summary>
        public HelpAnnouncement(string text, bool modeChange, Control target)
        {
            Text = text;
            ModeChange = modeChange;
            Target = target;
        }

        public string Text { get; private set; }
        public bool ModeChange { get; private set; }
        public Control Target { get; private set; }
    }

    /// <summary>Resolve o texto padrão do controle ou campo protegido.</summary>
    public static class GuidedHelpHints
    {
        /// <summary>Indica se o controle ou um de seus ancestrais é um TextBox mascarado.</summary>
        public static bool Protected(Control control)
        {
            // Walking up through Parent means a child hosted inside a masked TextBox also counts
            // as protected; the loop ends when Parent is null.
            for (Control current = control; current != null; current = current.Parent)
            {
                TextBox text = current as TextBox;
                // Either masking setting is enough: the system password character, or any
                // PasswordChar other than the null character.
                if (text != null && (text.UseSystemPasswordChar || text.PasswordChar != '\0')) return true;
            }
            return false;
        }

        public static string Default(Control control)
        {
            // An empty result means no default hint, which callers treat as nothing to announce.
            // The notification strip is excluded so it never describes itself.
            if (control == null || control.IsDisposed || control is HelpNotificationControl) return "";
            // Tested before the type checks, so a protected field gets this text whatever its
            // control type.
            if (Protected(control)) return "Este campo é protegido por senha. Digite ou cole a senha. O conteúdo não é incluído nas orientações.";
            // The Parent test covers the inner edit box of a NumericUpDown, which can be the
            // control that actually holds focus.
            if (control is NumericUpDown || control.Parent is NumericUpDown) return "Digite o número ou use as setas para ajustar. Tab segue para o próximo controle.";
            if (control is TreeView) return "Use as setas para navegar. Direita expande e esquerda recolhe ou volta ao nível anterior. Tab muda de controle.";
            if (control is ComboBox) return "Setas escolhem uma opção. Alt+Seta para baixo abre a lista. Tab segue e Shift+Tab volta ao campo anterior.";
            if (control is ListBox || control is ListView) return "Use as setas para escolher um item. Tab passa ao próximo controle e Shift+Tab volta.";
            if (control is CheckBox) return "Espaço marca ou desmarca esta opção. Tab segue para o próximo controle.";
            if (control is RadioButton) return "Use as setas para escolher uma opção do grupo. Espaço seleciona esta opção. Tab segue para o próximo grupo.";
            if (control is Button) return "Espaço ou Enter aciona este botão. Tab passa ao próximo controle e Shift+Tab volta.";
            if (control is LinkLabel) return "Enter abre este link. Tab passa ao próximo controle e Shift+Tab volta.";
            if (control is TabControl) return "Use as setas para escolher uma guia. Tab passa aos controles da guia escolhida.";
            if (control is TrackBar) return "Use as setas para ajustar o valor. Home e End vão aos limites. Tab segue para o próximo controle.";
            // Covers every TextBoxBase; ReadOnly is tested before AcceptsTab, so a read-only box
            // that accepts Tab still gets the read-only text.
            TextBoxBase value = control as TextBoxBase;
            if (value != null) return value.ReadOnly
                ? "Este texto é somente leitura. Use as setas para ler. Ctrl+A seleciona tudo e Ctrl+C copia."
                : value.AcceptsTab
                    ? "Digite ou edite o texto. Tab insere uma tabulação. Ctrl+Tab segue para o próximo controle e Ctrl+Shift+Tab volta."
                    : "Digite ou edite o texto. Tab segue e Shift+Tab volta. Ctrl+A seleciona tudo; Ctrl+C copia e Ctrl+V cola.";
            // Any other control type, such as a label or panel, has no default hint.
            return "";
        }
    }

    /// <summary>Atalho informado ao usuário; Global indica uso fora do aplicativo.</summary>
    public sealed class GuidedHelpShortcut
    {
        public GuidedHelpShortcut(string action, Keys keys, bool global)
        {
            // A null action becomes a generic phrase, so Describe never prints "null".
            Action = action ?? "esta ação";
            Keys = keys;
            Global = global;
        }

        public string Action { get; private set; }
        public Keys Keys { get; private set; }
        public bool Global { get; private set; }

        public static string KeyName(Keys keys)
        {
            // Describe handles Keys.None itself, so this text appears only when KeyName is called
            // directly.
            if (keys == Keys.None) return "Sem atalho";
            List<string> parts = new List<string>();
            // Modifiers always come out in the order Ctrl, Alt, Shift, however the flags were
            // combined.
            if ((keys & Keys.Control) != 0) parts.Add("Ctrl");
            if ((keys & Keys.Alt) != 0) parts.Add("Alt");
            if ((keys & Keys.Shift) != 0) parts.Add("Shift");
            // Masking with KeyCode drops the modifier bits and leaves only the key.
            Keys code = keys & Keys.KeyCode;
            string name;
            // Digits are printed as numbers: Keys.Control | Keys.D5 gives "Ctrl+5", and
            // Keys.NumPad3 gives "3 do teclado numérico".
            if (code >= Keys.D0 && code <= Keys.D9) name = (code - Keys.D0).ToString();
            else if (code >= Keys.NumPad0 && code <= Keys.NumPad9) name = (code - Keys.NumPad0) + " do teclado numérico";
            else
            {
                switch (code)
                {
                    case Keys.Left: name = "Seta esquerda"; break;
                    case Keys.Right: name = "Seta direita"; break;
                    case Keys.Up: name = "Seta para cima"; break;
                    case Keys.Down: name = "Seta para baixo"; break;
                    case Keys.Space: name = "Espaço"; break;
                    // Other keys take the KeysConverter name, or the enum name if the converter
                    // returns null.
                    default: name = new KeysConverter().ConvertToString(code) ?? code.ToString(); break;
                }
            }
            // A modifier-only value has no key name appended, so Keys.Control | Keys.Shift gives
            // "Ctrl+Shift".
            if (code != Keys.None) parts.Add(name);
            return string.Join("+", parts.ToArray());
        }

        public string Describe()
        {
            if (Keys == Keys.None) return "Não há atalho atribuído a " + Action + ".";
            // Example: action "salvar" with Ctrl+S, not global, gives "Atalho de salvar: Ctrl+S.
            // Local, funciona na janela do aplicativo."
            return "Atalho de " + Action + ": " + KeyName(Keys) + ". " + (Global ? "Global, funciona também fora do aplicativo." : "Local, funciona na janela do aplicativo.");
        }
    }

    /// <summary>Toda a sequência da ajuda guiada para uma janela.</summary>
    public sealed class GuidedHelpController : IDisposable, IMessageFilter
    {
        private readonly Form owner;
        /// <summary>
        /// Polls focus every 100 ms, in addition to the Application.Idle subscription, so focus
        /// changes are noticed even without idle events.
        /// </summary>
        private readonly Timer observer = new Timer { Interval = 100 };
        /// <summary>
        /// Each Observe restarts it and DeliverHint stops it, so it fires at most once per queued
        /// hint.
        /// </summary>
        private readonly Timer delay = new Timer();
        /// <summary>
        /// One hidden strip per attached form; FormDisposed removes the entry.
        /// </summary>
        private readonly Dictionary<Form, HelpNotificationControl> notifications = new Dictionary<Form, HelpNotificationControl>();
        /// <summary>
        /// Entries apply to the keyed control and all its descendants, because lookups walk up the
        /// parents. Observe prunes entries for disposed controls.
        /// </summary>
        private readonly Dictionary<Control, Func<Control, string>> hints = new Dictionary<Control, Func<Control, string>>();
        private readonly Dictionary<Control, Func<Control, GuidedHelpShortcut>> shortcuts = new Dictionary<Control, Func<Control, GuidedHelpShortcut>>();
        private readonly Action<GuidedHelpOptions> persist;
        private readonly HelpKeyboardHook keyboard;
        /// <summary>
        /// lastFocus and lastContext record what Observe last saw, and any change restarts the
        /// pause. pendingFocus and pendingText hold the hint waiting for the delay timer.
        /// </summary>
        private Control lastFocus, pendingFocus;
        private string lastContext = "", pendingText = "";
        /// <summary>
        /// persistenceWarning resets after a successful save, so a later failure warns again;
        /// callbackWarning is never reset, so callback failures are reported once per controller.
        /// </summary>
        private bool disposed, started, persistenceWarning, callbackWarning;

        public GuidedHelpController(Form form, GuidedHelpOptions options, Action<GuidedHelpOptions> save)
        {
            if (form == null) throw new ArgumentNullException("form");
            if (options == null) throw new ArgumentNullException("options");
            // The timers, message filter and strip controls must belong to the form's UI thread.
            if (form.InvokeRequired) throw new InvalidOperationException("Crie o controlador na thread de interface do formulário.");
            owner = form;
            Options = options;
            // Normalized before the delay interval below reads it.
            Options.Normalize();
            persist = save;
            // Shortcut handling, UIA notifications and default hints all start on.
            AutoHandleShortcuts = UseUiaNotifications = UseDefaultHints = true;
            ActivityId = "AjudaGuiada.Context";
            // When AutoHandleShortcuts is off, only Ctrl keys reach HandleKey, so F4 passes
            // through untouched. Returning true makes the hook swallow the key.
            keyboard = new HelpKeyboardHook(delegate(Keys key, bool repeat)
            {
                return (AutoHandleShortcuts || IsControlKey(key & Keys.KeyCode)) && HandleKey(key, repeat);
            });
            delay.Interval = Options.DelayMilliseconds;
            delay.Tick += DeliverHint;
            observer.Tick += Observe;
            // Registered even when the hook installs; PreFilterMessage returns false at once in
            // that case.
            Application.AddMessageFilter(this);
            Application.Idle += Observe;
            owner.FormClosed += OwnerClosed;
            // The owner's strip is attached now; other forms are attached as Observe finds them.
            AttachForm(owner);
            observer.Start();
        }

        public GuidedHelpOptions Options { get; private set; }
        public bool AutoHandleShortcuts { get; set; }
        public bool UseUiaNotifications { get; set; }
        public bool UseDefaultHints { get; set; }
        public string ActivityId { get; set; }
        public Func<Control, string> HintProvider { get; set; }
        public Func<Control, GuidedHelpShortcut> ShortcutProvider { get; set; }
        public Action<string, bool> SpeechOutput { get; set; }
        public Action InterruptSpeech { get; set; }
        public event Action<HelpAnnouncement> Announcement;
        public event Action<string> Diagnostic;

        /// <summary>Comanda a anunciar a opção ao iniciar quando estiver ligada.</summary>
        public void Startup()
        {
            // Runs only once per controller; later calls and calls after Dispose do nothing.
            if (disposed || started) return;
            started = true;
            // Options that were never initialized are treated as having no earlier settings, which
            // turns help on.
            if (!Options.Initialized) Options.Initialize(false);
            // Saves even when nothing changed, so the initialized state is persisted.
            Save();
            if (Options.Enabled) Emit("Ajuda guiada ligada. As orientações acompanham o foco. F4 desliga e liga novamente.", true, null);
        }

        /// <summary>Grava sem falhar a interface nem repetir aviso frequente.</summary>
        public void Save()
        {
            if (disposed) return;
            // Normalized first so the callback always receives a delay within range.
            Options.Normalize();
            try
            {
                if (persist != null) persist(Options);
                // A success clears the flag so the next failure is announced again.
                persistenceWarning = false;
            }
            catch (Exception)
            {
                // Repeated failures stay silent until a save succeeds.
                if (persistenceWarning) return;
                persistenceWarning = true;
                Emit("A opção de ajuda guiada vale nesta sessão, mas não pôde ser guardada.", true, null);
            }
        }

        /// <summary>Liga ou desliga sem ocultar controles ou alterar seus valores.</summary>
        public void SetEnabled(bool enabled)
        {
            if (disposed) return;
            Options.Enabled = enabled;
            Options.Initialized = true;
            // Cancelled first so a hint queued before the switch is not spoken after the mode
            // message.
            CancelPendingHint();
            Save();
            Emit(enabled ? "Ajuda guiada ligada. F4 desliga." : "Ajuda guiada desligada. F4 liga novamente.", true, null);
            // The current focus and context are marked as already seen, so turning help on does
            // not at once queue a hint for the focused control; the next focus or context change
            // does.
            lastFocus = keyboard.FocusedControl();
            lastContext = Context(lastFocus);
        }

        public void Toggle() => SetEnabled(!Options.Enabled);

        /// <summary>
        /// The text is captured in the closure and null becomes empty. GetHint treats an empty
        /// registered hint as silence for the control and its descendants.
        /// </summary>
        public void SetHint(Control control, string text) => SetHint(control, delegate(Control ignored) { return text ?? ""; });

        public void SetHint(Control control, Func<Control, string> provider)
        {
            if (control == null) throw new ArgumentNullException("control");
            if (provider == null) throw new ArgumentNullException("provider");
            hints[control] = provider;
            // ContainsFocus is also true when a descendant has focus, so the new text is queued
            // for the control the user is on.
            if (control.ContainsFocus) RefreshHint();
        }

        public void RemoveHint(Control control)
        {
            if (control == null) return;
            hints.Remove(control);
            if (control.ContainsFocus) RefreshHint();
        }

        public void SetShortcut(Control control, Keys keys, bool global, string action)
        {
            // A new shortcut object is built on every lookup from the captured values.
            SetShortcut(control, delegate(Control ignored) { return new GuidedHelpShortcut(action, keys, global); });
        }

        public void SetShortcut(Control control, Func<Control, GuidedHelpShortcut> provider)
        {
            if (control == null) throw new ArgumentNullException("control");
            if (provider == null) throw new ArgumentNullException("provider");
            shortcuts[control] = provider;
            if (control.ContainsFocus) RefreshHint();
        }

        public void RemoveShortcut(Control control)
        {
            if (control == null) return;
            shortcuts.Remove(control);
            if (control.ContainsFocus) RefreshHint();
        }

        /// <summary>Atalho do controle ou do contêiner mais próximo com atalho registrado; ShortcutProvider é só alternativa.</summary>
        private string ShortcutText(Control control)
        {
            // Protected fields never carry shortcut text.
            if (control == null || control.IsDisposed || GuidedHelpHints.Protected(control)) return "";
            try
            {
                Func<Control, GuidedHelpShortcut> found;
                GuidedHelpShortcut shortcut = null;
                // Stops before the Form, so an entry keyed on a Form is never matched. The nearest
                // registered ancestor wins, and its provider receives the focused control rather
                // than the container.
                for (Control current = control; current != null && !(current is Form); current = current.Parent)
                {
                    if (shortcuts.TryGetValue(current, out found))
                    {
                        shortcut = found(control);
                        // A registered entry decides alone: a null result hides the shortcut and
                        // ShortcutProvider is not consulted.
                        return shortcut == null ? "" : shortcut.Describe();
                    }
                }
                if (ShortcutProvider != null) shortcut = ShortcutProvider(control);
                return shortcut == null ? "" : shortcut.Describe();
            }
            catch (Exception)
            {
                // Callback exceptions yield an empty shortcut and are reported through
                // ReportCallbackFailure.
                ReportCallbackFailure();
                return "";
            }
        }

        private string WithShortcut(Control control, string hint)
        {
            string shortcut = ShortcutText(control);
            // Example: hint " Salve. " and shortcut "Atalho de salvar: Ctrl+S. …" join as "Salve.
            // Atalho de salvar: Ctrl+S. …"; a blank hint returns the shortcut alone, which may
            // also be empty.
            return string.IsNullOrWhiteSpace(hint) ? shortcut : hint.Trim() + (shortcut.Length > 0 ? " " + shortcut : "");
        }

        public string GetHint(Control control)
        {
            if (disposed || control == null || control.IsDisposed || control is HelpNotificationControl) return "";
            // Protected fields get only the fixed password text, ignoring registered hints,
            // providers, UseDefaultHints and shortcuts.
            if (GuidedHelpHints.Protected(control)) return GuidedHelpHints.Default(control);
            try
            {
                Func<Control, string> provider;
                // The nearest registered ancestor overrides HintProvider and the defaults, even
                // when its text is empty.
                for (Control current = control; current != null && !(current is Form); current = current.Parent)
                {
                    if (hints.TryGetValue(current, out provider))
                    {
                        string explicitHint = (provider(control) ?? "").Trim();
                        // Empty registered text silences the control completely, shortcut
                        // included.
                        return explicitHint.Length == 0 ? "" : WithShortcut(control, explicitHint);
                    }
                }
                // Order of precedence: a non-blank HintProvider result, then the built-in default
                // when UseDefaultHints is on. With defaults off the shortcut text can still be
                // announced alone.
                string custom = HintProvider == null ? "" : HintProvider(control);
                if (!string.IsNullOrWhiteSpace(custom)) return WithShortcut(control, custom);
                return WithShortcut(control, UseDefaultHints ? GuidedHelpHints.Default(control) : "");
            }
            catch (Exception)
            {
                ReportCallbackFailure();
                return "";
            }
        }

        public void RefreshHint()
        {
            if (disposed) return;
            // Clearing the last state makes Observe treat the current focus as new and queue its
            // hint again.
            lastFocus = null;
            lastContext = "";
            Observe(this, EventArgs.Empty);
        }

        public void CancelPendingHint()
        {
            delay.Stop();
            pendingFocus = null;
            pendingText = "";
        }

        public bool HandleKey(Keys keyData, bool repeat)
        {
            if (disposed) return false;
            Keys key = keyData & Keys.KeyCode;
            // A press of any Ctrl key cancels the queued hint, marks the current focus as seen so
            // it is not queued again, and interrupts speech. It returns false so the key still
            // reaches the application.
            if (IsControlKey(key))
            {
                CancelPendingHint();
                lastFocus = keyboard.FocusedControl();
                lastContext = Context(lastFocus);
                try { if (InterruptSpeech != null) InterruptSpeech(); }
                catch (Exception) { ReportCallbackFailure(); }
                return false;
            }
            // keyData keeps its modifier bits, so only a plain F4 matches; Shift+F4 or Ctrl+F4
            // passes through.
            if (keyData != Keys.F4) return false;
            // Auto-repeat of a held F4 is still swallowed but does not toggle again.
            if (!repeat) Toggle();
            return true;
        }

        private static bool IsControlKey(Keys key) { return key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey; }

        /// <summary>Alternativa local quando o gancho de teclado não está instalado.</summary>
        public bool PreFilterMessage(ref Message message)
        {
            // Used only when the hook is absent and a window of this process is in the foreground;
            // only the two listed message ids are examined, and all others pass through.
            if (disposed || keyboard.Installed || !keyboard.OwnForeground() || message.Msg != 0x0100 && message.Msg != 0x0104) return false;
            // WParam carries the key code; the current modifier state is added before HandleKey.
            Keys key = (Keys)message.WParam.ToInt32();
            if (!AutoHandleShortcuts && !IsControlKey(key)) return false;
            // Bit 30 of LParam (mask 0x40000000) is passed as the repeat flag. A true result
            // filters the message out.
            return HandleKey(key | Control.ModifierKeys, ((long)message.LParam & 0x40000000L) != 0L);
        }

        /// <summary>
        /// A fingerprint of what would be announced. A change in accessible name, list or combo
        /// selection index, or shortcut text re-announces the same control; for example "Cidade|2|"
        /// becoming "Cidade|3|" after a selection change.
        /// </summary>
        private string Context(Control control)
        {
            if (control == null) return "";
            ListBox list = control as ListBox;
            ComboBox combo = control as ComboBox;
            string selection = list != null ? list.SelectedIndex.ToString() : combo != null ? combo.SelectedIndex.ToString() : "";
            return (control.AccessibleName ?? "") + "|" + selection + "|" + ShortcutText(control);
        }

        private void Observe(object sender, EventArgs args)
        {
            if (disposed) return;
            // Attaches every top-level form with a handle on this thread, working from a snapshot
            // of OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(delegate(Form value) { return value.TopLevel && value.IsHandleCreated && !value.InvokeRequired; }).ToArray()) AttachForm(form);
            // The keys are copied before removal because changing a dictionary while enumerating
            // it throws.
            foreach (Control control in hints.Keys.Where(delegate(Control value) { return value.IsDisposed; }).ToArray()) hints.Remove(control);
            foreach (Control control in shortcuts.Keys.Where(delegate(Control value) { return value.IsDisposed; }).ToArray()) shortcuts.Remove(control);
            Control current = keyboard.FocusedControl();
            // Focus on a notification strip counts as no focus.
            if (current is HelpNotificationControl) current = null;
            string context = Context(current);
            // Nothing changed, so the 100 ms polls and Idle events do not restart the pause.
            if (current == lastFocus && context == lastContext) return;
            lastFocus = current;
            lastContext = context;
            // Any change cancels the queued hint, even when help is off or nothing new will be
            // queued.
            CancelPendingHint();
            if (!Options.Enabled || current == null || current.IsDisposed) return;
            // The text is computed now; DeliverHint computes it again and compares.
            pendingText = GetHint(current);
            if (pendingText.Length == 0) return;
            pendingFocus = current;
            // Options may be edited by the caller at any time, so the delay is clamped and
            // reapplied on every queue.
            Options.Normalize();
            delay.Interval = Options.DelayMilliseconds;
            // Start restarts the timer: if focus moves from A to B within 650 ms, A's hint is
            // cancelled and B waits the full 650 ms.
            delay.Start();
        }

        private void DeliverHint(object sender, EventArgs args)
        {
            // Stopping first means one delivery per Start.
            delay.Stop();
            Control expected = pendingFocus;
            string expectedText = pendingText;
            pendingFocus = null;
            pendingText = "";
            // The hint is dropped if help was turned off or focus moved away from that exact
            // control during the pause.
            if (disposed || !Options.Enabled || expected == null || expected.IsDisposed || keyboard.FocusedControl() != expected) return;
            // If the text changed while waiting, RefreshHint queues the new text with a fresh
            // pause instead of speaking stale text.
            if (GetHint(expected) != expectedText) { RefreshHint(); return; }
            // Hint deliveries are not mode changes, and each ends with a reminder of the F4
            // toggle.
            Emit(expectedText + " F4 desliga a ajuda guiada.", false, expected);
        }

        /// <summary>Cria uma tira invisível em cada janela monitorada, sem mudar o layout.</summary>
        public void AttachForm(Form form)
        {
            // One strip per form at most; forms of other threads and disposed forms are skipped.
            if (disposed || form == null || form.IsDisposed || form.InvokeRequired || notifications.ContainsKey(form)) return;
            HelpNotificationControl control = new HelpNotificationControl();
            notifications.Add(form, control);
            form.Controls.Add(control);
            // Sending it to the back keeps the 1x1 strip behind the form's other controls.
            control.SendToBack();
            // Only the dictionary entry needs cleanup here; the strip, as a child control, is
            // disposed with its form.
            form.Disposed += FormDisposed;
        }

        private void FormDisposed(object sender, EventArgs args)
        {
            Form form = sender as Form;
            if (form != null)
            {
                form.Disposed -= FormDisposed;
                notifications.Remove(form);
            }
        }

        private void Emit(string text, bool modeChange, Control target)
        {
            if (disposed || string.IsNullOrWhiteSpace(text)) return;
            // Truncated to 4000 characters before reaching any output.
            if (text.Length > 4000) text = text.Substring(0, 4000);
            HelpAnnouncement announcement = new HelpAnnouncement(text, modeChange, target);
            // falha no evento não impede UIA nem voz
            try { if (Announcement != null) Announcement(announcement); }
            catch (Exception) { ReportCallbackFailure(); }
            // Uses the target's form, else the active form, else the owner. A form without a strip
            // gets no UIA notification, but the event and speech outputs still run.
            Form form = target == null ? Form.ActiveForm ?? owner : target.FindForm() ?? owner;
            HelpNotificationControl control;
            // A blank ActivityId falls back to the default id.
            if (UseUiaNotifications && notifications.TryGetValue(form, out control)) control.Notify(text, modeChange, string.IsNullOrWhiteSpace(ActivityId) ? "AjudaGuiada.Context" : ActivityId);
            try { if (SpeechOutput != null) SpeechOutput(text, modeChange); }
            catch (Exception) { ReportCallbackFailure(); }
        }

        private void ReportCallbackFailure()
        {
            // Only the first failure is reported for the controller's lifetime; an exception
            // thrown by a Diagnostic handler is swallowed.
            if (callbackWarning) return;
            callbackWarning = true;
            try { if (Diagnostic != null) Diagnostic("Uma rotina de integração da ajuda guiada falhou. As demais funções continuam disponíveis."); }
            catch (Exception) { }
        }

        private void OwnerClosed(object sender, FormClosedEventArgs args) { Dispose(); }

        public void Dispose()
        {
            if (disposed) return;
            // Set first, so the disposed checks in the other methods stop any later work.
            disposed = true;
            CancelPendingHint();
            observer.Stop();
            observer.Dispose();
            delay.Dispose();
            keyboard.Dispose();
            Application.RemoveMessageFilter(this);
            Application.Idle -= Observe;
            owner.FormClosed -= OwnerClosed;
            // Iterates a snapshot; each strip is disposed explicitly and its form unsubscribed,
            // since the forms may outlive the controller.
            foreach (KeyValuePair<Form, HelpNotificationControl> pair in notifications.ToArray())
            {
                pair.Key.Disposed -= FormDisposed;
                pair.Value.Dispose();
            }
            notifications.Clear();
            hints.Clear();
            shortcuts.Clear();
            ShortcutProvider = null;
            SpeechOutput = null;
            InterruptSpeech = null;
        }
    }

    /// <summary>Indica se a plataforma atual é Windows NT.</summary>
    public static class HelpPlatform
    {
        public static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    }

    /// <summary>Gancho de teclado de baixo nível da thread que o cria; fora do Windows nada é instalado e as teclas chegam por PreFilterMessage.</summary>
    public sealed class HelpKeyboardHook : IDisposable
    {
        private delegate IntPtr HookProcedure(int code, IntPtr message, IntPtr data);

        private readonly Func<Keys, bool, bool> handler;
        /// <summary>
        /// Keeps the delegate referenced for as long as native code holds a pointer to it, so the
        /// garbage collector cannot collect it.
        /// </summary>
        private readonly HookProcedure procedure;
        /// <summary>
        /// Key codes currently down; a second key-down for a key already held is reported as a
        /// repeat.
        /// </summary>
        private readonly HashSet<Keys> held = new HashSet<Keys>();
        private readonly uint processId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        private IntPtr hook;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int hookId, HookProcedure procedure, IntPtr module, uint threadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        public HelpKeyboardHook(Func<Keys, bool, bool> handler)
        {
            this.handler = handler;
            procedure = Hook;
            if (!HelpPlatform.Windows) return;
            const int KeyboardLowLevel = 13;
            // Thread id 0 with this module's handle installs a system-wide low-level hook. If the
            // call fails or the DLL is missing, hook stays zero, Installed is false, and
            // PreFilterMessage takes over.
            try { hook = SetWindowsHookEx(KeyboardLowLevel, procedure, GetModuleHandle(null), 0); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public bool Installed { get { return hook != IntPtr.Zero; } }

        private IntPtr Hook(int code, IntPtr message, IntPtr data)
        {
            // Negative codes are only passed on to the next hook.
            if (code >= 0)
            {
                int kind = message.ToInt32();
                // The first field of the data structure is the virtual-key code; the modifiers
                // come from Control.ModifierKeys.
                Keys key = (Keys)Marshal.ReadInt32(data);
                // The first pair of message ids releases the key from held. The second pair, the
                // same ids PreFilterMessage accepts, counts as a press.
                if (kind == 0x0101 || kind == 0x0105) held.Remove(key);
                else if (kind == 0x0100 || kind == 0x0104)
                {
                    bool repeat = !held.Add(key);
                    // held is updated for every process, but the handler runs only while this
                    // process is in the foreground. Returning 1 swallows the key so no later hook
                    // or window sees it.
                    if (OwnForeground() && handler(key | Control.ModifierKeys, repeat)) return (IntPtr)1;
                }
            }
            return CallNextHookEx(hook, code, message, data);
        }

        /// <summary>Indica se uma janela deste processo tem o foco do teclado.</summary>
        public bool OwnForeground()
        {
            // Outside Windows, any focused form of this process counts as the foreground.
            if (!HelpPlatform.Windows) return FocusedControl() != null;
            uint process;
            GetWindowThreadProcessId(GetForegroundWindow(), out process);
            return process == processId;
        }

        /// <summary>Controle mais interno com o foco do teclado entre as janelas abertas deste processo, ou null.</summary>
        public Control FocusedControl()
        {
            // Takes the first open form of this thread that contains focus, then descends through
            // the child that contains focus down to the innermost one. It returns the form itself
            // when no child has focus, and null when no form has focus.
            Control current = Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form form) { return !form.IsDisposed && !form.InvokeRequired && form.ContainsFocus; });
            for (Control child = current; child != null; child = child.Controls.Cast<Control>().FirstOrDefault(delegate(Control value) { return value.ContainsFocus; })) current = child;
            return current;
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose harmless and makes Installed false.
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
    }

    /// <summary>IRawElementProviderSimple da UI Automation, implementado pelo provedor da tira de notificações.</summary>
    [ComImport]
    [Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHelpNotificationProvider
    {
        /// <summary>
        /// With ComImport and IUnknown layout, the members must stay in this order to match the
        /// native interface's vtable.
        /// </summary>
        int ProviderOptions { get; }
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetPatternProvider(int patternId);
        object GetPropertyValue(int propertyId);
        IHelpNotificationProvider HostRawElementProvider { get; }
    }

    /// <summary>Elemento de uma linha invisível, com comportamento e host de UIA.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class HelpNotificationProvider : IHelpNotificationProvider, IDisposable
    {
        private readonly Control control;
        private IHelpNotificationProvider host;

        [DllImport("uiautomationcore.dll", PreserveSig = true)]
        private static extern int UiaHostProviderFromHwnd(IntPtr window, out IntPtr provider);

        public HelpNotificationProvider(Control value) { control = value; }
        public int ProviderOptions { get { return 2; } }
        public object GetPatternProvider(int patternId) { return null; }
        /// <summary>
        /// Answers three sets of property ids with fixed values; every other id returns null.
        /// </summary>
        public object GetPropertyValue(int propertyId)
        {
            if (propertyId == 30005) return "Orientações de ajuda guiada";
            if (propertyId == 30003) return 50020; // Text
            if (propertyId == 30010 || propertyId == 30016 || propertyId == 30017) return true;
            return null;
        }

        public IHelpNotificationProvider HostRawElementProvider
        {
            get
            {
                IntPtr raw;
                // The host is looked up once, only after the handle exists; a failed lookup leaves
                // it null, and the lookup is tried again on the next read.
                if (host == null && HelpPlatform.Windows && !control.IsDisposed && control.IsHandleCreated
                    && UiaHostProviderFromHwnd(control.Handle, out raw) >= 0 && raw != IntPtr.Zero)
                {
                    // GetObjectForIUnknown holds its own reference, so the raw pointer is always
                    // released in finally.
                    try { host = (IHelpNotificationProvider)Marshal.GetObjectForIUnknown(raw); }
                    finally { Marshal.Release(raw); }
                }
                return host;
            }
        }

        public void Dispose()
        {
            // Releases the runtime wrapper for the host provider, if one was obtained.
            if (host != null && Marshal.IsComObject(host)) Marshal.ReleaseComObject(host);
            host = null;
        }
    }

    /// <summary>Controle estático de 1x1 que expõe o provedor de UIA e emite as notificações.</summary>
    public sealed class HelpNotificationControl : Control
    {
        private readonly HelpNotificationProvider provider;

        [DllImport("uiautomationcore.dll")]
        private static extern IntPtr UiaReturnRawElementProvider(IntPtr window, IntPtr wParam, IntPtr lParam, [MarshalAs(UnmanagedType.Interface)] IHelpNotificationProvider provider);
        [DllImport("uiautomationcore.dll", CharSet = CharSet.Unicode)]
        private static extern int UiaRaiseNotificationEvent([MarshalAs(UnmanagedType.Interface)] IHelpNotificationProvider provider, int kind, int processing, [MarshalAs(UnmanagedType.BStr)] string text, [MarshalAs(UnmanagedType.BStr)] string activity);

        public HelpNotificationControl()
        {
            // Not a tab stop, so keyboard navigation never lands on the strip.
            TabStop = false;
            Size = new System.Drawing.Size(1, 1);
            AccessibleName = "Orientações de ajuda guiada";
            AccessibleRole = AccessibleRole.StaticText;
            provider = new HelpNotificationProvider(this);
        }

        public bool Notify(string text, bool modeChange, string activityId)
        {
            // Returns false without calling UIA outside Windows, before the handle exists, or for
            // blank text.
            if (!HelpPlatform.Windows || IsDisposed || !IsHandleCreated || string.IsNullOrWhiteSpace(text)) return false;
            // Mode changes pass a different processing value from ordinary hints. The result is
            // true only for a non-negative HRESULT; a missing DLL, a missing entry point or a COM
            // error gives false.
            try { return UiaRaiseNotificationEvent(provider, 4, modeChange ? 3 : 4, text, activityId) >= 0; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (COMException) { return false; }
        }

        protected override void WndProc(ref Message message)
        {
            const int GetObject = 0x003D;
            const int UiaRootObjectId = -25;
            // Only the UIA root-object request is answered with the custom provider; if that call
            // fails, the message falls through to base handling.
            if (HelpPlatform.Windows && message.Msg == GetObject && (int)message.LParam.ToInt64() == UiaRootObjectId)
            {
                try { message.Result = UiaReturnRawElementProvider(Handle, message.WParam, message.LParam, provider); return; }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                catch (COMException) { }
            }
            base.WndProc(ref message);
        }

        protected override void Dispose(bool disposing)
        {
            // The provider is released only on the disposing path, before the base control is
            // disposed.
            if (disposing) provider.Dispose();
            base.Dispose(disposing);
        }
    }
}
