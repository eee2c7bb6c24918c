using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading.Tasks;

namespace BridaVia
{
    /// <summary>Czasy jednego wydruku PDF (do komunikatu w historii).</summary>
    public class PrintTiming
    {
        public int Pages;
        public long RenderMs;
        public long PrintMs;

        public override string ToString()
        {
            return Pages + " str., render " + RenderMs + " ms, druk " + PrintMs + " ms";
        }
    }

    /// <summary>
    /// Drukowanie PDF: strony renderowane w rozdzielczości drukarki (PdfRenderer albo program
    /// z PdfHelperPath) i wysyłane jednym zleceniem przez System.Drawing.Printing.
    /// </summary>
    public static class PdfPrinter
    {
        public static PrintTiming Print(Config cfg, string printer, byte[] pdf, int copies, string documentName)
        {
            PrintTiming timing = new PrintTiming();
            using (PrintDocument doc = new PrintDocument())
            {
                // Nazwa sprawdzana na liście drukarek: Mono rzuca NullReferenceException przy nieznanej nazwie.
                bool installed = false;
                foreach (string name in PrinterSettings.InstalledPrinters)
                    installed |= String.Equals(name, printer, StringComparison.OrdinalIgnoreCase);
                if (!installed)
                    throw new Exception("Nie znaleziono drukarki \"" + printer + "\"");
                doc.PrinterSettings.PrinterName = printer;
                // Rozdzielczość odczytana tak jak w PrintService.Warmup.
                int dpi = doc.DefaultPageSettings.PrinterResolution.X;
                if (dpi <= 0) dpi = 300;

                Stopwatch sw = Stopwatch.StartNew();
                List<PdfRenderer.Page> pages = Render(cfg, pdf, dpi);
                timing.RenderMs = sw.ElapsedMilliseconds;
                timing.Pages = pages.Count;
                try
                {
                    if (pages.Count == 0) throw new Exception("Plik PDF nie zawiera stron");
                    doc.DocumentName = documentName;
                    doc.PrintController = new StandardPrintController();
                    // Wszystkie strony po kolei, całość copies razy.
                    int next = 0;
                    doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
                    {
                        PdfRenderer.Page p = pages[next % pages.Count];
                        // Jednostki Graphics to 1/100 cala.
                        e.Graphics.DrawImage(p.Image, new RectangleF(0, 0, (float)(p.WidthInch * 100), (float)(p.HeightInch * 100)));
                        next++;
                        e.HasMorePages = next < pages.Count * copies;
                    };
                    sw = Stopwatch.StartNew();
                    doc.Print();
                    timing.PrintMs = sw.ElapsedMilliseconds;
                }
                finally
                {
                    foreach (PdfRenderer.Page p in pages) p.Dispose();
                }
            }
            return timing;
        }

        public static void PrintTestPage(Config cfg, string printer)
        {
            Print(cfg, printer, Resources.TestPdf(), 1, "Wydruk testowy");
        }

        private static List<PdfRenderer.Page> Render(Config cfg, byte[] pdf, int dpi)
        {
            if (String.IsNullOrEmpty(cfg.PdfHelperPath)) return PdfRenderer.Render(pdf, dpi);
            return RenderWithHelper(cfg.PdfHelperPath, pdf, dpi);
        }

        /// <summary>Zewnętrzny program wywoływany jak pdftoppm: -r DPI -png plik.pdf prefiks.</summary>
        private static List<PdfRenderer.Page> RenderWithHelper(string helper, byte[] pdf, int dpi)
        {
            string dir = Path.Combine(Path.GetTempPath(), "BridaVia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            List<PdfRenderer.Page> pages = new List<PdfRenderer.Page>();
            try
            {
                string input = Path.Combine(dir, "etykieta.pdf");
                File.WriteAllBytes(input, pdf);
                ProcessStartInfo psi = new ProcessStartInfo(helper,
                    "-r " + dpi + " -png \"" + input + "\" \"" + Path.Combine(dir, "strona") + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    string errors = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new Exception("Program PdfHelperPath zakończył się kodem " + p.ExitCode + ": " + (output.Result + errors).Trim());
                }
                // Numery stron mają stałą liczbę cyfr, więc kolejność nazw to kolejność stron.
                string[] files = Directory.GetFiles(dir, "strona-*.png");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    PdfRenderer.Page page = new PdfRenderer.Page();
                    page.Buffer = new MemoryStream(File.ReadAllBytes(f));
                    pages.Add(page);
                    page.Image = Image.FromStream(page.Buffer);
                    page.WidthInch = page.Image.Width / (double)dpi;
                    page.HeightInch = page.Image.Height / (double)dpi;
                }
                return pages;
            }
            catch
            {
                foreach (PdfRenderer.Page page in pages) page.Dispose();
                throw;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
