using System;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    // The client's settings job through its real form: Exit saves them, the next start loads them and
    // Restore Defaults puts the defaults back. Mono keeps the registry under $HOME/.mono/registry.
    public class ClientSettingsTests
    {
        internal static T Control<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        internal static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void ExitSavesTheSettingsAndRestoreDefaultsPutsTheDefaultsBack()
        {
            // test.runsettings gives the tests a home of their own, so this is not the user's registry.
            Assert.Equal("/tmp/security-tests-home", Environment.GetEnvironmentVariable("HOME"));
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Secure Soft", false);
            using (Form first = new global::TimeStampClient.TimeStampClient())
            {
                Control<TextBox>(first, "textBoxTsaUrl").Text = "http://127.0.0.1:1/get.aspx";
                Control<CheckBox>(first, "checkBoxRequiresAuthentication").Checked = true;
                Control<TextBox>(first, "textBoxUsername").Text = "alice";
                Control<TextBox>(first, "textBoxPassword").Text = "secret";
                Control<CheckBox>(first, "checkBoxIncludeNonce").Checked = true;
                Control<ComboBox>(first, "comboBoxHashAlgorithm").SelectedIndex = 2;
                Click(first, "buttonQuit_Click");
                // Exit asks the message loop to end; let that request go so later dialogs run.
                Application.DoEvents();
            }
            // The password is not kept as plain text.
            Assert.NotEqual("secret", Registry.CurrentUser.OpenSubKey("Software\\Secure Soft\\RalraLin").GetValue("Password"));

            using (Form second = new global::TimeStampClient.TimeStampClient())
            {
                Assert.Equal("http://127.0.0.1:1/get.aspx", Control<TextBox>(second, "textBoxTsaUrl").Text);
                Assert.True(Control<CheckBox>(second, "checkBoxRequiresAuthentication").Checked);
                Assert.Equal("alice", Control<TextBox>(second, "textBoxUsername").Text);
                Assert.Equal("secret", Control<TextBox>(second, "textBoxPassword").Text);
                Assert.True(Control<CheckBox>(second, "checkBoxIncludeNonce").Checked);
                Assert.Equal(2, Control<ComboBox>(second, "comboBoxHashAlgorithm").SelectedIndex);

                Click(second, "buttonRestoreDefaults_Click");
                global::TimeStampClient.TSAClientSettings defaults = new global::TimeStampClient.TSAClientSettings();
                Assert.Equal(defaults.TsaUrl, Control<TextBox>(second, "textBoxTsaUrl").Text);
                Assert.False(Control<CheckBox>(second, "checkBoxRequiresAuthentication").Checked);
                Assert.Equal(string.Empty, Control<TextBox>(second, "textBoxUsername").Text);
                Assert.False(Control<CheckBox>(second, "checkBoxIncludeNonce").Checked);
                Assert.Equal(0, Control<ComboBox>(second, "comboBoxHashAlgorithm").SelectedIndex);
            }
        }
    }
}
