/*
 * Drives CzytnikLogu end to end against log files on disk. Each test writes or copies a Power.log
 * into a fresh folder, starts the reader and polls its state from the test thread. It stops the
 * reader in a finally block so the background thread never outlives the test. The match test feeds
 * the log in pieces and checks the state after each one, then checks Historia. The other tests
 * cover a standard game, a missing log folder, LogiHearthstone.Wlacz editing the log config, and
 * LogParser.Plemie.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TrenerUstawki.Testy
{
    public class CzytnikLoguTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Pliki.Folder and
        /// never sees history files written by another; Wspolne.KartyStandardu also runs before
        /// every test body.
        /// </summary>
        public CzytnikLoguTests() { Pliki.Folder = Wspolne.NowyFolder(); Wspolne.KartyStandardu(); }

        static string Dane(string plik)
        {
            // Walks up from Wspolne.Bin one parent at a time and returns the first dane folder
            // holding the file, so the data may sit at any level above the build output; reaching
            // the root without a match throws FileNotFoundException.
            for (var d = new DirectoryInfo(Wspolne.Bin); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "dane", plik))) return Path.Combine(d.FullName, "dane", plik);
            throw new FileNotFoundException(plik);
        }

        // The reader's thread takes new lines every 250 ms.
        static StanGry Czekaj(CzytnikLogu c, ref int wersja, Func<StanGry, bool> warunek)
        {
            // 80 tries with 100 ms sleeps give the reader about 8 seconds, many of its passes,
            // before TimeoutException fails the test.
            for (int i = 0; i < 80; i++)
            {
                // Pobierz takes wersja by ref and gives null when nothing is newer, so states that
                // fail the condition are skipped and later polls only see newer ones.
                var s = c.Pobierz(ref wersja);
                if (s != null && warunek(s)) return s;
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        [Fact]
        public void MeczUstawkiZLoguKrokPoKroku()
        {
            // The game's folder gets the hand-made log in three parts, as the game writes it.
            var czesci = Regex.Split(File.ReadAllText(Dane("ustawka_power.log")), @"#\d\r\n");
            // Splitting on marker lines made of a hash, one digit and CRLF drops the markers, so
            // the reader never sees them; at least three pieces are expected.
            string folder = Wspolne.NowyFolder(), log = Path.Combine(folder, "Power.log");
            File.WriteAllText(log, czesci[0]);
            var c = new CzytnikLogu { FolderZUstawien = folder };
            c.Start();
            try
            {
                // Starting at -1 lets the first poll return whatever state the reader already has.
                int w = -1;
                var s = Czekaj(c, ref w, x => x.OpcjeBohatera.Count == 2);
                Assert.True(s.WUstawce);
                Assert.Equal(0, s.Tura);
                // Listed right to left in the log, shown in screen order.
                Assert.True(s.OpcjeWKolejnosci);
                Assert.Equal(new[] { "HERO_A", "HERO_B" }, s.OpcjeBohatera.Select(o => o.Value));
                Assert.Equal("Bohater Alfa", s.OpcjeBohatera[0].Key);
                // Nothing was appended since the last poll, so asking again at the same version
                // must give null.
                Assert.Null(c.Pobierz(ref w));

                // Appending rather than rewriting keeps the earlier lines, as a growing game log
                // would.
                File.AppendAllText(log, czesci[1]);
                s = Czekaj(c, ref w, x => x.Tura == 2);
                Assert.False(s.Walka);
                Assert.Equal("Bohater Alfa", s.Bohater);
                Assert.Equal(28, s.Zycie);
                Assert.Equal(3, s.Zloto);
                Assert.Equal(5, s.KosztUlepszenia);
                Assert.True(s.MocDoUzycia);
                Assert.Equal(new[] { 1 }, s.Karczma.Select(k => k.Key));
                Assert.Equal("BG_E1", s.Karczma[0].Value);
                // Tribes come only from the tavern, not from the opponent's combat board.
                Assert.Equal(new[] { "BEAST", "ELEMENTAL", "MURLOC" }, s.PlemionaWGrze);
                Assert.Equal(new[] { 1, 0 }, s.Wzmocnienia["ELEMENTAL"]);
                Assert.Equal("Dzik Testowy", s.Pary.Single().Key);
                Assert.Equal("BEAST", s.Plansza.Single().Key);
                Assert.Empty(s.Wybor);

                // Exactly one combat is expected from the second piece, taken from round 1, with
                // one minion on each side.
                var b = s.Bitwy.Single();
                Assert.Equal(1, b.Tura);
                Assert.Equal(2, b.Ataki);
                Assert.Equal("Bohater Gamma", b.Rywal);
                Assert.Equal(25, b.IchZycie);
                Assert.Equal(5, b.LimitObrazen);
                Assert.True(b.Nasi.Single().Prowokacja);
                Assert.True(b.Ich.Single().Tarcza);
                Assert.Equal("DRAGON", Karty.Plemiona("BG_D1").Single());
                Assert.Equal(2, Karty.Poziom("BG_D1"));
                Assert.Equal("Murlok Testowy", Karty.Nazwa("BG_M1"));

                // The next opponent's board from the last combat, against our board now.
                Assert.Equal("Bohater Gamma", s.PrzedWalka.Rywal);
                Assert.Equal(1, s.PrzedWalka.StaraPlansza);
                Assert.Equal(3, s.PrzedWalka.Ich.Single().Atak);
                Assert.Equal("BG_B1", s.PrzedWalka.Nasi.Single().Karta);
                Assert.Equal(new[] { "HERO_C", "HERO_A" }, s.Tablica.Select(t => t.Karta));
                Assert.True(s.Tablica[1].Ja);
                Assert.Equal(2, s.TurnNaEkranie);

                File.AppendAllText(log, czesci[2]);
                // The last piece ends the game, so waiting for Zakonczona also waits for the final
                // placement.
                s = Czekaj(c, ref w, x => x.Zakonczona);
                Assert.Equal(4, s.Miejsce);
                Assert.True(s.KoniecNaEkranie);
                // Single proves the finished game was saved exactly once into this test's fresh
                // history.
                var h = Historia.Wczytaj().Single();
                Assert.Equal(4, h.Miejsce);
                Assert.Equal("Bohater Alfa", h.Bohater);
            }
            finally { c.Stop(); }
        }

        [Fact]
        public void KoniecGryStandardTrafiaDoHistorii()
        {
            string folder = Wspolne.NowyFolder();
            File.Copy(Dane("standard_power.log"), Path.Combine(folder, "Power.log"));
            var c = new CzytnikLogu { FolderZUstawien = folder };
            c.Start();
            try
            {
                int w = -1;
                // An always-true condition takes the first state; WUstawce false shows this log
                // was not read as the other mode.
                Assert.False(Czekaj(c, ref w, x => true).WUstawce);
                // Standard is not delivered through Pobierz, so it is polled directly for up to 40
                // × 100 ms = 4 s until the game is Zakonczona.
                for (int i = 0; i < 40 && (c.Standard == null || !c.Standard.Zakonczona); i++) Thread.Sleep(100);
                Assert.Equal("W", c.Standard.Wynik);
                // The history file lives under Pliki.Folder, not the log folder, and a row must
                // hold the game type and format between semicolons.
                Assert.Contains(";GT_RANKED;FT_STANDARD;", File.ReadAllText(Path.Combine(Pliki.Folder, "historia_standard.csv")));
            }
            finally { c.Stop(); }
        }

        [Fact]
        public void BrakLoguDajeKomunikat()
        {
            // The brak subfolder is never created, so the reader has no log to open.
            var c = new CzytnikLogu { FolderZUstawien = Path.Combine(Pliki.Folder, "brak") };
            c.Start();
            try
            {
                // Komunikat is set from the reader thread, hence polling for up to 40 × 50 ms = 2
                // s.
                for (int i = 0; i < 40 && c.Komunikat == null; i++) Thread.Sleep(50);
                Assert.Contains("brak", c.Komunikat);
            }
            finally { c.Stop(); }
        }

        [Fact]
        public void WlaczPoprawiaLogConfigRaz()
        {
            // Mono takes the local application data folder from XDG_DATA_HOME.
            string dom = Wspolne.NowyFolder(), stary = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dom);
            try
            {
                string plik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blizzard", "Hearthstone", "log.config");
                Directory.CreateDirectory(Path.GetDirectoryName(plik));
                // The starting config already has a Power section, but with FilePrinting=false and
                // no Decks section.
                File.WriteAllText(plik, "[Zone]\r\nLogLevel=1\r\n[Power]\r\nLogLevel=1\r\nFilePrinting=false\r\n");
                // The first call must report a change; the second, on the already fixed file, must
                // report none.
                Assert.True(LogiHearthstone.Wlacz());
                string t = File.ReadAllText(plik);
                Assert.Contains("[Zone]\r\nLogLevel=1", t);
                Assert.Contains("[Power]\r\nLogLevel=1\r\nFilePrinting=true", t);
                Assert.Contains("[Decks]", t);
                // Power is edited in place rather than added again, so the section header appears
                // only once.
                Assert.Single(Regex.Matches(t, @"\[Power\]"));
                Assert.False(LogiHearthstone.Wlacz());
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", stary); }
        }

        [Fact]
        public void PlemieZNazwyBuilduIRasyZLogu()
        {
            // Plemie accepts other spellings: MECHANICAL maps to MECH, plural and lower-case forms
            // are normalised, and unknown names give null.
            Assert.Equal("MECH", LogParser.Plemie("MECHANICAL"));
            Assert.Equal("BEAST", LogParser.Plemie("beasts"));
            Assert.Equal("NEUTRAL", LogParser.Plemie("neutral"));
            Assert.Null(LogParser.Plemie("INVALID"));
        }
    }
}
