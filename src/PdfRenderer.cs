/*
 * Renders every page of a PDF held in memory into PNG images through the Windows.Data.Pdf engine,
 * reaching all WinRT types and interop helpers only through reflection. Prepare resolves the
 * types, methods and properties once under a lock and caches them in static fields. RenderCore
 * reuses that cache: it loads the document from a random-access wrapper over the bytes, blocks on
 * each async WinRT call by converting it to a Task, and copies each rendered page into its own
 * Page. Render turns reflection and task wrapper exceptions into a plain Exception, and the caller
 * owns and must dispose every returned Page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace BridaVia
{
    /// <summary>
    /// Rendering PDF do obrazów stron (PNG) przez wbudowany we Windows silnik PDF (Windows.Data.Pdf).
    /// Działa tylko na Windows 8.1/10/11. Typy WinRT są ładowane dynamicznie przez refleksję,
    /// więc na starszych systemach program nadal się uruchamia, a rendering zgłasza czytelny błąd.
    /// </summary>
    public static class PdfRenderer
    {
        /// <summary>
        /// Appending this suffix makes Type.GetType look the name up in WinRT metadata; on a system
        /// without that type it returns null, and Prepare checks for that.
        /// </summary>
        private const string WinRt = ", Windows, ContentType=WindowsRuntime";

        /// <summary>
        /// These cached members are written only inside Prepare under ResolveLock, and RenderCore
        /// reads them only after Prepare has returned.
        /// </summary>
        private static Type _classPdfDocument;
        private static Type _classPdfOptions;
        private static Type _classPdfPage;
        private static Type _classMemStream;
        private static MethodInfo _mAsRandomAccess;   // WindowsRuntimeStreamExtensions.AsRandomAccessStream(Stream) (extension)
        private static MethodInfo _mAsStream;         // WindowsRuntimeStreamExtensions.AsStream(IRandomAccessStream) (extension)
        private static MethodInfo _mAsTaskGeneric;    // WindowsRuntimeSystemExtensions.AsTask<TResult>(IAsyncOperation<TResult>)
        private static MethodInfo _mAsTaskAction;     // WindowsRuntimeSystemExtensions.AsTask(IAsyncAction)
        private static MethodInfo _mLoad;             // PdfDocument.LoadFromStreamAsync(IRandomAccessStream)
        private static MethodInfo _mGetPage;          // PdfDocument.GetPage(uint)
        private static MethodInfo _mRender;           // PdfPage.RenderToStreamAsync(IRandomAccessStream, PdfPageRenderOptions)
        private static PropertyInfo _pPageCount;      // PdfDocument.PageCount (uint)
        private static PropertyInfo _pSize;           // PdfPage.Size (Windows.Foundation.Size z polami Width/Height)
        private static PropertyInfo _pDestWidth;      // PdfPageRenderOptions.DestinationWidth (uint)
        private static PropertyInfo _pDestHeight;     // PdfPageRenderOptions.DestinationHeight (uint)
        private static readonly object ResolveLock = new object();
        /// <summary>
        /// Set only after every lookup has succeeded, so a Prepare that throws leaves it false and
        /// the next call retries the whole resolution.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Jedna strona wyrenderowanego PDF:
        /// Buffer trzyma bajty obrazu przez tyle, ile żyje Image.
        /// </summary>
        public class Page : IDisposable
        {
            public Image Image;     // obraz strony (PNG) - do wydruku / do testów
            public MemoryStream Buffer;    // bajty PNG (wymagane przez .NET)
            public double WidthInch;   // szerokość strony PDF w calach
            public double HeightInch;  // wysokość strony PDF w calach

            /// <summary>
            /// The image is disposed before the buffer it reads from, and both fields are nulled so
            /// a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Image != null) { Image.Dispose(); Image = null; }
                if (Buffer != null) { Buffer.Dispose(); Buffer = null; }
            }
        }

        /// <summary>
        /// Renderuje cały PDF (wszystkie strony) do obrazów w podanej rozdzielczości (DPI).
        /// Buffers/Images muszą zostać zamknięte przy pomocy Dispose gdy skończysz pracę.
        /// </summary>
        public static List<Page> Render(byte[] pdfBytes, int dpi)
        {
            // Reflection Invoke wraps callee exceptions in TargetInvocationException and Task.Wait
            // wraps them in AggregateException; only the first inner exception is kept, while
            // exceptions thrown directly by Prepare pass through unchanged.
            try { return RenderCore(pdfBytes, dpi); }
            catch (TargetInvocationException ex) { throw Unwrap(ex.InnerException); }
            catch (AggregateException ex) { throw Unwrap(ex.InnerException); }
        }

        private static Exception Unwrap(Exception ex)
        {
            if (ex == null) return new Exception("Nie udalo sie odczytac pliku PDF");
            return new Exception("Blad odczytu PDF: " + ex.Message, ex);
        }

        /// <summary>Wymusza odkrycie wbudowanego czytnika PDF (ładuje typy WinRT i metody pomocnicze).</summary>
        public static void Prepare()
        {
            // The lock makes the background warmup and a first print resolve the members only
            // once.
            lock (ResolveLock)
            {
                if (_resolved) return;

                _classPdfDocument = Type.GetType("Windows.Data.Pdf.PdfDocument" + WinRt);
                _classPdfOptions = Type.GetType("Windows.Data.Pdf.PdfPageRenderOptions" + WinRt);
                _classPdfPage = Type.GetType("Windows.Data.Pdf.PdfPage" + WinRt);
                _classMemStream = Type.GetType("Windows.Storage.Streams.InMemoryRandomAccessStream" + WinRt);
                if (_classPdfDocument == null || _classPdfOptions == null || _classPdfPage == null || _classMemStream == null)
                    throw new Exception("Ten system nie udostepnia wbudowanego czytnika PDF (wymagany Windows 8.1/10/11). Mozesz wskazac zewnetrzny program w config.ini (PdfHelperPath).");

                Assembly interop = LoadInterop();
                // Passing true makes a missing helper type throw here, unlike the WinRT lookups
                // above, which are null-checked.
                Type streamExt = interop.GetType("System.IO.WindowsRuntimeStreamExtensions", true);
                Type systemExt = interop.GetType("System.WindowsRuntimeSystemExtensions", true);

                _mAsRandomAccess = FindMethod(streamExt, "AsRandomAccessStream", 1, false);
                _mAsStream = FindMethod(streamExt, "AsStream", 1, false);
                // AsTask is closed over PdfDocument so that the resulting Task<PdfDocument>
                // exposes a Result property that Await can read.
                _mAsTaskGeneric = FindAsTask(systemExt, "IAsyncOperation`1", true).MakeGenericMethod(_classPdfDocument);
                _mAsTaskAction = FindAsTask(systemExt, "IAsyncAction", false);
                _mLoad = FindMethod(_classPdfDocument, "LoadFromStreamAsync", 1, false);
                _mGetPage = FindMethod(_classPdfDocument, "GetPage", 1, false);
                // A count of 2 selects the overload that takes render options, matching the outRa
                // and opts arguments passed in RenderCore.
                _mRender = FindMethod(_classPdfPage, "RenderToStreamAsync", 2, false);
                _pPageCount = _classPdfDocument.GetProperty("PageCount");
                _pSize = _classPdfPage.GetProperty("Size");
                _pDestWidth = _classPdfOptions.GetProperty("DestinationWidth");
                _pDestHeight = _classPdfOptions.GetProperty("DestinationHeight");
                _resolved = true;
            }
        }

        private static List<Page> RenderCore(byte[] pdfBytes, int dpi)
        {
            // After the first success this only takes the lock and returns.
            Prepare();

            var pages = new List<Page>();
            // The input stream must stay open until every page is rendered, because the document
            // reads from it through the random-access wrapper.
            using (MemoryStream input = new MemoryStream(pdfBytes))
            {
                try
                {
                    object ras = _mAsRandomAccess.Invoke(null, new object[] { input });
                    // LoadFromStreamAsync is static, hence the null target; its async operation is
                    // turned into a Task and then waited on.
                    object task = _mAsTaskGeneric.Invoke(null, new object[] { _mLoad.Invoke(null, new object[] { ras }) });
                    object doc = Await(task);

                    // A document with zero pages yields an empty list.
                    uint count = Convert.ToUInt32(_pPageCount.GetValue(doc, null));
                    for (uint i = 0; i < count; i++)
                    {
                        // GetPage takes a zero-based uint index.
                        object page = _mGetPage.Invoke(doc, new object[] { i });
                        try
                        {
                            Page p = new Page();
                            // Rozmiar strony z PdfPage.Size (jednostki 1/96 cala).
                            object size = _pSize.GetValue(page, null);
                            // Example: an 816 x 1056 page becomes 8.5 x 11 inches, and at 300 dpi
                            // the destination size below is 2550 x 3300 pixels.
                            p.WidthInch = GetNumber(size, "Width") / 96.0;
                            p.HeightInch = GetNumber(size, "Height") / 96.0;
                            object opts = Activator.CreateInstance(_classPdfOptions);
                            // The pixel size is rounded to the nearest whole pixel before the cast
                            // to uint.
                            _pDestWidth.SetValue(opts, (uint)Math.Round(p.WidthInch * dpi), null);
                            _pDestHeight.SetValue(opts, (uint)Math.Round(p.HeightInch * dpi), null);

                            // A fresh in-memory stream is used for each page and is disposed in
                            // the finally block below.
                            object outRa = Activator.CreateInstance(_classMemStream);
                            try
                            {
                                object t = _mRender.Invoke(page, new object[] { outRa, opts });
                                Await(_mAsTaskAction.Invoke(null, new[] { t }));

                                // AsStream exposes the WinRT stream as a .NET Stream; it is
                                // rewound so that the copy starts at the first byte.
                                Stream s = (Stream)_mAsStream.Invoke(null, new[] { outRa });
                                s.Position = 0;

                                // The bytes are copied into a separate MemoryStream so the page
                                // outlives the disposal of outRa.
                                MemoryStream buffer = new MemoryStream();
                                CopyTo(s, buffer);
                                buffer.Position = 0;
                                p.Buffer = buffer;
                                // Image.FromStream keeps reading from buffer, which is why the
                                // buffer is stored on the page rather than disposed here.
                                p.Image = Image.FromStream(buffer);
                                pages.Add(p);
                            }
                            finally
                            {
                                // WinRT objects are released only when they are projected as
                                // IDisposable.
                                var disposableOut = outRa as IDisposable; if (disposableOut != null) disposableOut.Dispose();
                            }
                        }
                        finally
                        {
                            var disposablePage = page as IDisposable; if (disposablePage != null) disposablePage.Dispose();
                        }
                    }
                }
                catch
                {
                    // On any failure, the pages already rendered are disposed before rethrowing,
                    // so the caller never receives a partial list.
                    foreach (Page rendered in pages) rendered.Dispose();
                    throw;
                }
            }
            return pages;
        }

        private static Assembly LoadInterop()
        {
            try
            {
                // The interop assembly that supplies the stream and task extension methods is
                // loaded by its full name.
                return Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            }
            catch (Exception ex)
            {
                throw new Exception("Nie można załadować obsługi PDF z Windows (" + ex.Message + "). Ustaw PdfHelperPath w config.ini, aby drukować PDF zewnętrznym programem.");
            }
        }

        /// <summary>
        /// Odnajdywanie metody AsTask(IAsyncOperation&lt;TResult&gt;) (generycznej) albo AsTask(IAsyncAction).
        /// </summary>
        private static MethodInfo FindAsTask(Type ext, string parameterTypeName, bool generic)
        {
            // Candidates are matched by name, by whether they are generic definitions, by having
            // exactly one parameter, and by the parameter type's short name, such as
            // IAsyncOperation`1 with its arity suffix.
            foreach (MethodInfo m in ext.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "AsTask") continue;
                if (m.IsGenericMethodDefinition != generic) continue;
                var ps = m.GetParameters();
                if (ps.Length != 1) continue;
                if (ps[0].ParameterType.Name != parameterTypeName) continue;
                return m;
            }
            throw new Exception("Nie znaleziono metody AsTask(" + parameterTypeName + ")");
        }

        /// <summary>
        /// Czeka synchronicznie na Task (np. Task&lt;PdfDocument&gt;) i zwraca jego wynik (null dla zwykłego Task).
        /// </summary>
        private static object Await(object taskObject)
        {
            // taskObject must be a Task; Wait blocks the calling thread and rethrows any failure
            // wrapped in an AggregateException.
            Task task = (Task)taskObject;
            task.Wait();
            // Result is read through reflection because the static type here is only Task.
            PropertyInfo p = task.GetType().GetProperty("Result");
            return p == null ? null : p.GetValue(task, null); // Task<T>.Result (zwykły Task nie ma właściwości "Result")
        }

        private static double GetNumber(object obj, string name)
        {
            // The size value is read through a property first and then through a public field of
            // the same name, so both shapes are accepted.
            Type t = obj.GetType();
            PropertyInfo p = t.GetProperty(name);
            if (p != null) return Convert.ToDouble(p.GetValue(obj, null));
            FieldInfo f = t.GetField(name);
            if (f != null) return Convert.ToDouble(f.GetValue(obj));
            throw new Exception("Nie mozna odczytac rozmiaru strony PDF");
        }

        /// <summary>Szuka publicznej metody po nazwie i liczbie parametrów.</summary>
        private static MethodInfo FindMethod(Type type, string name, int parameterCount, bool generic)
        {
            // Both instance and static methods are searched, because GetPage and
            // RenderToStreamAsync are instance methods while the extension methods are static.
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                if (m.Name != name) continue;
                if (m.IsGenericMethodDefinition != generic) continue;
                var ps = m.GetParameters();
                // Only the parameter count is compared; the first public method with the right name
                // and count wins.
                if (ps.Length != parameterCount) continue;
                return m;
            }
            throw new Exception("Nie znaleziono metody " + type.Name + "." + name);
        }

        private static void CopyTo(Stream from, Stream to)
        {
            // The data is copied in 64 KB chunks until Read returns 0.
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, n);
        }
    }
}
