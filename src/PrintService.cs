using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    /// <summary>
    /// Jedyny słuszny sposób na wydrukowanie etykiety - WSZYSTKO idzie przez tę klasę:
    /// endpointy HTTP, przycisk TEST w oknie ustawień i okno historii (ponowny wydruk).
    /// Stąd każdy wydruk trafia do PrintHistory.
    /// </summary>
    public static class PrintService
    {
        // Czas ostatniej aktywności (wydruku) - aktualizacja czeka na bezczynność.
        private static long _lastActivityTicks = DateTime.UtcNow.Ticks;

        /// <summary>Czas od ostatniego wydruku/aktywności - dla aktualizatora.</summary>
        public static TimeSpan IdleFor
        {
            get
            {
                return DateTime.UtcNow - new DateTime(
                    Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);
            }
        }

        private static void Touch()
        {
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Wspólna blokada wszelkich wydruków serwera. Drukarki są zasobem współdzielonym:
        /// gdyby dwa zlecenia wielostronicowe szły równolegle, spooler mógłby przemieszać ich strony.
        /// Stąd wydruki są wykonywane po kolei, jeden po drugim.
        /// </summary>
        public static readonly object PrintLock = new object();

        /// <summary>
        /// Wysyłanie etykiety. type = zpl / raw (także epl, tspl) / pdf.
        /// Zwraca nazwę użytej drukarki; rzuca wyjątek, gdy się nie uda. Każda próba trafia do historii.
        /// </summary>
        public static string Print(Config cfg, string type, byte[] payload, string requestedPrinter,
                                   int copies, string name, string source)
        {
            string t = (type ?? "").Trim().ToLowerInvariant();
            // EPL and TSPL are sent raw like any other printer language; only PDF needs rendering.
            if (t == "epl" || t == "tspl") t = "raw";
            if (t != "pdf" && t != "zpl" && t != "raw")
                throw new ArgumentException("type musi być: zpl, raw lub pdf");
            if (copies < 1) copies = 1;
            // Copies are clamped to 1..100; zero or negative values print once.
            if (copies > 100) copies = 100;

            string printer = cfg.PrinterOrDefault(requestedPrinter);

            // Strona bywa, że oznacza etykietę ZPL jako PDF - wtedy drukujemy ją bezpośrednio jako ZPL.
            bool autoDetected = false;
            string sentType = t;
            if (t == "pdf")
            {
                // The payload check runs on the bytes with any BOM removed, and those stripped
                // bytes are the ones printed and stored.
                byte[] stripped = PayloadSniffer.StripBom(payload);
                if (PayloadSniffer.LooksLikePdf(stripped))
                {
                    payload = stripped;
                }
                else if (PayloadSniffer.LooksLikeZpl(stripped))
                {
                    payload = stripped;
                    t = "zpl";
                    autoDetected = true;
                }
                else
                {
                    throw new Exception("Otrzymany plik nie jest plikiem PDF ani etykietą ZPL (początek pliku: \"" +
                                        PayloadSniffer.Preview(stripped) + "\"). Sprawdź, czy strona wysyła właściwy plik.");
                }
            }
            string detectNote = autoDetected
                ? "Strona oznaczyła plik jako " + sentType.ToUpperInvariant() + ", ale to etykieta ZPL - wydrukowano bezpośrednio. "
                : "";

            HistoryEntry entry = new HistoryEntry();
            // Automatycznie rozpoznany typ oznaczamy w dzienniku dopiskiem "(auto)".
            entry.Type = t.ToUpperInvariant() + (autoDetected ? " (auto)" : "");
            entry.Printer = printer;
            entry.Origin = source ?? "";
            entry.Name = Shorten(name, 120);
            entry.Bytes = payload.Length;
            entry.Copies = copies;
            // The copy is stored before printing, so a job that fails still has a file for
            // reprinting.
            entry.File = PrintHistory.StoreFile(payload, t == "pdf" ? ".pdf" : t == "zpl" ? ".zpl" : ".txt");

            Stopwatch sw = Stopwatch.StartNew();
            // Touched before waiting for PrintLock, so the updater sees the job as activity even
            // while it waits in the queue.
            Touch();
            try
            {
                lock (PrintLock)
                {
                    // Po czekaniu w kolejce odnawiamy znacznik aktywności.
                    Touch();
                    if (t == "pdf")
                    {
                        PrintTiming timing = PdfPrinter.Print(cfg, printer, payload, copies, DocumentName(name));
                        entry.Pages = timing.Pages;
                        entry.Message = detectNote + "Wysłano do drukarki (" + timing + ")";
                    }
                    else
                    {
                        for (int i = 0; i < copies; i++)
                            RawPrinter.Send(printer, payload, DocumentName(name));
                        entry.Message = detectNote + "Wysłano do drukarki";
                    }
                }
                entry.Status = HistoryEntry.StatusOk;
            }
            catch (Exception ex)
            {
                entry.Status = HistoryEntry.StatusError;
                entry.Message = detectNote + ex.Message;
                // The error is rethrown after the message is set; the finally still records the
                // entry, so failed attempts also reach the history.
                throw;
            }
            finally
            {
                // The duration includes the wait for PrintLock, not only rendering and spooling.
                entry.DurationMs = sw.ElapsedMilliseconds;
                PrintHistory.Add(entry);
                Touch();
            }
            return printer;
        }

        /// <summary>
        /// Rozgrzewka po uruchomieniu: wczytanie obsługi PDF i próbne wyrenderowanie testowego PDF
        /// w rozdzielczości domyślnej drukarki, żeby pierwszy prawdziwy wydruk nie czekał na zimny start.
        /// </summary>
        public static void Warmup(Config cfg)
        {
            try { PdfRenderer.Prepare(); } catch { }
            try
            {
                // Rozdzielczość z ustawień drukarki, bez drukowania
                using (System.Drawing.Printing.PrintDocument doc = new System.Drawing.Printing.PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = cfg.PrinterOrDefault(null);
                    if (!doc.PrinterSettings.IsValid) return;
                    int dpi = doc.DefaultPageSettings.PrinterResolution.X;
                    // A non-positive resolution can come back from some drivers; 300 is used
                    // instead so the test render can still run.
                    if (dpi <= 0) dpi = 300;
                    // The rendered pages are disposed at once; the only aim is to load the PDF
                    // engine ahead of the first real job.
                    foreach (PdfRenderer.Page page in PdfRenderer.Render(Resources.TestPdf(), dpi)) page.Dispose();
                }
            }
            catch { }
        }

        /// <summary>Drukuje stronę testową i zapisuje ją w historii.</summary>
        public static void PrintTest(Config cfg, string requestedPrinter, string source)
        {
            string printer = cfg.PrinterOrDefault(requestedPrinter);
            HistoryEntry entry = new HistoryEntry();
            entry.Type = "TEST";
            entry.Printer = printer;
            entry.Origin = source;
            entry.Name = "Wydruk testowy";
            entry.Pages = 1;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The test page takes the same lock as real jobs, so it is never mixed into
                // another job's pages.
                lock (PrintLock)
                {
                    PdfPrinter.PrintTestPage(cfg, printer);
                }
                entry.Status = HistoryEntry.StatusOk;
                entry.Message = "Wysłano do drukarki";
            }
            catch (Exception ex)
            {
                entry.Status = HistoryEntry.StatusError;
                entry.Message = ex.Message;
                throw;
            }
            finally
            {
                entry.DurationMs = sw.ElapsedMilliseconds;
                PrintHistory.Add(entry);
            }
        }

        /// <summary>Wpis o aktualizacji programu (udanej albo nieudanej).</summary>
        public static void LogUpdate(string status, string name, string message)
        {
            PrintHistory.Add(new HistoryEntry
            {
                Status = status,
                Type = "AKTUALIZACJA",
                Name = name,
                Origin = "aktualizacja",
                Message = message
            });
        }

        public static void LogRejected(string origin, string type, string reason)
        {
            PrintHistory.Add(new HistoryEntry
            {
                Status = HistoryEntry.StatusRejected,
                Type = String.IsNullOrEmpty(type) ? "-" : type.ToUpperInvariant(),
                Origin = origin ?? "",
                Message = reason
            });
        }

        /// <summary>Zlecenie, które dotarło do serwera, ale nie zostało wydrukowane z powodu błędu.</summary>
        public static void LogError(string origin, string type, string name, string reason)
        {
            PrintHistory.Add(new HistoryEntry
            {
                Status = HistoryEntry.StatusError,
                Type = String.IsNullOrEmpty(type) ? "-" : type.ToUpperInvariant(),
                Origin = origin ?? "",
                Name = Shorten(name, 120),
                Message = reason
            });
        }

        private static string DocumentName(string name)
        {
            return String.IsNullOrEmpty(name) ? "Etykieta" : "Etykieta - " + Shorten(name, 100);
        }

        private static string Shorten(string s, int max)
        {
            if (String.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
