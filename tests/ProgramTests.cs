/*
 * Covers the first load of config.ini and hand edits to it, and the order in which a printer is
 * chosen. It starts the built program as a separate process and polls until its server answers on
 * the configured port. It parses an update manifest and checks its signature against a freshly
 * made RSA key. A local HttpListener serves one manifest so the tests can confirm that a badly
 * signed newer version is reported and logged as a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BridaVia.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void FirstLoadMakesATokenAndHandEditsAreReadBack()
        {
            Stand.Fresh();
            // Deleting the ini that Fresh wrote forces the first-run path, which creates a token.
            File.Delete(Config.FilePath);

            Config first = Config.Load();
            Assert.Matches("^[0-9a-f]{32}$", first.Token);
            Assert.True(first.HistorySaveFiles);
            Assert.Equal(7, first.HistoryKeepDays);
            first.Save();
            // The rewrite changes the default port and appends a ';' comment line plus
            // HistorySaveFiles=0. The next Load must skip the comment, apply both edits and keep
            // the same token.
            File.WriteAllText(Config.FilePath, File.ReadAllText(Config.FilePath).Replace("Port=8765", "Port=9123") +
                                               "; ręczna zmiana\r\nHistorySaveFiles=0\r\n");

            Config again = Config.Load();
            Assert.Equal(first.Token, again.Token);
            Assert.Equal(9123, again.Port);
            Assert.False(again.HistorySaveFiles);
        }

        [Fact]
        public void PrinterIsTheRequestedThenTheChosenThenTheSystemDefault()
        {
            Config config = Stand.Fresh();
            // An empty string counts as no request. With no chosen printer, the system default is
            // used.
            Assert.Equal(Stand.Label, config.PrinterOrDefault(""));
            config.Printer = Stand.Office;
            Assert.Equal(Stand.Office, config.PrinterOrDefault(null));
            Assert.Equal("Inna", config.PrinterOrDefault("Inna"));
        }

        [Fact]
        public void ProgramListensOnThePortFromConfigIni()
        {
            Stand.Fresh();
            int port = Stand.FreePort();
            // Fresh saved the default port. The file is rewritten with a free one before the
            // program starts and reads it.
            File.WriteAllText(Config.FilePath, File.ReadAllText(Config.FilePath).Replace("Port=8765", "Port=" + port));
            Config config = Config.Load();

            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Config).Assembly.Location + "\"") { UseShellExecute = false };
            using (Process program = Process.Start(psi))
            using (WebClient client = new WebClient())
            {
                try
                {
                    client.Headers["X-Token"] = config.Token;
                    string status = null;
                    // Each attempt fails with a WebException until the program is listening, so
                    // polling continues until a body arrives or the 30 s limit runs out.
                    Stand.WaitUntil(() =>
                    {
                        try { status = client.DownloadString("http://localhost:" + port + "/status"); }
                        catch (WebException) { }
                        return status != null;
                    });
                    Assert.Equal("1.0.0", Json.Parse(status)["version"]);
                }
                finally
                {
                    // The program is killed in finally so it never outlives a failed assertion.
                    program.Kill();
                    program.WaitForExit();
                }
            }
        }

        [Fact]
        public void ManifestIsReadAndItsSignatureCheckedWithTheGivenKey()
        {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                string sha = new string('a', 64);
                string signature = Convert.ToBase64String(key.SignData(
                    Encoding.UTF8.GetBytes(Updater.SignedText("1.2.0", sha)), CryptoConfig.MapNameToOID("SHA256")));
                string json = "{\"version\":\"1.2.0\",\"url\":\"BridaVia.exe\",\"size\":1234,\"sha256\":\"" + sha.ToUpperInvariant() +
                              "\",\"signature\":\"" + signature + "\",\"beta\":true}";

                // The relative url is resolved against the manifest's folder, as the URL assertion
                // below shows.
                UpdateInfo info = Updater.ParseManifest(json, new Uri("http://localhost:1/kanal/latest.json"));

                Assert.Equal(new Version(1, 2, 0), info.Version);
                Assert.Equal(1234, info.Size);
                Assert.Equal("http://localhost:1/kanal/BridaVia.exe", info.Url);
                Assert.True(Updater.VerifySignature(info, key.ToXmlString(false)));
                // Without a key argument, verification uses the embedded key, which did not sign
                // this manifest.
                Assert.False(Updater.VerifySignature(info));
                // An absolute plain-http download URL in a manifest fetched over HTTPS is refused.
                Assert.ThrowsAny<Exception>(() => Updater.ParseManifest(json.Replace("BridaVia.exe", "http://example.com/x.exe"),
                                                                       new Uri("https://example.com/latest.json")));
            }
        }

        [Fact]
        public void CheckRefusesANewerVersionNotSignedByTheEmbeddedKey()
        {
            Config config = Stand.Fresh();
            int port = Stand.FreePort();
            config.UpdateUrl = "http://localhost:" + port + "/latest.json";
            HttpListener feed = new HttpListener();
            feed.Prefixes.Add("http://localhost:" + port + "/");
            feed.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The listener serves exactly one request, the manifest, and then stops handling
                // requests.
                HttpListenerContext context = feed.GetContext();
                // Version 1.0.1 is newer than the running 1.0.0, but "AAAA" cannot be a valid
                // signature.
                byte[] manifest = Encoding.UTF8.GetBytes("{\"version\":\"1.0.1\",\"url\":\"BridaVia.exe\",\"sha256\":\"" +
                                                         new string('b', 64) + "\",\"signature\":\"AAAA\"}");
                context.Response.OutputStream.Write(manifest, 0, manifest.Length);
                context.Response.Close();
            });
            List<string> messages = new List<string>();
            try
            {
                // A plain SynchronizationContext lets Message fire without a UI thread. The
                // HttpServer is never started here.
                using (UpdateManager updates = new UpdateManager(config, new HttpServer(config), new SynchronizationContext()))
                {
                    updates.Message += delegate(string text, bool attention) { lock (messages) messages.Add(text); };
                    updates.CheckNow();
                    // The check reports two messages, and the second one must carry the refusal.
                    Stand.WaitUntil(() => { lock (messages) return messages.Count == 2; });
                }
            }
            finally
            {
                feed.Close();
            }

            Assert.Equal("Aktualizacja nie powiodła się: Wersja 1.0.1 na serwerze ma nieprawidłowy podpis - nie zostanie zainstalowana.", messages[1]);
            // The refusal is also logged as an update entry with error status.
            Assert.Equal("AKTUALIZACJA", Stand.Last().Type);
            Assert.Equal(HistoryEntry.StatusError, Stand.Last().Status);
        }
    }
}
