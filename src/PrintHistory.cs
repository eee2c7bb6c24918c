using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BridaVia
{
    /// <summary>
    /// Jedno wydrukowanie (albo próba wydrukowania) zapisane w historii.
    /// </summary>
    public class HistoryEntry
    {
        public const string StatusOk = "OK";
        public const string StatusError = "BŁĄD";
        public const string StatusRejected = "ODRZUCONO";

        public DateTime Time = DateTime.Now;
        public string Status = "";        // OK / BŁĄD / ODRZUCONO
        public string Type = "";          // ZPL / PDF / RAW / TEST
        public string Printer = "";
        public string Origin = "";        // host adres albo "panel", "test", "aktualizacja"
        public string Name = "";          // etykieta "job" z adresu albo nazwa dokumentu
        public long Bytes;
        public int Copies = 1;
        public int Pages;                 // tylko PDF
        public long DurationMs;           // sam wydruk (render + spool)
        public string File = "";          // ścieżka do zapisanego pliku albo pusta
        public string Message = "";       // komunikat błędu / doprecyzowanie odrzucenia

        /// <summary>Czy zapisany plik zlecenia nadal istnieje (do ponownego wydruku).
        /// Plik może nie być zapisany albo mógł zostać już usunięty przez retencję.</summary>
        public bool HasFile
        {
            // Checks the disk each time, because retention in Cleanup may remove the file while
            // the entry stays in the list.
            get { return !String.IsNullOrEmpty(File) && System.IO.File.Exists(File); }
        }

        /// <summary>"PDF (auto)" -> "PDF" (filtrowanie historii po typie).</summary>
        public string BaseType
        {
            get
            {
                // Type may carry a suffix after a space, e.g. "ZPL (auto)" gives "ZPL".
                return (Type ?? "").Split(' ')[0];
            }
        }

        public string ToLine()
        {
            string[] f = new string[]
            {
                Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Status, Type, Printer, Origin, Name,
                Bytes.ToString(CultureInfo.InvariantCulture),
                Copies.ToString(CultureInfo.InvariantCulture),
                Pages.ToString(CultureInfo.InvariantCulture),
                DurationMs.ToString(CultureInfo.InvariantCulture),
                File, Message
            };
            // Tabs and line breaks inside values would break the one-line, tab-separated format
            // read by FromLine, so they become spaces.
            for (int i = 0; i < f.Length; i++) f[i] = Clean(f[i]);
            return String.Join("\t", f);
        }

        public static HistoryEntry FromLine(string line)
        {
            if (String.IsNullOrEmpty(line)) return null;
            string[] f = line.Split('\t');
            // Lines with fewer than 12 fields, or with an unreadable time, are skipped; extra
            // fields are ignored.
            if (f.Length < 12) return null;

            HistoryEntry e = new HistoryEntry();
            DateTime time;
            if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss",
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return null;
            e.Time = time;
            e.Status = f[1];
            e.Type = f[2];
            e.Printer = f[3];
            e.Origin = f[4];
            e.Name = f[5];
            // Numbers that fail to parse are left as 0, including Copies, which then reads back as
            // 0 rather than 1.
            Int64.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Bytes);
            Int32.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Copies);
            Int32.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Pages);
            Int64.TryParse(f[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.DurationMs);
            e.File = f[10];
            e.Message = f[11];
            return e;
        }

        private static string Clean(string s)
        {
            if (s == null) return "";
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    /// <summary>
    /// Dziennik wydruków (historia.log): jeden wiersz na zdarzenie,
    /// opcjonalnie z kopią wysłanego pliku do ponownego wydruku.
    /// </summary>
    public static class PrintHistory
    {
        private static readonly object Sync = new object();
        private static readonly List<HistoryEntry> Entries = new List<HistoryEntry>();

        // historia.log zapisujemy w UTF-8 bez BOM.
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // Ustawienia przepisywane z Config (Apply).
        public static bool SaveFiles = true;
        public static int KeepDays = 7;

        private const int MaxEntries = 1000;
        private const int MaxFiles = 500;

        /// <summary>Każdy nowy wpis robi odświeżenie listy (jeśli okno jest otwarte).</summary>
        public static event Action Changed;

        public static string LogPath
        {
            get { return Path.Combine(Config.Folder, "historia.log"); }
        }

        public static string FilesFolder
        {
            get { return Path.Combine(Config.Folder, "historia"); }
        }

        /// <summary>Przeczytanie dziennika z przeszłości i przycinka plików po ostatnich dniach.</summary>
        public static void Init(Config config)
        {
            Apply(config);
            lock (Sync)
            {
                Entries.Clear();
                _logRead = false;
                try
                {
                    if (File.Exists(LogPath))
                    {
                        foreach (string line in File.ReadAllLines(LogPath, Utf8))
                        {
                            HistoryEntry e = HistoryEntry.FromLine(line);
                            if (e != null) Entries.Add(e);
                        }
                    }
                    _logRead = true;
                }
                catch { }
                // Only the newest MaxEntries lines are kept; the oldest are dropped from the start
                // of the list.
                if (Entries.Count > MaxEntries)
                    Entries.RemoveRange(0, Entries.Count - MaxEntries);
                // The log file is rewritten from the trimmed list, so it also shrinks to at most
                // MaxEntries lines and loses unreadable lines; a log that could not be read is
                // left as it is (Rewrite skips it).
                Rewrite();
            }
            Cleanup();
        }

        public static void Apply(Config config)
        {
            SaveFiles = config.HistorySaveFiles;
            // KeepDays is at least 1, so a zero or negative setting cannot make Cleanup delete the
            // files just saved.
            KeepDays = Math.Max(1, config.HistoryKeepDays);
        }

        /// <summary>Kopia wysyłanej etykiety (ZPL/PDF) na dysk - do reprintu.
        /// Zwraca ścieżkę pliku albo pusty tekst, gdy zapis jest wyłączony lub nie powiódł się.</summary>
        public static string StoreFile(byte[] data, string extension)
        {
            if (!SaveFiles || data == null) return "";
            try
            {
                Directory.CreateDirectory(FilesFolder);
                string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) +
                              "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + extension;
                string path = Path.Combine(FilesFolder, name);
                File.WriteAllBytes(path, data);
                return path;
            }
            catch
            {
                return "";
            }
        }

        public static void Add(HistoryEntry entry)
        {
            bool maintenance = false;
            lock (Sync)
            {
                Entries.Add(entry);
                try
                {
                    Directory.CreateDirectory(Config.Folder);
                    // The log is only appended here; the file grows past MaxEntries until the next
                    // Rewrite, every 100 additions or at Init.
                    File.AppendAllText(LogPath, entry.ToLine() + "\r\n", Utf8);
                }
                catch { }
                if (Entries.Count > MaxEntries)
                    Entries.RemoveRange(0, Entries.Count - MaxEntries);
                if (++_addsSinceMaintenance >= 100)
                {
                    _addsSinceMaintenance = 0;
                    Rewrite();
                    maintenance = true;
                }
            }
            // Cleanup and the Changed handlers run outside the lock, so a handler calling Snapshot
            // cannot deadlock and slow file deletion does not block other writers.
            if (maintenance) Cleanup();
            RaiseChanged();
        }

        private static int _addsSinceMaintenance;

        // False while historia.log could not be read at Init: the list then lacks its older lines,
        // so Rewrite must not replace the file with it (Add only appends to it).
        private static bool _logRead = true;

        public static List<HistoryEntry> Snapshot()
        {
            lock (Sync) { return new List<HistoryEntry>(Entries); }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                Entries.Clear();
                _logRead = true;
                try
                {
                    if (File.Exists(LogPath)) File.Delete(LogPath);
                }
                catch { }
            }
            try
            {
                if (Directory.Exists(FilesFolder))
                    foreach (string f in Directory.GetFiles(FilesFolder))
                        try { File.Delete(f); } catch { }
            }
            catch { }
            RaiseChanged();
        }

        /// <summary>Usuwa zapisane pliki ponad limit liczby (MaxFiles, zostają najnowsze)
        /// oraz starsze niż KeepDays dni.</summary>
        public static void Cleanup()
        {
            try
            {
                if (!Directory.Exists(FilesFolder)) return;
                DirectoryInfo dir = new DirectoryInfo(FilesFolder);
                FileInfo[] files = dir.GetFiles();
                Array.Sort(files, delegate(FileInfo a, FileInfo b)
                {
                    return b.CreationTimeUtc.CompareTo(a.CreationTimeUtc);  // najświeższe pierwsze
                });
                DateTime limit = DateTime.UtcNow.AddDays(-KeepDays);
                for (int i = 0; i < files.Length; i++)
                {
                    // A file survives only if it is among the MaxFiles newest by creation time and
                    // both its creation and write times fall within KeepDays.
                    if (i < MaxFiles && files[i].CreationTimeUtc >= limit && files[i].LastWriteTimeUtc >= limit) continue;
                    try { files[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        private static void Rewrite()
        {
            if (!_logRead) return;
            try
            {
                Directory.CreateDirectory(Config.Folder);
                StringBuilder sb = new StringBuilder();
                foreach (HistoryEntry e in Entries) sb.Append(e.ToLine()).Append("\r\n");
                File.WriteAllText(LogPath, sb.ToString(), Utf8);
            }
            catch { }
        }

        private static void RaiseChanged()
        {
            // The handler is copied first so an unsubscribe on another thread cannot turn it null
            // between the check and the call; handler exceptions never reach the printing path.
            Action handler = Changed;
            if (handler != null)
                try { handler(); } catch { }
        }
    }
}
