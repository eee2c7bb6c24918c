using System;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    static class Program
    {
        private const string MutexName = "BridaVia_SingleInstance";

        private static Mutex _mutex;
        private static bool _ownsMutex;

        /// <summary>Menedżer aktualizacji.</summary>
        public static UpdateManager Updates { get; private set; }

        [STAThread]
        static void Main(string[] args)
        {
            // Uruchomienie po aktualizacji: argument "--po-aktualizacji" i poprzednia wersja.
            // Stara instancja może jeszcze chwilę trzymać zamek, więc czekamy na niego dłużej.
            bool afterUpdate = args.Length > 0 && args[0] == UpdateManager.UpdatedArg;
            string updatedFrom = afterUpdate && args.Length > 1 ? args[1] : "";

            _mutex = new Mutex(false, MutexName);

            // A normal start gives up at once if another instance holds the mutex; after an update
            // it waits up to 30 s for the old process to exit.
            if (!AcquireSingleInstance(afterUpdate ? 30000 : 0))
            {
                // Po aktualizacji kończymy po cichu
                if (!afterUpdate)
                    MessageBox.Show("BridaVia już działa - ikona planety przy zegarze.",
                                    "BridaVia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Run(afterUpdate, updatedFrom);
            }
            finally
            {
                ReleaseSingleInstance();
            }
        }

        private static void Run(bool afterUpdate, string previousVersion)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Nowsze wersje TLS dla połączeń aktualizatora.
            Updater.EnableModernTls();

            bool firstRun = !Config.Exists;
            Config config = Config.Load();
            // Saving right after loading writes the file on first run and stores any defaults Load
            // filled in.
            config.Save();

            PrintHistory.Init(config);

            if (firstRun)
            {
                using (SettingsForm form = new SettingsForm(config))
                    form.ShowDialog();
            }

            HttpServer server = new HttpServer(config);
            // Po aktualizacji stara instancja może jeszcze przez chwilę trzymać port.
            if (!StartServer(server, config, afterUpdate))
                return;

            using (TrayIcon tray = new TrayIcon(config, server))
            using (UpdateManager updates = new UpdateManager(config, server, SynchronizationContext.Current))
            {
                Updates = updates;
                tray.AttachUpdates(updates);

                if (afterUpdate)
                {
                    // Odświeżenie wpisu autostartu na ścieżkę nowej wersji
                    if (SettingsForm.IsAutostartEnabled())
                        SettingsForm.SetAutostart(true);
                    PrintService.LogUpdate(HistoryEntry.StatusOk,
                        previousVersion + " \u2192 " + Updater.CurrentVersionText, "Zainstalowano nową wersję");
                    tray.ShowInfo("Zaktualizowano do wersji " + Updater.CurrentVersionText);
                }

                // Warmup runs on a pool thread so the tray appears without waiting for the PDF
                // engine.
                ThreadPool.QueueUserWorkItem(delegate { PrintService.Warmup(config); });
                updates.Start();
                Application.Run();
            }

            // Reached after Application.Run returns and the tray and updater are disposed.
            server.Stop();
        }

        /// <summary>
        /// Uruchamia serwer HTTP. Po aktualizacji ponawia próby co pół sekundy przez 20 s,
        /// aż stara instancja zwolni port.
        /// Zwraca true gdy usługa wystartowała, false (po komunikacie do usera) gdy port pozostał zajęty.
        /// </summary>
        private static bool StartServer(HttpServer server, Config config, bool afterUpdate)
        {
            // Without an update the deadline is already past, so the first failure goes straight
            // to the error message.
            DateTime deadline = DateTime.UtcNow.AddSeconds(afterUpdate ? 20 : 0);
            while (true)
            {
                try
                {
                    server.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    if (DateTime.UtcNow < deadline)
                    {
                        // Retries every 500 ms until 20 s have passed, about 40 attempts.
                        Thread.Sleep(500);
                        continue;
                    }
                    MessageBox.Show("Nie udało się uruchomić nasłuchu na porcie " + config.Port + ":\r\n" +
                                    ex.Message + "\r\n\r\nPrawdopodobnie port jest zajęty przez inny program. " +
                                    "Zmień go w pliku:\r\n" + Config.FilePath, "BridaVia",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Czeka do 30 s na zamek pojedynczej instancji.
        /// Trzymany zamek zwalnia <see cref="ReleaseSingleInstance"/>.
        /// </summary>
        public static bool AcquireSingleInstance()
        {
            return AcquireSingleInstance(30000);
        }

        private static bool AcquireSingleInstance(int timeoutMs)
        {
            // Re-entry is allowed: a process that already owns the mutex does not wait on it
            // again.
            if (_ownsMutex) return true;
            try { _ownsMutex = _mutex.WaitOne(timeoutMs); }
            catch (AbandonedMutexException) { _ownsMutex = true; }  // poprzednik zakończył się bez zwolnienia zamka - przejmujemy go
            return _ownsMutex;
        }

        public static void ReleaseSingleInstance()
        {
            if (!_ownsMutex) return;
            // ReleaseMutex must run on the thread that acquired it; a failure is ignored and
            // ownership is cleared anyway.
            try { _mutex.ReleaseMutex(); }
            catch { }
            _ownsMutex = false;
        }
    }
}
