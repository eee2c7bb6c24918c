using System;
using System.Text;

namespace BridaVia
{
    /// <summary>
    /// Rozpoznawanie, co naprawdę przysłała strona (PDF czy ZPL), po pierwszych bajtach pliku.
    /// </summary>
    public static class PayloadSniffer
    {
        private const int PreviewLength = 40;

        /// <summary>Usuwa znacznik BOM UTF-8 z początku; inne dane zwraca bez zmian.</summary>
        public static byte[] StripBom(byte[] data)
        {
            if (data == null || data.Length < 3 || data[0] != 0xEF || data[1] != 0xBB || data[2] != 0xBF) return data;
            byte[] rest = new byte[data.Length - 3];
            Buffer.BlockCopy(data, 3, rest, 0, rest.Length);
            return rest;
        }

        public static bool LooksLikePdf(byte[] data)
        {
            return StartsWith(data, 0, "%PDF-");
        }

        /// <summary>Po białych znakach zaczyna się komendą ZPL (^ albo ~) i zawiera ^XA.</summary>
        public static bool LooksLikeZpl(byte[] data)
        {
            if (data == null) return false;
            int i = 0;
            while (i < data.Length && (data[i] == ' ' || data[i] == '\t' || data[i] == '\r' || data[i] == '\n')) i++;
            if (i == data.Length || (data[i] != '^' && data[i] != '~')) return false;
            for (; i + 2 < data.Length; i++)
                if (StartsWith(data, i, "^XA")) return true;
            return false;
        }

        /// <summary>Początek pliku jako czytelny tekst (znaki sterujące zamienione na kropki).</summary>
        public static string Preview(byte[] data)
        {
            if (data == null) return "";
            string s = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, PreviewLength));
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(Char.IsControl(c) ? '.' : c);
            return sb.ToString();
        }

        private static bool StartsWith(byte[] data, int offset, string ascii)
        {
            if (data == null || data.Length - offset < ascii.Length) return false;
            for (int i = 0; i < ascii.Length; i++)
                if (data[offset + i] != ascii[i]) return false;
            return true;
        }
    }
}
