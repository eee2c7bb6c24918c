/*
 * Calls PrintService directly against the stub queues. Each test checks the bytes that reached the
 * queue, the printer name returned, any exception thrown, and the history entry recorded. Raw
 * labels must arrive byte for byte. PDFs go through the helper set by Stand.Fresh and are checked
 * by the page-count comments in the PostScript it produces. The tests also cover sniffing of
 * bodies labelled as PDF that are really ZPL or plain text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BridaVia.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// The trailing CR LF is part of the label and must reach the printer unchanged.
        /// </summary>
        private static readonly byte[] Zpl = Encoding.ASCII.GetBytes("^XA^FO50,50^ADN,36,20^FDZamowienie 7^FS^XZ\r\n");
        private static readonly byte[] Epl = Encoding.ASCII.GetBytes("N\r\nA50,50,0,3,1,1,N,\"EPL\"\r\nP1\r\n");

        [Fact]
        public void RawLabelsReachTheDefaultPrinterByteForByte()
        {
            Config config = Stand.Fresh();

            // A null printer selects the default queue, which is returned. Two copies means the
            // label bytes appear twice.
            Assert.Equal(Stand.Label, PrintService.Print(config, "zpl", Zpl, null, 2, "Zamówienie 7", "sklep"));
            PrintService.Print(config, "epl", Epl, Stand.Label, 1, "", "sklep");

            Assert.Equal(Zpl.Concat(Zpl).Concat(Epl).ToArray(), Stand.Printed(Stand.Label));
            // The epl job is recorded as RAW, so only ZPL keeps its own type name.
            Assert.Equal(new[] { "ZPL", "RAW" }, PrintHistory.Snapshot().Select(e => e.Type));
            // The saved history file holds one copy of the data, although two copies were printed.
            Assert.Equal(Zpl, File.ReadAllBytes(PrintHistory.Snapshot()[0].File));
        }

        [Fact]
        public void PdfGoesCopiesTimesItsPagesThroughTheHelper()
        {
            Config config = Stand.Fresh();
            byte[] pdf = File.ReadAllBytes("two-pages.pdf");

            // A two-page PDF printed twice yields "%%Pages: 4". The entry's Pages stays 2 because
            // it counts the document's pages, not the copies.
            PrintService.Print(config, "pdf", pdf, Stand.Office, 2, "dwie strony", "sklep");

            string ps = Stand.PrintedText(Stand.Office);
            Assert.StartsWith("%!PS", ps);
            Assert.Contains("%%Pages: 4", ps);
            HistoryEntry entry = Stand.Last();
            Assert.Equal(HistoryEntry.StatusOk, entry.Status);
            Assert.Equal(2, entry.Pages);
            Assert.Matches(@"^Wysłano do drukarki \(2 str\., render \d+ ms, druk \d+ ms\)$", entry.Message);
        }

        [Fact]
        public void PdfFailsWithTheRenderersMessageWithoutHelper()
        {
            Config config = Stand.Fresh();
            // An empty helper path makes the exception name the setting, and the history message
            // must equal the exception text.
            config.PdfHelperPath = "";

            Exception ex = Assert.ThrowsAny<Exception>(() =>
                PrintService.Print(config, "pdf", File.ReadAllBytes("two-pages.pdf"), null, 1, "", "sklep"));

            Assert.Contains("PdfHelperPath", ex.Message);
            Assert.Equal(HistoryEntry.StatusError, Stand.Last().Status);
            Assert.Equal(ex.Message, Stand.Last().Message);
        }

        [Fact]
        public void HelperFailureCarriesWhatItPrinted()
        {
            Config config = Stand.Fresh();
            // The PDF header means the helper is run, and it fails on the body that follows.
            byte[] broken = Encoding.ASCII.GetBytes("%PDF-1.4\nto nie jest PDF\n");

            Exception ex = Assert.ThrowsAny<Exception>(() => PrintService.Print(config, "pdf", broken, null, 1, "", "sklep"));

            Assert.StartsWith("Program PdfHelperPath zakończył się kodem", ex.Message);
            // The message has to be longer than the prefix with a one-digit exit code, so the
            // helper's own output must follow it.
            Assert.True(ex.Message.Length > "Program PdfHelperPath zakończył się kodem 1: ".Length);
        }

        [Fact]
        public void ZplMarkedAsPdfPrintsAsZplWithoutTheBom()
        {
            Config config = Stand.Fresh();
            // A UTF-8 BOM, then CR LF, then ZPL. Only the three BOM bytes are dropped; the CR LF
            // is still printed.
            byte[] withBom = new byte[] { 0xEF, 0xBB, 0xBF, (byte)'\r', (byte)'\n' }.Concat(Zpl).ToArray();

            PrintService.Print(config, "pdf", withBom, null, 1, "", "sklep");

            Assert.Equal(withBom.Skip(3).ToArray(), Stand.Printed(Stand.Label));
            Assert.Equal("ZPL (auto)", Stand.Last().Type);
            Assert.StartsWith("Strona oznaczyła plik jako PDF", Stand.Last().Message);
        }

        [Fact]
        public void OtherFileMarkedAsPdfIsRefusedWithItsPreview()
        {
            Config config = Stand.Fresh();
            // The CR, LF and tab between the words show up as three dots in the preview. A later
            // ^XA does not make the file count as ZPL.
            byte[] text = Encoding.UTF8.GetBytes("Zamówienie\r\n\tnr 7 ^XA");

            Exception ex = Assert.ThrowsAny<Exception>(() => PrintService.Print(config, "pdf", text, null, 1, "", "sklep"));

            Assert.Contains("(początek pliku: \"Zamówienie...nr 7 ^XA\")", ex.Message);
            Assert.Empty(Stand.Printed(Stand.Label));
        }

        [Fact]
        public void UnknownPrinterIsNamedInTheError()
        {
            Config config = Stand.Fresh();

            Exception raw = Assert.ThrowsAny<Exception>(() => PrintService.Print(config, "zpl", Zpl, "Nieistniejąca", 1, "", "sklep"));
            Assert.Contains("Nieistniejąca", raw.Message);
            Assert.Equal(HistoryEntry.StatusError, Stand.Last().Status);
            // A failed entry records the printer that was requested, not the default.
            Assert.Equal("Nieistniejąca", Stand.Last().Printer);

            Exception pdf = Assert.ThrowsAny<Exception>(() =>
                PrintService.Print(config, "pdf", File.ReadAllBytes("two-pages.pdf"), "Nieistniejąca", 1, "", "sklep"));
            Assert.Contains("Nieistniejąca", pdf.Message);
        }

        [Fact]
        public void TestPagePrints()
        {
            Config config = Stand.Fresh();

            PrintService.PrintTest(config, Stand.Office, "test");

            Assert.Contains("%%Pages: 1", Stand.PrintedText(Stand.Office));
            Assert.Equal("TEST", Stand.Last().Type);
            Assert.Equal(HistoryEntry.StatusOk, Stand.Last().Status);
        }
    }
}
