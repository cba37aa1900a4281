/*
 * Builds a small registration form with six labelled controls, attaches a guided help controller
 * to it and prints everything the controller would speak to the console. Options are read from a
 * key=value file beside the executable before the controller is built, and SaveOptions is handed
 * over as the callback that writes them back. The controller's Startup runs from the form's Shown
 * event, after the window has appeared.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AjudaGuiada;

namespace AjudaGuiada.Example
{
    /// <summary>Programa hospedeiro de exemplo: cada linha escrita é o que um leitor de tela receberia.</summary>
    public static class Program
    {
        /// <summary>
        /// The settings file is resolved against the executable's base directory, not the current
        /// working directory, so launching from elsewhere still finds it.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ajudaguiada.ini");

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Form form = new Form { Text = "Cadastro - ajuda guiada", Width = 360, Height = 300 };
            TextBox name = new TextBox();
            Button save = new Button { Text = "&Gravar" };
            save.Click += delegate { Console.WriteLine("[cadastro gravado]"); };
            ComboBox state = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            state.Items.AddRange(new object[] { "Bahia", "Minas Gerais", "São Paulo" });
            // rows and labels are parallel arrays, so entry i of one belongs to entry i of the
            // other; labels must be at least as long as rows or the loop throws
            // IndexOutOfRangeException.
            Control[] rows = { name, new TextBox { UseSystemPasswordChar = true }, new NumericUpDown(), state, new CheckBox { Text = "Receber avisos" }, save };
            string[] labels = { "Nome", "Senha", "Idade", "Estado", "", "" };
            for (int index = 0; index < rows.Length; index++)
            {
                // Labels sit 2 pixels lower than their controls, so at index 3 the label is at 108
                // and the combo box at 106.
                form.Controls.Add(new Label { Text = labels[index], Left = 10, Top = 12 + index * 32, Width = 80 });
                // An empty label falls back to the control's own Text, so the check box is named
                // "Receber avisos" and the button "&Gravar".
                rows[index].AccessibleName = labels[index].Length > 0 ? labels[index] : rows[index].Text;
                rows[index].SetBounds(100, 10 + index * 32, 220, 24);
                form.Controls.Add(rows[index]);
            }

            GuidedHelpController help = new GuidedHelpController(form, LoadOptions(), SaveOptions);
            help.SetHint(name, "Digite o nome completo.");
            // Alt+G matches the mnemonic in "&Gravar", and false registers it as a local shortcut,
            // which the tests show is described as working only in the application window.
            help.SetShortcut(save, Keys.Alt | Keys.G, false, "gravar");
            help.SpeechOutput = delegate(string text, bool modeChange) { Console.WriteLine(text); };
            help.InterruptSpeech = delegate { Console.WriteLine("[fala interrompida]"); };
            form.Shown += delegate { help.Startup(); };
            Application.Run(form);
        }

        /// <summary>Lê as opções gravadas, quando o arquivo existe.</summary>
        private static GuidedHelpOptions LoadOptions()
        {
            GuidedHelpOptions options = new GuidedHelpOptions();
            // With no file, the defaults from the constructor are returned unchanged.
            if (!File.Exists(SettingsPath)) return options;
            foreach (string line in File.ReadAllLines(SettingsPath))
            {
                // The split limit of 2 keeps any later '=' inside the value; lines without '=' are
                // skipped and unknown keys are ignored, but a malformed bool or int value throws
                // out of LoadOptions.
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length != 2) continue;
                if (pair[0] == "Initialized") options.Initialized = bool.Parse(pair[1]);
                else if (pair[0] == "Enabled") options.Enabled = bool.Parse(pair[1]);
                else if (pair[0] == "DelayMilliseconds") options.DelayMilliseconds = int.Parse(pair[1]);
            }
            return options;
        }

        private static void SaveOptions(GuidedHelpOptions options)
        {
            // Booleans concatenate as "True" or "False", which bool.Parse reads back, and the
            // whole file is rewritten on each save.
            File.WriteAllLines(SettingsPath, new[] { "Initialized=" + options.Initialized, "Enabled=" + options.Enabled, "DelayMilliseconds=" + options.DelayMilliseconds });
        }
    }
}
