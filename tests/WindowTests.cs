using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BridaVia.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Searches nested controls and requires exactly one match by name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void SettingsOkStoresTheChoicesAndTheAutostartEntry()
        {
            Config config = Stand.Fresh();
            using (SettingsForm form = new SettingsForm(config))
            {
                form.Show();
                Find<ComboBox>(form, "printer").SelectedItem = Stand.Office;
                Find<CheckBox>(form, "saveFiles").Checked = false;
                Find<NumericUpDown>(form, "keepDays").Value = 3;
                Find<CheckBox>(form, "autostart").Checked = true;
                // OK writes config.ini, updates PrintHistory.SaveFiles at once, and writes the Run
                // entry as the quoted executable path.
                Find<Button>(form, "ok").PerformClick();
            }
            Config saved = Config.Load();
            Assert.Equal(Stand.Office, saved.Printer);
            Assert.False(saved.HistorySaveFiles);
            Assert.Equal(3, saved.HistoryKeepDays);
            Assert.False(PrintHistory.SaveFiles);
            using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("BridaVia"));

            using (SettingsForm again = new SettingsForm(saved))
            {
                again.Show();
                Assert.Equal(Stand.Office, Find<ComboBox>(again, "printer").SelectedItem);
                // Unchecking autostart and pressing OK removes the Run entry.
                Find<CheckBox>(again, "autostart").Checked = false;
                Find<Button>(again, "ok").PerformClick();
            }
            Assert.False(SettingsForm.IsAutostartEnabled());
        }

        [Fact]
        public void SettingsCancelChangesNothing()
        {
            Config config = Stand.Fresh();
            string before = File.ReadAllText(Config.FilePath);
            using (SettingsForm form = new SettingsForm(config))
            {
                form.Show();
                Find<ComboBox>(form, "printer").SelectedItem = Stand.Office;
                Find<CheckBox>(form, "autostart").Checked = true;
                // Cancel must leave config.ini byte for byte, the Config object and the registry
                // unchanged.
                Find<Button>(form, "cancel").PerformClick();
            }
            Assert.Equal(before, File.ReadAllText(Config.FilePath));
            Assert.Equal("", config.Printer);
            Assert.False(SettingsForm.IsAutostartEnabled());
        }

        [Fact]
        public void TestButtonPrintsOnTheChosenPrinterOrShowsWhyNot()
        {
            Config config = Stand.Fresh();
            using (SettingsForm form = new SettingsForm(config))
            {
                form.Show();
                Label result = Find<Label>(form, "testResult");
                Find<ComboBox>(form, "printer").SelectedItem = Stand.Office;
                Find<Button>(form, "test").PerformClick();
                // The test print runs in the background, so the test waits on the label. Both
                // attempts are logged as TEST, one OK and one BŁĄD.
                Stand.WaitUntil(() => result.Text.StartsWith("Strona testowa wysłana do drukarki Biurowa"));

                config.PdfHelperPath = "";
                Find<Button>(form, "test").PerformClick();
                Stand.WaitUntil(() => result.Text.StartsWith("Wydruk testowy nie powiódł się"));
                Assert.Contains("PdfHelperPath", result.Text);
            }
            Assert.Contains("%%Pages: 1", Stand.PrintedText(Stand.Office));
            Assert.Equal(new[] { "TEST OK", "TEST BŁĄD" }, PrintHistory.Snapshot().Select(e => e.Type + " " + e.Status));
        }

        [Fact]
        public void HistoryWindowFollowsFiltersReprintsAndClears()
        {
            Config config = Stand.Fresh();
            byte[] zpl = Encoding.ASCII.GetBytes("^XA^FDponownie^FS^XZ");
            PrintService.Print(config, "zpl", zpl, null, 1, "etykieta", "sklep");
            // A start that cannot read historia.log leaves the file as it is for the next start.
            using (new FileStream(PrintHistory.LogPath, FileMode.Open, FileAccess.Read, FileShare.Write))
                PrintHistory.Init(config);
            // The second Init can read the log and loads the one entry written above.
            PrintHistory.Init(config);
            using (HistoryForm form = new HistoryForm(config))
            {
                form.Show();
                ListView list = Find<ListView>(form, "list");
                Button reprint = Find<Button>(form, "reprint");
                Assert.Single(list.Items);

                PrintService.Print(config, "pdf", File.ReadAllBytes("two-pages.pdf"), Stand.Office, 1, "dwie", "sklep");
                // The window must pick up a new print by itself. The newest entry is shown first.
                Stand.WaitUntil(() => list.Items.Count == 2);
                Find<ComboBox>(form, "filter").SelectedItem = "PDF";
                Assert.Equal(new[] { "dwie" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[5].Text));
                Find<ComboBox>(form, "filter").SelectedIndex = 0;

                list.Items[1].Selected = true;
                // Items[1] is the first ZPL job. Its reprint is logged with origin "panel" and
                // sends the same bytes again.
                reprint.PerformClick();
                Stand.WaitUntil(() => list.Items.Count == 3);
                Assert.Equal("panel", list.Items[0].SubItems[4].Text);
                Assert.Equal(zpl.Concat(zpl).ToArray(), Stand.Printed(Stand.Label));

                // Items[2] is the oldest entry. Once its saved file is gone, Reprint must stay
                // disabled.
                File.Delete(((HistoryEntry)list.Items[2].Tag).File);
                list.Items[2].Selected = true;
                Assert.False(reprint.Enabled);

                PrintHistory.Clear();
                Stand.WaitUntil(() => list.Items.Count == 0);
                // Clear empties the window and deletes historia.log.
                Assert.False(File.Exists(PrintHistory.LogPath));
            }
        }

        [Fact]
        public void TrayInstallsTheWindowsFormsContextForTheUpdater()
        {
            Config config = Stand.Fresh();
            // Clearing the context first makes sure the assertion proves that the TrayIcon
            // constructor installs it.
            SynchronizationContext.SetSynchronizationContext(null);
            using (new TrayIcon(config, new HttpServer(config)))
                Assert.IsType<WindowsFormsSynchronizationContext>(SynchronizationContext.Current);
        }
    }
}
