using System;
using System.Runtime.InteropServices;

namespace BridaVia
{
    /// <summary>
    /// Wysyłanie bajtów prosto do drukarki (ZPL, EPL, TSPL) jako jedno zlecenie RAW przez spooler Windows.
    /// </summary>
    public static class RawPrinter
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DocInfo1
        {
            public string DocName;
            public string OutputFile;
            public string Datatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] ref DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>Wysyła dane bez zmian; rzuca wyjątek z nazwą drukarki i krokiem, który się nie udał.</summary>
        public static void Send(string printer, byte[] data, string documentName)
        {
            IntPtr h;
            if (!OpenPrinter(printer, out h, IntPtr.Zero))
                throw Failure(printer, "nie można otworzyć drukarki");
            try
            {
                DocInfo1 info = new DocInfo1 { DocName = documentName, Datatype = "RAW" };
                if (StartDocPrinter(h, 1, ref info) == 0)
                    throw Failure(printer, "nie można rozpocząć zlecenia");
                try
                {
                    if (!StartPagePrinter(h))
                        throw Failure(printer, "nie można rozpocząć strony");
                    int written;
                    // The error code is read before EndPagePrinter can change it.
                    Exception error = WritePrinter(h, data, data.Length, out written)
                        ? null : Failure(printer, "nie można wysłać danych");
                    EndPagePrinter(h);
                    if (error != null) throw error;
                    if (written != data.Length)
                        throw new Exception("Drukarka \"" + printer + "\": wysłano tylko " + written + " z " + data.Length + " B");
                }
                catch
                {
                    EndDocPrinter(h);
                    throw;
                }
                if (!EndDocPrinter(h))
                    throw Failure(printer, "nie można zakończyć zlecenia");
            }
            finally
            {
                ClosePrinter(h);
            }
        }

        private static Exception Failure(string printer, string what)
        {
            return new Exception("Drukarka \"" + printer + "\": " + what + " (kod błędu " + Marshal.GetLastWin32Error() + ")");
        }
    }
}
