using System.IO;

namespace BridaVia
{
    /// <summary>Pliki wbudowane w program.</summary>
    public static class Resources
    {
        /// <summary>Strona testowa: etykieta 4 x 6 cali z napisem "Wydruk testowy" (TestPage.pdf).</summary>
        public static byte[] TestPdf()
        {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("TestPage.pdf"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
