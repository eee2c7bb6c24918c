/*
 * Puts an icon in the notification area and gives it a context menu that opens the print history,
 * the settings, an update check or exits the application; it also shows balloon tips.
 * AttachUpdates subscribes to the update manager's Message event. OnUpdateMessage shows each
 * message as a balloon and records whether that balloon offers a new version, and clicking such a
 * balloon calls InstallPending. Until AttachUpdates runs, _updates is null and the update actions
 * do nothing. Dispose removes the subscription and the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BridaVia
{
    /// <summary>
    /// Ikona przy zegarze z menu: historia wydruków, ustawienia, aktualizacje, zakończenie.
    /// Pokazuje też dymki z komunikatami aktualizatora.
    /// </summary>
    public class TrayIcon : IDisposable
    {
        private readonly Config _config;
        private readonly ContextMenuStrip _menu;
        private readonly NotifyIcon _icon;
        /// <summary>
        /// Null until AttachUpdates runs, so each handler that uses it checks for null first.
        /// </summary>
        private UpdateManager _updates;
        /// <summary>
        /// Non-null only while the settings dialog is open, so a second request brings that dialog
        /// forward instead of opening another.
        /// </summary>
        private SettingsForm _settings;
        /// <summary>
        /// Describes only the latest balloon: ShowInfo clears it, so clicking a plain info balloon
        /// installs nothing.
        /// </summary>
        private bool _balloonOffersInstall;

        public TrayIcon(Config config, HttpServer server)
        {
            _config = config;
            // ContextMenuStrip to kontrolka - jej utworzenie instaluje kontekst synchronizacji Windows Forms.
            _menu = new ContextMenuStrip();
            _menu.Items.Add("Historia wydruków", null, delegate { HistoryForm.ShowWindow(_config); });
            _menu.Items.Add("Ustawienia", null, delegate { ShowSettings(); });
            _menu.Items.Add("Sprawdź aktualizacje", null, delegate { if (_updates != null) _updates.CheckNow(); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Zakończ", null, delegate { Application.Exit(); });

            _icon = new NotifyIcon();
            // Program nie ma własnej grafiki - pusta ikona w zastępstwie.
            using (Bitmap blank = new Bitmap(16, 16)) _icon.Icon = Icon.FromHandle(blank.GetHicon());
            _icon.Text = "BridaVia - " + server.Address;
            _icon.ContextMenuStrip = _menu;
            _icon.DoubleClick += delegate { HistoryForm.ShowWindow(_config); };
            _icon.BalloonTipClicked += OnBalloonClicked;
            _icon.Visible = true;
        }

        public void AttachUpdates(UpdateManager updates)
        {
            _updates = updates;
            updates.Message += OnUpdateMessage;
        }

        public void ShowInfo(string text)
        {
            _balloonOffersInstall = false;
            _icon.ShowBalloonTip(5000, "BridaVia", text, ToolTipIcon.Info);
        }

        private void OnUpdateMessage(string text, bool attention)
        {
            // Tylko dymek z ofertą nowej wersji instaluje ją po kliknięciu.
            _balloonOffersInstall = text.StartsWith("Dostępna jest wersja", StringComparison.Ordinal);
            _icon.ShowBalloonTip(5000, "BridaVia", text, attention ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        private void OnBalloonClicked(object sender, EventArgs e)
        {
            // Both conditions are required: the balloon must have been an offer, and an update
            // manager must be attached.
            if (_balloonOffersInstall && _updates != null) _updates.InstallPending();
        }

        private void ShowSettings()
        {
            if (_settings != null)
            {
                _settings.Activate();
                return;
            }
            _settings = new SettingsForm(_config);
            try
            {
                // ShowDialog blocks until the dialog closes. The finally block disposes the dialog
                // and clears the field even if it throws, so the next request builds a fresh one.
                _settings.ShowDialog();
            }
            finally
            {
                _settings.Dispose();
                _settings = null;
            }
        }

        public void Dispose()
        {
            // Unsubscribing stops the update manager from reaching a disposed icon.
            if (_updates != null) _updates.Message -= OnUpdateMessage;
            // Hiding the icon first takes it out of the notification area before the NotifyIcon is
            // disposed.
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
        }
    }
}
