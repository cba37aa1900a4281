/*
 * Checks rules that need no shown window: how options start up and bound the pause, which default
 * hint each control type gets, and how shortcuts are named and described.
 */
using System.Windows.Forms;
using AjudaGuiada;
using Xunit;

namespace AjudaGuiada.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FirstUseDependsOnExistingSettingsAndPauseIsBounded()
        {
            GuidedHelpOptions fresh = new GuidedHelpOptions();
            // false means no saved settings existed, which turns help on; true for options never
            // initialized leaves it off.
            fresh.Initialize(false);
            Assert.True(fresh.Enabled);
            GuidedHelpOptions existing = new GuidedHelpOptions();
            existing.Initialize(true);
            Assert.False(existing.Enabled);
            GuidedHelpOptions chosen = new GuidedHelpOptions { Initialized = true, Enabled = true, DelayMilliseconds = 20 };
            // Options already initialized keep their Enabled choice, while the 20 ms pause is
            // raised to the 100 ms minimum.
            chosen.Initialize(true);
            Assert.True(chosen.Enabled);
            Assert.Equal(100, chosen.DelayMilliseconds);
            chosen.DelayMilliseconds = 9000;
            // 9000 is lowered to the 5000 ms maximum, so the pause always ends up between 100 and
            // 5000.
            chosen.Normalize();
            Assert.Equal(5000, chosen.DelayMilliseconds);
        }

        [Fact]
        public void DefaultHintFollowsControlType()
        {
            Assert.StartsWith("Espaço marca", GuidedHelpHints.Default(new CheckBox()));
            Assert.StartsWith("Setas escolhem", GuidedHelpHints.Default(new ComboBox()));
            Assert.StartsWith("Espaço ou Enter", GuidedHelpHints.Default(new Button()));
            Assert.StartsWith("Use as setas para escolher um item", GuidedHelpHints.Default(new ListView()));
            // A Label gets an empty string, meaning no default hint.
            Assert.Equal("", GuidedHelpHints.Default(new Label()));
            Assert.StartsWith("Este texto é somente leitura", GuidedHelpHints.Default(new TextBox { ReadOnly = true }));
            Assert.Contains("Tab insere uma tabulação", GuidedHelpHints.Default(new TextBox { Multiline = true, AcceptsTab = true }));
            Assert.StartsWith("Digite ou edite o texto. Tab segue", GuidedHelpHints.Default(new TextBox()));
            TextBox password = new TextBox { UseSystemPasswordChar = true };
            Label inside = new Label();
            password.Controls.Add(inside);
            // A control inside a password box counts as protected, just like the box itself.
            Assert.True(GuidedHelpHints.Protected(inside));
            // PasswordChar protects a text box as well as UseSystemPasswordChar does, while a
            // plain text box is not protected.
            Assert.StartsWith("Este campo é protegido", GuidedHelpHints.Default(new TextBox { PasswordChar = '*' }));
            Assert.False(GuidedHelpHints.Protected(new TextBox()));
        }

        [Fact]
        public void ShortcutTextNamesKeysAndScope()
        {
            // Modifiers are named in the order Ctrl, Alt, Shift, and D5 is spoken as the bare
            // digit 5.
            Assert.Equal("Ctrl+Alt+Shift+5", GuidedHelpShortcut.KeyName(Keys.Control | Keys.Alt | Keys.Shift | Keys.D5));
            // Number pad digits get a suffix that tells them apart from the top-row digits.
            Assert.Equal("Ctrl+3 do teclado numérico", GuidedHelpShortcut.KeyName(Keys.Control | Keys.NumPad3));
            Assert.Equal("Alt+Seta para baixo", GuidedHelpShortcut.KeyName(Keys.Alt | Keys.Down));
            Assert.Equal("Sem atalho", GuidedHelpShortcut.KeyName(Keys.None));
            // With a null action and Keys.None, Describe returns the no-shortcut sentence instead
            // of naming a key.
            Assert.Equal("Não há atalho atribuído a esta ação.", new GuidedHelpShortcut(null, Keys.None, false).Describe());
            Assert.Equal("Atalho de gravar: Ctrl+S. Global, funciona também fora do aplicativo.", new GuidedHelpShortcut("gravar", Keys.Control | Keys.S, true).Describe());
            // A shortcut that is not global is described as local to the application window.
            Assert.EndsWith("Local, funciona na janela do aplicativo.", new GuidedHelpShortcut("abrir", Keys.F5, false).Describe());
        }
    }
}
