using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BridaVia
{
    /// <summary>
    /// Ustawienia programu z pliku config.ini (wiersze Klucz=wartość, do edycji ręcznej).
    /// </summary>
    public class Config
    {
        public int Port = 8765;
        public string Token = "";
        public string Printer = "";          // pusta = drukarka domyślna systemu
        public string UpdateUrl = "";        // adres latest.json
        public bool AutoUpdate = true;
        public bool HistorySaveFiles = true;
        public int HistoryKeepDays = 7;
        public string PdfHelperPath = "";    // zewnętrzny program do PDF (wywoływany jak pdftoppm)

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Folder programu w danych aplikacji (config.ini, historia.log, historia\).</summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BridaVia"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "config.ini"); }
        }

        public static bool Exists
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>Wczytuje config.ini; brakujący plik lub klucz daje wartość domyślną, brakujący token - nowy losowy.</summary>
        public static Config Load()
        {
            Config c = new Config();
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Exists)
            {
                foreach (string line in File.ReadAllLines(FilePath, Utf8))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            string s;
            int n;
            if (v.TryGetValue("Port", out s) && Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) c.Port = n;
            if (v.TryGetValue("Token", out s)) c.Token = s;
            if (v.TryGetValue("Printer", out s)) c.Printer = s;
            if (v.TryGetValue("UpdateUrl", out s)) c.UpdateUrl = s;
            if (v.TryGetValue("AutoUpdate", out s)) c.AutoUpdate = ParseBool(s, c.AutoUpdate);
            if (v.TryGetValue("HistorySaveFiles", out s)) c.HistorySaveFiles = ParseBool(s, c.HistorySaveFiles);
            if (v.TryGetValue("HistoryKeepDays", out s) && Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) c.HistoryKeepDays = n;
            if (v.TryGetValue("PdfHelperPath", out s)) c.PdfHelperPath = s;

            if (c.Token.Length == 0)
            {
                byte[] random = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                c.Token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            }
            return c;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            StringBuilder sb = new StringBuilder();
            sb.Append("Port=").Append(Port.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("Token=").Append(Token).Append("\r\n");
            sb.Append("Printer=").Append(Printer).Append("\r\n");
            sb.Append("UpdateUrl=").Append(UpdateUrl).Append("\r\n");
            sb.Append("AutoUpdate=").Append(AutoUpdate ? "1" : "0").Append("\r\n");
            sb.Append("HistorySaveFiles=").Append(HistorySaveFiles ? "1" : "0").Append("\r\n");
            sb.Append("HistoryKeepDays=").Append(HistoryKeepDays.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("PdfHelperPath=").Append(PdfHelperPath).Append("\r\n");
            File.WriteAllText(FilePath, sb.ToString(), Utf8);
        }

        /// <summary>Drukarka zlecenia: podana, inaczej wybrana w ustawieniach, inaczej domyślna systemu.</summary>
        public string PrinterOrDefault(string requested)
        {
            if (!String.IsNullOrEmpty(requested)) return requested;
            if (!String.IsNullOrEmpty(Printer)) return Printer;
            return new PrinterSettings().PrinterName;
        }

        private static bool ParseBool(string s, bool fallback)
        {
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }
    }
}
