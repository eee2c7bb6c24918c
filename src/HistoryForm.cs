using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    /// <summary>
    /// Okno historii wydruków: lista zdarzeń (najnowsze u góry), filtr typu, ponowny wydruk
    /// zapisanego pliku i czyszczenie historii. Odświeża się samo przy każdym nowym wpisie.
    /// </summary>
    public class HistoryForm : Form
    {
        private const string AllTypes = "Wszystkie typy";

        private static HistoryForm _open;

        private readonly Config _config;
        private readonly ListView _list = new ListView();
        private readonly ComboBox _filter = new ComboBox();
        private readonly Button _reprint = new Button();
        private readonly Action _onChanged;

        /// <summary>Otwiera okno albo przywołuje już otwarte.</summary>
        public static void ShowWindow(Config config)
        {
            if (_open == null)
            {
                _open = new HistoryForm(config);
                _open.Show();
                return;
            }
            if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
            _open.Activate();
        }

        public HistoryForm(Config config)
        {
            _config = config;
            Text = "BridaVia - historia wydruków";
            ClientSize = new Size(900, 450);
            StartPosition = FormStartPosition.CenterScreen;

            _filter.Name = "filter";
            _filter.DropDownStyle = ComboBoxStyle.DropDownList;
            _filter.SetBounds(10, 10, 160, 24);
            _filter.Items.Add(AllTypes);
            _filter.SelectedIndex = 0;
            _filter.SelectedIndexChanged += delegate { RefreshList(); };
            Controls.Add(_filter);

            _reprint.Name = "reprint";
            _reprint.Text = "Drukuj ponownie";
            _reprint.SetBounds(180, 9, 130, 26);
            _reprint.Enabled = false;
            _reprint.Click += OnReprint;
            Controls.Add(_reprint);

            Button clear = new Button();
            clear.Name = "clear";
            clear.Text = "Wyczyść historię";
            clear.SetBounds(320, 9, 130, 26);
            clear.Click += OnClear;
            Controls.Add(clear);

            _list.Name = "list";
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.SetBounds(10, 45, 880, 395);
            _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            string[] columns = { "Czas", "Status", "Typ", "Drukarka", "Źródło", "Nazwa", "Kopie", "Strony", "Czas [ms]", "Komunikat" };
            int[] widths = { 125, 80, 80, 100, 110, 120, 45, 50, 65, 400 };
            for (int i = 0; i < columns.Length; i++) _list.Columns.Add(columns[i], widths[i]);
            _list.SelectedIndexChanged += delegate { _reprint.Enabled = Selected != null && Selected.HasFile; };
            Controls.Add(_list);

            // Wpisy przychodzą z wątków serwera - odświeżenie idzie do wątku okna.
            _onChanged = delegate
            {
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)RefreshList); }
                catch (InvalidOperationException) { }  // okno właśnie się zamyka
            };
            PrintHistory.Changed += _onChanged;
            RefreshList();
        }

        private HistoryEntry Selected
        {
            get { return _list.SelectedItems.Count == 1 ? (HistoryEntry)_list.SelectedItems[0].Tag : null; }
        }

        private void RefreshList()
        {
            List<HistoryEntry> entries = PrintHistory.Snapshot();
            entries.Reverse();
            foreach (HistoryEntry e in entries)
                if (!_filter.Items.Contains(e.BaseType)) _filter.Items.Add(e.BaseType);
            string type = _filter.SelectedItem as string;

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (HistoryEntry e in entries)
            {
                if (type != AllTypes && e.BaseType != type) continue;
                ListViewItem item = new ListViewItem(new[]
                {
                    e.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), e.Status, e.Type,
                    e.Printer, e.Origin, e.Name, e.Copies.ToString(), e.Pages.ToString(),
                    e.DurationMs.ToString(), e.Message
                });
                item.Tag = e;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _reprint.Enabled = false;
        }

        private void OnReprint(object sender, EventArgs e)
        {
            HistoryEntry entry = Selected;
            if (entry == null || !entry.HasFile) return;
            byte[] data = File.ReadAllBytes(entry.File);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    PrintService.Print(_config, entry.BaseType, data, entry.Printer, entry.Copies, entry.Name, "panel");
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            MessageBox.Show(this, "Ponowny wydruk nie powiódł się:\r\n" + ex.Message, "BridaVia",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                }
            });
        }

        private void OnClear(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Usunąć całą historię wydruków i zapisane pliki?", "BridaVia",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                PrintHistory.Clear();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            PrintHistory.Changed -= _onChanged;
            if (_open == this) _open = null;
            base.OnFormClosed(e);
        }
    }
}
