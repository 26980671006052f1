/*
 * Checks settings, history, statistics and the update check, each test in a new program folder
 * with J reset through J.Ustaw(false). Notes come from a hand-written file or a default file
 * written on first read. History entries are deduplicated by Id, and they feed the session ranking
 * and the HTML statistics. The update checks are run against local folders given as file URIs. The
 * Aktualizuj helper writes the server address, installs a callback and retries Sprawdz until one
 * check answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
namespace TrenerUstawki.Testy
{
    public class UstawieniaTests
    {
        public UstawieniaTests() { Pliki.Folder = Wspolne.NowyFolder(); J.Ustaw(false); }

        [Fact]
        public void NotatkiZRecznegoPliku()
        {
            // The file has a UTF-8 BOM, a comma decimal, a # line, a zero, a non-number and a
            // section header, each covered by an assert below.
            File.WriteAllText(Pliki.Notatki, "# moje\r\nSkala = 1,25\r\nAnimacja=nie\r\nKosztStronnika=0\r\nProgNiskiegoZycia=x\r\n" +
                "ProgWysokiegoZycia=30\r\nAdresSerwera=http://127.0.0.1:8765/\r\n\r\n[ZAWSZE]\r\nStrzalka=nie\r\n", new UTF8Encoding(true));
            var n = Notatki.Wczytaj();
            Assert.Equal(1.25, n.Skala);
            Assert.False(n.Animacja);
            Assert.Equal(3, n.KosztStronnika);          // 0 would divide by zero in the window
            Assert.Equal(10, n.ProgNiskiegoZycia);      // bad number keeps the default
            Assert.Equal(30, n.ProgWysokiegoZycia);
            // The trailing slash of the address is dropped.
            Assert.Equal("http://127.0.0.1:8765", n.AdresSerwera);
            Assert.True(n.Strzalka);                    // note text in a section is not a setting
        }

        [Fact]
        public void BrakPlikuNotatekZapisujeDomyslny()
        {
            var n = Notatki.Wczytaj();
            Assert.True(File.Exists(Pliki.Notatki));
            Assert.True(n.SymulatorWalki);
            // Reading again gives the same Skala, so the default file written on the first read
            // round-trips.
            Assert.Equal(n.Skala, Notatki.Wczytaj().Skala);
        }

        [Fact]
        public void GraZapisanaWracaZHistoriiIDoStatystyk()
        {
            Historia.Zapisz(new WpisHistorii { Data = DateTime.Now.AddDays(-1), Bohater = "Rakanishu", Miejsce = 5, Tury = 9, Mmr = 6000, Id = "log|1" });
            Historia.Zapisz(new WpisHistorii { Bohater = "Tess <Greymane>", Miejsce = 1, Tury = 14, Plemie = "Mech", Mmr = 6150, Id = "log|2" });
            // Its Id repeats log|2; the history keeps one entry, and h[1] still has Tury 14 and
            // Plemie Mech from the first write.
            Historia.Zapisz(new WpisHistorii { Bohater = "Tess <Greymane>", Miejsce = 1, Mmr = 6150, Id = "log|2" });   // same game again
            Historia.Zapisz(new WpisHistorii { Tryb = "duo", Bohater = "A;B", Miejsce = 2, Id = "log|3" });
            var h = Historia.Wczytaj();
            Assert.Equal(3, h.Count);
            Assert.Equal("Tess <Greymane>", h[1].Bohater);
            Assert.Equal(14, h[1].Tury);
            Assert.Equal("Mech", h[1].Plemie);
            Assert.Equal("A,B", h[2].Bohater);
            Assert.Equal("duo", h[2].Tryb);

            // this session: one solo game, +150 over the game from yesterday
            Assert.Equal(new[] { 150, 0, 1 }, Ranking.Sesja(false));
            Assert.Equal(new[] { 0, 0, 1 }, Ranking.Sesja(true));

            var solo = h.Where(g => g.Tryb != "duo").ToList();
            string html = Statystyki.Html(solo, "Ustawka – statystyki", null);
            Assert.Contains("Tess &lt;Greymane&gt;", html);
            // Solo places 5 and 1 give an average of 3.00; one of the two games is a top 4 and a
            // win, so both are 50%.
            Assert.Contains("Gier: 2 · śr. miejsce 3.00 · top 4: 50% · wygrane: 50% · MMR 6150", html);
        }

        static string Aktualizuj(string adres)
        {
            File.WriteAllText(Pliki.Notatki, "AdresSerwera=" + adres + "\r\n");
            string wynik = null;
            var koniec = new ManualResetEvent(false);
            // The callback stores the answer text and releases the wait below.
            Aktualizacje.PoRecznymSprawdzeniu = t => { wynik = t; koniec.Set(); };
            // The previous test's check clears its busy flag only after it answers, so ask again
            // until a check runs.
            for (int i = 0; i < 100 && !koniec.WaitOne(i == 0 ? 0 : 100); i++) Aktualizacje.Sprawdz(true);
            Assert.True(koniec.WaitOne(0));
            return wynik;
        }

        [Fact]
        public void SprawdzenieAktualizacjiZeStandInu()
        {
            Assert.StartsWith("Masz najnowszą wersję (51)", Aktualizuj(new Uri(Wspolne.Stuby()).AbsoluteUri));
            Assert.Equal(51, Aktualizacje.DostepnaWersja);
            Assert.Equal(2, Aktualizacje.CoNowego.Length);
            string hz = Aktualizacje.HistoriaZmian();
            Assert.True(hz.IndexOf("Wersja 51 (ta)") < hz.IndexOf("Wersja 50"));
        }

        [Fact]
        public void PobranyPlikNieBedacyProgramemNieJestInstalowany()
        {
            string serwer = Path.Combine(Pliki.Folder, "serwer");
            Directory.CreateDirectory(serwer);
            // The file offers version 52, but its content is HTML, so the download must not be
            // accepted as a program.
            File.WriteAllText(Path.Combine(serwer, "wersja.json"), "{\"wersja\":52,\"plik\":\"nowy.exe\"}");
            File.WriteAllText(Path.Combine(serwer, "nowy.exe"), "<html>nie program</html>");
            var postep = new List<string>();
            Aktualizacje.Postep = (t, u) => { lock (postep) postep.Add(t); };
            try { Assert.StartsWith("Nie udało się sprawdzić aktualizacji", Aktualizuj(new Uri(serwer).AbsoluteUri)); }
            finally { Aktualizacje.Postep = null; Aktualizacje.DostepnaWersja = 0; }
            // A null as the last progress text marks the progress window as closed.
            Assert.Null(postep.Last());                 // progress window closed
            string exe = typeof(Aktualizacje).Assembly.Location;
            // No .nowy file is left beside the assembly, so nothing was staged for install.
            Assert.False(File.Exists(exe + ".nowy"));
        }
    }
}
