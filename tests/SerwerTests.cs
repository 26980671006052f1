/*
 * Starts serwer.py with python3 on a free loopback port and shares that server across this class's
 * tests. The ODEBRANE environment variable points the server at a temp folder, and the tests read
 * the per-route .jsonl files it writes there. Before each test, the constructor gives the program
 * a new empty folder whose notes file sets AdresSerwera to this server. The tests then drive the
 * real sending, refusal and licence code over HTTP and check what arrived or what was logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TrenerUstawki.Testy
{
    /// <summary>Backend and licence against the stand-in stubs/serwer.py.</summary>
    public class SerwerTests : IClassFixture<SerwerTests.Zaplecze>
    {
        /// <summary>One stand-in backend per class, storing what it takes in a temp folder.</summary>
        public class Zaplecze : IDisposable
        {
            /// <summary>
            /// Odebrane is set by its initializer before the constructor body runs, so the folder
            /// already exists when it is passed to the process environment.
            /// </summary>
            public readonly string Adres, Odebrane = Wspolne.NowyFolder();
            readonly Process _p;

            public Zaplecze()
            {
                // Binding port 0 lets the OS choose a free port; the listener is stopped so that
                // python can bind the same port.
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                // serwer.py lies in stubs/, beside its data folder.
                var si = new ProcessStartInfo("python3", "\"" + Path.Combine(Path.GetDirectoryName(Wspolne.Stuby()), "serwer.py") + "\" " + port) { UseShellExecute = false };
                si.EnvironmentVariables["ODEBRANE"] = Odebrane;
                _p = Process.Start(si);
                Adres = "http://127.0.0.1:" + port;
                // Polls for up to about 10 s (100 tries, 100 ms apart) until the server accepts a
                // connection; if it never does, the constructor still returns and the tests fail
                // later.
                for (int i = 0; i < 100; i++)
                {
                    try { using (var c = new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
                }
            }

            /// <summary>
            /// Kill can throw, for example if the process has already exited, and disposal swallows
            /// that.
            /// </summary>
            public void Dispose() { try { _p.Kill(); } catch (Exception) { } }
        }

        readonly Zaplecze _z;

        public SerwerTests(Zaplecze z)
        {
            _z = z;
            // xUnit builds a new class instance per test, so every test starts with no history,
            // licence or log files.
            Pliki.Folder = Wspolne.NowyFolder();
            File.WriteAllText(Pliki.Notatki, "AdresSerwera=" + z.Adres + "/\r\n");
        }

        string Odebrane(string nazwa)
        {
            string f = Path.Combine(_z.Odebrane, nazwa + ".jsonl");
            // A missing file gives an empty string, so Assert.Contains fails with a readable
            // message rather than an IO exception.
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        [Fact]
        public void Opinia_z_okna_trafia_do_serwera()
        {
            // The Send button's own sending code (the window itself is WPF).
            var wyslij = typeof(Opinie).GetMethod("Wyslij", BindingFlags.NonPublic | BindingFlags.Static);
            // The padded text and email check that both are trimmed before sending; 4 is the first
            // argument passed.
            Assert.True((bool)wyslij.Invoke(null, new object[] { 4, "  Fajny trener  ", " ja@example.com " }));
            string o = Odebrane("opinia");
            Assert.Contains("\"tekst\": \"Fajny trener\"", o);
            Assert.Contains("\"email\": \"ja@example.com\"", o);
            Assert.Contains("\"pelna\": \"nie\"", o);
        }

        [Fact]
        public void Raport_bledu_trafia_do_serwera()
        {
            // The same values RaportyBledow.ZapytajOWyslanie builds after its question box.
            var dane = new Dictionary<string, object> { { "blad", "System.NullReferenceException: ąę" }, { "log", "linia 1\nlinia 2" }, { "wersja", 51 }, { "system", Environment.OSVersion.VersionString }, { "jezyk", J.EN ? "en" : "pl" } };
            var w = Serwer.Wyslij("/raport", dane, 15000);
            Assert.True(Serwer.Ok(w));
            Assert.Contains("System.NullReferenceException: ąę", Odebrane("raport"));
        }

        [Fact]
        public void Odmowa_z_kodem_bledu_zwraca_powod()
        {
            // An unknown route makes the server refuse; Ok is false and Powod returns the reason
            // text from the reply.
            var w = Serwer.Wyslij("/nieznana", new Dictionary<string, object>(), 15000);
            Assert.False(Serwer.Ok(w));
            Assert.Equal("nieznana droga", Serwer.Powod(w));
        }

        [Fact]
        public void Bez_adresu_serwera_nic_nie_wysyla()
        {
            // With an empty address, Wyslij throws before any request is made.
            File.WriteAllText(Pliki.Notatki, "AdresSerwera=\r\n");
            Assert.Throws<InvalidOperationException>(() => Serwer.Wyslij("/raport", new Dictionary<string, object> { { "blad", "x" } }, 15000));
        }

        [Fact]
        public void Okres_probny_blokuje_po_dwoch_grach_a_odrzucony_kod_go_nie_zdejmuje()
        {
            // A fresh folder has no games, so two free games remain; each saved game lowers the
            // count by one, and the block starts at zero.
            Assert.Equal(2, Licencja.PozostaloDarmowych);
            Assert.False(Licencja.Zablokowane);
            DodajGre();
            Assert.Equal(1, Licencja.PozostaloDarmowych);
            Assert.False(Licencja.Zablokowane);
            DodajGre();
            Assert.Equal(0, Licencja.PozostaloDarmowych);
            Assert.True(Licencja.Zablokowane);

            // A stored code is checked at start; the stand-in refuses every licence.
            File.WriteAllText(Path.Combine(Pliki.Folder, "licencja.txt"), "ABCD-1234");
            // The check runs in the background, so the test polls log.txt for up to about 10 s for
            // the refusal line.
            Licencja.PotwierdzWTle();
            string log = Path.Combine(Pliki.Folder, "log.txt");
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("licencja odrzucona")); i++) Thread.Sleep(100);
            Assert.Contains("licencja odrzucona", File.ReadAllText(log));
            Assert.False(Licencja.Aktywna);
            Assert.True(Licencja.Zablokowane);
        }

        static void DodajGre()
        {
            // A new Id for each call keeps Historia from merging the two games as one.
            Historia.Zapisz(new WpisHistorii { Bohater = "Test", Miejsce = 3, Id = Guid.NewGuid().ToString("N") });
        }
    }
}
