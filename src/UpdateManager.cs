/*
 * Checks an update channel for a newer build of the running program and installs it. The build is
 * accepted only if an RSA signature over the product name, version and SHA-256 sum checks out, and
 * the downloaded file matches that sum. Updater holds the stateless steps: fetching and parsing
 * the manifest, checking the signature, downloading, swapping files and rolling back.
 * UpdateManager runs those steps from a timer or a user action on thread-pool threads, and the
 * _busy flag keeps any check or install from overlapping another. Progress reaches the UI as
 * Message events posted to its SynchronizationContext. After the swap the new EXE is launched and
 * its /status endpoint is polled; if it never reports the expected version, the old EXE is
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    /// <summary>
    /// Informacja o wersji z kanału aktualizacji. `sha256` i `signature` pochodzą z tego samego
    /// pliku `latest.json`.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// Parsed from VersionText in ParseManifest and compared with CurrentVersion to decide
        /// whether the build is newer.
        /// </summary>
        public Version Version;
        public string VersionText = "";
        public string Url = "";
        /// <summary>
        /// Left at 0 when the manifest has no "size" or it is not an integer.
        /// </summary>
        public long Size;
        /// <summary>
        /// ParseManifest stores this as 64 lowercase characters; it is both signed and compared
        /// with the downloaded file's digest.
        /// </summary>
        public string Sha256 = "";
        /// <summary>
        /// Base64 RSA signature over SignedText(VersionText, Sha256).
        /// </summary>
        public string Signature = "";
        public string Notes = "";
    }

    /// <summary>
    /// Stateless update steps; most failures are thrown as exceptions whose messages
    /// UpdateManager.Fail shows to the user, while VerifySignature returns false instead.
    /// </summary>
    public static class Updater
    {
        // Klucz publiczny RSA używany do weryfikacji podpisu wydania agenta.
        public const string PublicKeyXml =
            "<RSAKeyValue><Modulus>lBg8rdS8kbEPMrSseC5dDbVy2JXHKLyRtYBNZl5UPgXD4DHL" +
            "Uq/+ditg2mLqVDx6vGbd8Oamsnp0DeH+8zEAAplnjVlDmllmUWi7aAPTOhFly0vY89LQDNiU" +
            "25R3LtdBPDFvzE7FXFXQJOghnfuOvQ1X8ZJBaJOH6cqIo1blNCQFCOeibakBbFy67fsvf2ez" +
            "3b5qT10kW0ayNUn/WmF29le7XKRCicClq/BhJlkAEQYfq+ZWRSFiwdZfAtlS0z54NF36dGZ/" +
            "9H9CGkZPZJVOcCjZ/te2u7EF0qCPgS+srSGzE6Lfsw08iPkNMb8Rd0Hjp95zQfpYxJI29bhs" +
            "UKNmchs9VWeyYNhy+t81yALTdrDw3TYkSYGZz3aNL4yp8y3Su1C/XdF9jM5KIG0g43L96Jl1" +
            "LXF1AqFMH4wUuqjudvOTx+NBcRQKZ6iX0B+Pr7tmJpGQ2zORKvhSc7BNVubCPcmJpzCwcX4N" +
            "vwBxWiFqkFGhpYb8NQ7cg4O6PZYQ4zo/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>Więcej niż dowolne użyteczne wydanie agenta - odrzuca podejrzanie duży plik.</summary>
        private const long MaxDownloadBytes = 50L * 1024 * 1024;

        public static Version CurrentVersion
        {
            // The executing assembly's own version, used for the newer-than check and in the
            // User-Agent header.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string CurrentVersionText
        {
            get { return Format(CurrentVersion); }
        }

        public static string Format(Version v)
        {
            if (v == null) return "?";
            return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
        }

        /// <summary>Wymusza TLS 1.2 - na części Windows domyślnie nie jest włączony.</summary>
        public static void EnableModernTls()
        {
            // The OR adds protocols to the existing set instead of replacing it. Each one has its
            // own try, so a system that rejects one value still keeps the other.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { } // jeśli system go obsługuje
        }

        // ------------------------------------------------------------------ manifest

        /// <summary>
        /// Pobiera latest.json. Przy błędzie sieci lub braku pliku rzuca WebException.
        /// </summary>
        public static UpdateInfo Fetch(string manifestUrl)
        {
            // The address is validated before any network access.
            Uri manifestUri = RequireSecureUrl(manifestUrl);
            string json;
            using (WebClient c = NewClient())
            {
                // A ticks value is appended to get past caches, using "&" when the URL already has
                // a query: "latest.json?ch=beta" becomes "latest.json?ch=beta&t=…".
                string q = manifestUri.Query.Length > 0 ? "&" : "?";
                json = c.DownloadString(manifestUri.AbsoluteUri + q + "t=" + DateTime.UtcNow.Ticks);
            }
            // The manifest's URI is passed along so a relative "url" inside it resolves against
            // where the manifest came from.
            return ParseManifest(json, manifestUri);
        }

        public static UpdateInfo ParseManifest(string json, Uri manifestUri)
        {
            // Missing keys read as "" through Get, so each check below reports exactly which field
            // is absent.
            Dictionary<string, string> m = Json.Parse(json);
            UpdateInfo u = new UpdateInfo();
            u.VersionText = Get(m, "version").Trim();
            // Lowercased so the signed text and the file comparison both use one form.
            u.Sha256 = Get(m, "sha256").Trim().ToLowerInvariant();
            u.Signature = Get(m, "signature").Trim();
            u.Notes = Get(m, "notes");
            // The TryParse result is ignored, so an unparsable size simply leaves Size at 0.
            long.TryParse(Get(m, "size"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out u.Size);

            // The text must parse as a Version: "1.5.0" passes, "v1.5" throws.
            if (!Version.TryParse(u.VersionText, out u.Version))
                throw new Exception("Plik latest.json ma nieprawidłowy numer wersji: \"" + u.VersionText + "\"");
            // Only the length is checked here; any non-hex content cannot equal the hex digest
            // from Sha256File, so Download would reject it.
            if (u.Sha256.Length != 64)
                throw new Exception("Plik latest.json nie zawiera poprawnej sumy sha256");
            if (u.Signature.Length == 0)
                throw new Exception("Plik latest.json nie zawiera podpisu");

            string url = Get(m, "url").Trim();
            if (url.Length == 0) throw new Exception("Plik latest.json nie zawiera adresu pliku (url)");

            // A relative url such as "BridaVia.exe" resolves beside the manifest file, while an
            // absolute url replaces it. The result is checked for https again, so the manifest
            // cannot move the download to plain http.
            Uri file = new Uri(manifestUri, url);
            RequireSecureUrl(file.AbsoluteUri);
            u.Url = file.AbsoluteUri;
            return u;
        }

        /// <summary>Co dokładnie podpisuje klucz prywatny: identyfikator produktu, wersja i suma.</summary>
        public static string SignedText(string versionText, string sha256)
        {
            // Fields are newline-separated, and the version is signed as written: "1.5" and
            // "1.5.0" give different text, so the signature binds the exact manifest strings.
            return "BridaVia" + "\n" + versionText + "\n" + sha256.ToLowerInvariant();
        }

        /// <summary>Sprawdza podpis osadzonym kluczem.</summary>
        public static bool VerifySignature(UpdateInfo info)
        {
            // Uses the embedded PublicKeyXml key.
            return VerifySignature(info, PublicKeyXml);
        }

        /// <summary>Sprawdza podpis podanym kluczem.</summary>
        public static bool VerifySignature(UpdateInfo info, string publicKeyXml)
        {
            byte[] sig;
            // Malformed Base64 counts as an invalid signature rather than an error.
            try { sig = Convert.FromBase64String(info.Signature); }
            catch { return false; }

            byte[] signed = System.Text.Encoding.UTF8.GetBytes(SignedText(info.VersionText, info.Sha256));
            byte[] hash;
            // The SHA-256 hash is computed here and checked with VerifyHash under the SHA256 OID,
            // so the signer must hash the same UTF-8 bytes of SignedText.
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(signed);

            using (RSACryptoServiceProvider rsa = CreateRsa())
            {
                try
                {
                    rsa.FromXmlString(publicKeyXml);
                    // Any failure, whether bad key XML or a mismatched signature, yields false;
                    // Clear in the finally block releases the provider either way.
                    return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
                catch { return false; }
                finally { rsa.Clear(); }
            }
        }

        // ------------------------------------------------------------------ pobieranie

        /// <summary>
        /// Pobiera plik do <c>targetPath + ".part"</c>, sprawdza rozmiar i sha256.
        /// Nie rusza działającego EXE - zamianę robi <see cref="SwapFiles"/>.
        /// </summary>
        public static void Download(UpdateInfo info, string targetPath)
        {
            // Staging into ".part" means a partial or rejected download never sits at targetPath.
            string part = targetPath + ".part";
            // Removes a leftover from an earlier attempt before downloading again.
            TryDelete(part);

            using (WebClient c = NewClient())
                c.DownloadFile(info.Url, part);

            FileInfo fi = new FileInfo(part);
            // The limit is 52,428,800 bytes; an empty or larger file is deleted. The check runs
            // after the whole file has arrived.
            if (fi.Length <= 0 || fi.Length > MaxDownloadBytes)
            {
                TryDelete(part);
                throw new Exception("Pobrany plik ma nieprawidłowy rozmiar (" + fi.Length + " B)");
            }
            string hash = Sha256File(part);
            // A mismatching hash discards the file, so only content signed through the manifest
            // sum reaches targetPath.
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                throw new Exception("Suma kontrolna pobranego pliku się nie zgadza - plik odrzucono");
            }
            // File.Move fails when the destination exists, so the old target is removed first; if
            // it cannot be removed, Move throws.
            TryDelete(targetPath);
            File.Move(part, targetPath);
        }

        public static string Sha256File(string path)
        {
            // Returns 64 lowercase hex characters without dashes, the same form ParseManifest
            // stores.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------------------------ instalacja

        /// <summary>
        /// Bezpieczna zamiana plików. Windows pozwala zmienić nazwę uruchomionego EXE i postawić
        /// nowy pod starą nazwę, więc nie trzeba czekać, aż stary proces zniknie.
        /// </summary>
        public static void SwapFiles(string exePath, string stagedPath, string backupPath)
        {
            // File.Move will not overwrite, so the old backup must go; the Exists check turns a
            // failed TryDelete into a clear error before anything moves.
            TryDelete(backupPath);
            if (File.Exists(backupPath))
                throw new Exception("Nie można usunąć poprzedniej kopii zapasowej: " + backupPath);
            // Renaming the running EXE frees its name for the new file.
            File.Move(exePath, backupPath);
            // If the staged file cannot be moved, the backup is moved back so exePath never stays
            // empty.
            try { File.Move(stagedPath, exePath); }
            catch { File.Move(backupPath, exePath); throw; }
        }

        public static void Rollback(string exePath, string backupPath)
        {
            // Does nothing when there is no backup.
            if (!File.Exists(backupPath)) return;
            string failed = exePath + ".nieudana";
            TryDelete(failed);
            // The failed EXE is renamed aside rather than deleted, since it may still be in use;
            // the final TryDelete leaves it in place if deletion fails.
            if (File.Exists(exePath)) File.Move(exePath, failed);
            File.Move(backupPath, exePath);
            TryDelete(failed);
        }

        public static void TryDelete(string path)
        {
            // All errors are swallowed; callers that depend on the deletion check afterwards or
            // fail on the following Move.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ------------------------------------------------------------------ pomocnicze

        private static Uri RequireSecureUrl(string url)
        {
            Uri u;
            // A null url becomes "", which fails TryCreate and yields the error message.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u))
                throw new Exception("Nieprawidłowy adres aktualizacji: " + url);
            // https wymagane; http dopuszczone tylko na localhost (testy).
            if (u.Scheme == Uri.UriSchemeHttps) return u;
            // Plain http is accepted only for loopback hosts such as localhost or 127.0.0.1.
            if (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback) return u;
            throw new Exception("Adres aktualizacji musi zaczynać się od https://");
        }

        private static WebClient NewClient()
        {
            // Each call builds a new client; the User-Agent carries the running version, e.g.
            // "BridaVia/1.4.2", and no-cache adds to the "t" query parameter.
            return new WebClient
            {
                Encoding = System.Text.Encoding.UTF8,
                Headers = {
                    [HttpRequestHeader.UserAgent] = "BridaVia/" + CurrentVersionText,
                    [HttpRequestHeader.CacheControl] = "no-cache" }
            };
        }

        private static RSACryptoServiceProvider CreateRsa()
        {
            RSACryptoServiceProvider rsa;
            // An ephemeral key container is requested for the imported public key; if those
            // parameters are rejected, the default provider is used.
            try { rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }); }
            catch { rsa = new RSACryptoServiceProvider(); }
            rsa.PersistKeyInCsp = false;
            return rsa;
        }

        private static string Get(Dictionary<string, string> m, string key)
        {
            string v;
            // A missing key and a null value both become "", so callers can Trim without null
            // checks.
            return m.TryGetValue(key, out v) && v != null ? v : "";
        }
    }

    /// <summary>
    /// Automatyczne sprawdzanie i instalacja aktualizacji.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        /// <summary>Argument, z którym uruchamiana jest nowa wersja po podmianie plików.</summary>
        public const string UpdatedArg = "--po-aktualizacji";

        /// <summary>
        /// A verified newer build waiting for the user when AutoUpdate is off; cleared once the
        /// server offers nothing newer.
        /// </summary>
        public UpdateInfo Pending { get; private set; }
        /// <summary>
        /// Raised only through Say, on the UI context.
        /// </summary>
        public event Action<string, bool> Message; // (tekst, czy wymaga uwagi)

        private readonly Config _config;
        private readonly HttpServer _server;
        private readonly SynchronizationContext _ui;
        private System.Threading.Timer _timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange; shared by timer runs, CheckNow and
        /// InstallPending.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Set on rollback; only automatic runs skip this version, and a manual check tries again.
        /// </summary>
        private string _failedVersion = ""; // wersja, której podmiana się nie udała - nie ponawiamy

        public UpdateManager(Config config, HttpServer server, SynchronizationContext ui)
        {
            _config = config;
            _server = server;
            _ui = ui;
        }

        public void Start()
        {
            // First check after 120 s, then every 6 hours. SYLETIX_UPDATE_DELAY_S overrides the
            // delay, and a non-numeric value makes TryParse reset it to 0, so the check runs at
            // once.
            int delay = 120;
            string e = Environment.GetEnvironmentVariable("SYLETIX_UPDATE_DELAY_S");
            if (!string.IsNullOrEmpty(e)) int.TryParse(e, out delay);
            _timer = new System.Threading.Timer(delegate { Run(false); }, null,
                TimeSpan.FromSeconds(delay), TimeSpan.FromHours(6));
        }

        public void CheckNow()
        {
            // Queued so the calling UI thread is not blocked by network work.
            ThreadPool.QueueUserWorkItem(delegate { Run(true); });
        }

        public void InstallPending()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateInfo u = Pending;
                // Without a pending build this falls back to a full manual check, which installs
                // regardless of AutoUpdate.
                if (u == null) { Run(true); return; }
                // When busy it returns silently, unlike a manual Run, which says so.
                if (Interlocked.Exchange(ref _busy, 1) == 1) return;
                // Installs the build stored by Run, whose signature was checked before it became
                // Pending.
                try { Install(u, true); }
                catch (Exception ex) { Fail(u, ex, true); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            });
        }

        private void Run(bool manual)
        {
            // Exchange returns the previous value, so 1 means another run holds the flag.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                if (manual) Say("Sprawdzanie aktualizacji już trwa.", false);
                return;
            }
            // Declared outside try so Fail can tell whether the manifest was obtained.
            UpdateInfo info = null;
            try
            {
                if (manual) Say("Sprawdzam aktualizacje...", false);
                info = Updater.Fetch(_config.UpdateUrl);

                if (info.Version <= Updater.CurrentVersion)
                {
                    Pending = null;
                    if (manual) Say("Masz najnowszą wersję (" + Updater.CurrentVersionText + ").", false);
                    return;
                }
                // Automatic runs skip a version whose install was rolled back.
                if (!manual && info.VersionText == _failedVersion) return;

                // Checked before the build is stored as Pending or installed.
                if (!Updater.VerifySignature(info))
                    throw new Exception("Wersja " + info.VersionText + " na serwerze ma nieprawidłowy podpis - nie zostanie zainstalowana.");

                if (!_config.AutoUpdate && !manual)
                {
                    // The prompt appears once per version; later 6-hourly checks of the same
                    // version stay silent.
                    bool firstTime = Pending == null || Pending.VersionText != info.VersionText;
                    Pending = info;
                    if (firstTime)
                        Say("Dostępna jest wersja " + info.VersionText + ". Kliknij tutaj, aby zainstalować.", false);
                    return;
                }
                // Reached by manual checks or when AutoUpdate is on.
                Install(info, manual);
            }
            catch (Exception ex)
            {
                Fail(info, ex, manual);
            }
            finally
            {
                // The flag is cleared after returns and exceptions alike.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private void Fail(UpdateInfo info, Exception ex, bool manual)
        {
            // E.g. "1.4.2 → 1.5.0", or empty when the failure came before a manifest was parsed.
            string versions = info == null ? "" : Updater.CurrentVersionText + " → " + info.VersionText;
            bool networkError = ex is WebException;
            // Automatic WebException failures are not logged; parse errors are plain Exceptions
            // and are logged.
            if (manual || !networkError)
                PrintService.LogUpdate(HistoryEntry.StatusError, versions, ex.Message);

            // An automatic fetch failing with no network has info null and manual false, so it is
            // neither logged nor shown.
            if (manual || info != null)
                Say("Aktualizacja nie powiodła się: " + ex.Message, true);
        }

        private void Install(UpdateInfo info, bool manual)
        {
            string exe = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(exe);
            // Both the staging file and the backup sit beside the EXE, so the program folder must
            // be writable.
            string staged = Path.Combine(dir, "BridaVia.nowa.exe");
            string backup = Path.Combine(dir, "BridaVia.old");

            Say("Pobieram wersję " + info.VersionText + "...", false);
            // Only UnauthorizedAccessException is turned into advice; other errors propagate to
            // Fail.
            try { Updater.Download(info, staged); }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("Brak prawa zapisu w folderze programu (" + dir +
                    "). Przenieś BridaVia.exe np. do Dokumentów.");
            }

            // Czekamy, aż drukowanie ucichnie na 20 s, najdłużej 15 minut.
            DateTime deadline = DateTime.UtcNow.AddMinutes(15);
            // Polls every 2 s until PrintService.IdleFor reaches 20 s; after 15 minutes it
            // proceeds anyway.
            while (PrintService.IdleFor < TimeSpan.FromSeconds(20) && DateTime.UtcNow < deadline)
                Thread.Sleep(2000);

            // PrintLock is held through the swap, the launch and any rollback.
            lock (PrintService.PrintLock)
            {
                // The swap comes before the launch so the new process starts from the original
                // path.
                Updater.SwapFiles(exe, staged, backup);
                // The server and the single-instance hold are released before the new process
                // starts and taken back on rollback; Send waits until the UI thread has run the
                // call.
                _server.Stop();
                _ui.Send(delegate(object o) { Program.ReleaseSingleInstance(); }, null);

                bool ready = false;
                string why = "";
                Process started = null;
                try
                {
                    // Passes the old version, e.g. "--po-aktualizacji 1.4.2", to the new process.
                    ProcessStartInfo psi = CreateStartInfo(exe, UpdatedArg + " " + Updater.CurrentVersionText);
                    started = Process.Start(psi);

                    DateTime until = DateTime.UtcNow.AddSeconds(45);
                    while (DateTime.UtcNow < until)
                    {
                        Thread.Sleep(500);
                        string v = RespondingVersion();
                        // Success needs /status to report the manifest's version; an early exit
                        // ends the wait and records the exit code.
                        if (SameVersion(v, info.Version)) { ready = true; break; }
                        if (started.HasExited)
                        {
                            why = "nowa wersja zamknęła się przy starcie (kod " + started.ExitCode + ")";
                            break;
                        }
                    }
                    // Set only when neither success nor an early exit happened within 45 s.
                    if (!ready && why.Length == 0) why = "nowa wersja nie odpowiedziała w ciągu 45 s";
                }
                catch (Exception ex) { why = ex.Message; }

                if (!ready)
                {
                    // A still-running new process is killed and awaited for up to 5 s before
                    // Rollback moves its EXE.
                    try { if (started != null && !started.HasExited) { started.Kill(); started.WaitForExit(5000); } }
                    catch { }
                    // Recorded so timer runs do not retry this version.
                    _failedVersion = info.VersionText;
                    Updater.Rollback(exe, backup);
                    _ui.Send(delegate(object o) { Program.AcquireSingleInstance(); }, null);
                    _server.Start();
                    // CurrentVersionText is still the old version here, and Fail prefixes this
                    // text with its own message.
                    throw new Exception("przywrócono wersję " + Updater.CurrentVersionText + ", bo " + why);
                }
            }

            // Post rather than Send lets Install return and Run's finally clear _busy before the
            // UI exits.
            _ui.Post(delegate(object o) { Application.Exit(); }, null);
        }

        private string RespondingVersion()
        {
            try
            {
                // Queries the configured port with the token header; any error returns "", so the
                // wait loop keeps polling.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                    "http://localhost:" + _config.Port + "/status");
                req.Headers["X-Token"] = _config.Token;
                req.Timeout = 2000;
                req.KeepAlive = false;
                req.Proxy = null; // localhost z pominięciem proxy
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                {
                    Dictionary<string, string> d = Json.Parse(r.ReadToEnd());
                    string v;
                    return d.TryGetValue("version", out v) && v != null ? v : "";
                }
            }
            catch { return ""; }
        }

        private static bool SameVersion(string text, Version expected)
        {
            Version v;
            if (!Version.TryParse(text, out v)) return false;
            // Missing parts (-1) are normalized to 0, so a reported "1.5" equals an expected
            // 1.5.0.0.
            return Normalize(v) == Normalize(expected);
        }

        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Przygotowuje uruchomienie nowej wersji. Zmienna SYLETIX_TEST_LAUNCHER pozwala
        /// uruchomić ją przez inny program (testy).
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string exe, string args)
        {
            string launcher = Environment.GetEnvironmentVariable("SYLETIX_TEST_LAUNCHER");
            // With SYLETIX_TEST_LAUNCHER set, the launcher gets the quoted EXE path followed by
            // the arguments.
            ProcessStartInfo psi = string.IsNullOrEmpty(launcher)
                ? new ProcessStartInfo(exe, args)
                : new ProcessStartInfo(launcher, "\"" + exe + "\" " + args);
            // The file is started directly, without the shell.
            psi.UseShellExecute = false;
            return psi;
        }

        private void Say(string text, bool error)
        {
            // The handler is copied first so an unsubscribe before Post cannot leave it null;
            // messages are dropped without a handler or UI context.
            Action<string, bool> handler = Message;
            if (handler == null || _ui == null) return;
            _ui.Post(delegate(object o) { handler(text, error); }, null);
        }

        public void Dispose()
        {
            // Only the timer is disposed; a run already in progress continues.
            if (_timer != null) _timer.Dispose();
        }
    }
}
