/*
 * Tests the data side without any game log. It covers builds loaded from a stub file and matched
 * against hand-made StanGry values, and learned cards saved to karty.txt. It also covers card
 * lookup by id and by number, deck code parsing, hero statistics in solo and duo mode, and Pobierz
 * reading from a data address set in Pliki.Notatki. Each test starts in a fresh Pliki.Folder with
 * J.Ustaw(false). Tests that change static settings restore them in finally, so the next test sees
 * the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
namespace TrenerUstawki.Testy
{
    public class DaneTests
    {
        /// <summary>
        /// xUnit runs this constructor before each test, which resets static state such as
        /// Pliki.Folder between tests.
        /// </summary>
        public DaneTests() { Pliki.Folder = Wspolne.NowyFolder(); J.Ustaw(false); }

        /// <summary>
        /// Builds the smallest StanGry the matcher needs: the tribes in play and the cards the
        /// player holds, with everything else left at defaults.
        /// </summary>
        static StanGry Stan(string[] plemiona, params string[] moje)
        {
            var s = new StanGry();
            s.PlemionaWGrze.AddRange(plemiona);
            foreach (var k in moje) s.MojeKarty.Add(k);
            return s;
        }

        static void ZaladujBuildy()
        {
            // Overwrite is true in case buildy.json already exists; Odswiez must run after the
            // copy to load it, and MamDane confirms that it did.
            File.Copy(Path.Combine(Wspolne.Stuby(), "hearthstone/data/battlegrounds-strategies/bgs-comps-strategies.gz.json"), Path.Combine(Pliki.Folder, "buildy.json"), true);
            Buildy.Odswiez();
            Assert.True(Buildy.MamDane);
        }

        [Fact]
        public void BuildyZPlikuPasujaDoStanuGry()
        {
            ZaladujBuildy();
            // wpis bez kart CORE i wpis "#N/A" odpadają
            Assert.Equal(new[] { "beast_lobster", "mech_divine_shield", "neutral_tea_set" }, Buildy.Wszystkie.Select(b => b.Id).OrderBy(x => x).ToArray());
            var wynik = Buildy.Dopasuj(Stan(new[] { "BEAST", "MURLOC" }, "BG_STB_01", "BG_STB_02"));
            // mechy nie grają w tej grze; neutralny build przechodzi zawsze
            Assert.Equal(new[] { "beast_lobster", "neutral_tea_set" }, wynik.Select(p => p.Build.Id).ToArray());
            // Results come in a fixed order with beast_lobster first, so indexes 0 and 1 can be
            // checked directly.
            var p0 = wynik[0];
            Assert.Equal(2, p0.Mam);
            Assert.Equal(2, p0.Wszystkich);   // powtórzona karta CORE liczy się raz
            Assert.Empty(p0.Brakujace);
            Assert.Equal(new[] { "Stub Crab", "Stub Lobster" }, p0.Posiadane.ToArray());
            Assert.Equal("A", p0.Build.Ocena);
            Assert.Equal(1, p0.Build.WagaOceny);
            Assert.Equal("łatwa", p0.Build.TrudnoscPl);
            Assert.Equal(Buildy.PolskieNazwy["beast_lobster"], p0.Build.Nazwa);
            Assert.Equal("Two crabs on tier 3", p0.Build.KiedyWejsc);   // najnowsza porada
            // The neutral build still matches with none of its cards held and exactly one missing.
            Assert.Equal(0, wynik[1].Mam);
            Assert.Single(wynik[1].Brakujace);
        }

        [Fact]
        public void PoznaneKartyZmieniajaDopasowanieIZapisujaSie()
        {
            ZaladujBuildy();
            // Ucz teaches Karty the name, tribes and tier of stub ids, and these facts decide the
            // matching checks below.
            Karty.Ucz("BG_STB_07", "Czajnik", new[] { "DRAGON" }, 2);
            Karty.Ucz("BG_STB_03", null, new[] { "BEAST" }, 3);
            Karty.Ucz("BG_STB_03", "Kotek", null, 0);   // puste części nie kasują poznanych
            var piec = new[] { "BEAST", "MURLOC", "PIRATE", "UNDEAD", "NAGA" };
            var s = Stan(piec, "BG_STB_03_G");
            // 5 plemion znanych: jedyna kluczowa karta czajnika jest smocza, czyli obca
            var wynik = Buildy.Dopasuj(s);
            Assert.Equal(new[] { "beast_lobster" }, wynik.Select(p => p.Build.Id).ToArray());
            Assert.Equal(1, wynik[0].MojePlemie);   // złota "_G" liczy się po karcie bazowej
            // karta już widziana w puli nie jest obca
            s.KartyWPuli.Add("BG_STB_07");
            // Once the card is seen, the tea set build returns and reports its one missing card by
            // the learned name Czajnik.
            var czajnik = Buildy.Dopasuj(s).Single(p => p.Build.Id == "neutral_tea_set");
            Assert.Equal(new[] { "Czajnik" }, czajnik.Brakujace.ToArray());
            Assert.Equal(3, Karty.Poziom("BG_STB_03"));
            Assert.Equal("Kotek", Karty.Nazwa("BG_STB_03"));
            // Zapisz writes one tab-separated line per learned card: id, name, tribes and tier.
            Karty.Zapisz();
            var linie = File.ReadAllLines(Path.Combine(Pliki.Folder, "karty.txt"));
            Assert.Contains("BG_STB_03\tKotek\tBEAST\t3", linie);
            Assert.Contains("BG_STB_07\tCzajnik\tDRAGON\t2", linie);
        }

        [Fact]
        public void BazaKartPrzechodziNaJezykZUstawien()
        {
            // Wspolne.KartyStandardu prepares the card base used by BazaKart. The same id STB_001
            // is then expected to give one name under J.Ustaw(false) and another under
            // J.Ustaw(true).
            Wspolne.KartyStandardu();
            try
            {
                Assert.Equal("Iskra Atrapa", BazaKart.PoId("STB_001").Nazwa);
                J.Ustaw(true);
                Assert.Equal("Stub Spark", BazaKart.PoId("STB_001").Nazwa);
                J.Ustaw(false);
                // PoDbf looks a card up by number and must follow the setting once it is switched
                // back.
                Assert.Equal("Iskra Atrapa", BazaKart.PoDbf(9101).Nazwa);
            }
            finally { J.Ustaw(false); }
        }

        [Fact]
        public void KodTaliiZWklejonegoTekstu()
        {
            // The pasted text mixes a ### name line, # comment lines and the code line; ZTekstu
            // must return the name without hashes and the bare code.
            const string tekst = "### Moja talia\r\n# Klasa: Mag\r\n#\r\nAAECAalGAo1HjkcCj0eQRwGRRwM=\r\n#\r\n# Skopiuj do schowka.";
            string nazwa, kod;
            Assert.True(KodTalii.ZTekstu(tekst, out nazwa, out kod));
            Assert.Equal("Moja talia", nazwa);
            Assert.Equal("AAECAalGAo1HjkcCj0eQRwGRRwM=", kod);
            var talia = KodTalii.Dekoduj(kod);
            // bohater 9001 nie jest kartą talii; 9105 jest w sekcji n-kopii z liczbą 3
            var oczekiwane = new Dictionary<int, int> { { 9101, 1 }, { 9102, 1 }, { 9103, 2 }, { 9104, 2 }, { 9105, 3 } };
            // Both sides are sorted by key because dictionary enumeration order is not part of the
            // result.
            Assert.Equal(oczekiwane.OrderBy(k => k.Key), talia.OrderBy(k => k.Key));
        }

        [Fact]
        public void ZlyKodTaliiToBrakTalii()
        {
            Assert.Null(KodTalii.Dekoduj("AAECAalGAo1H"));                 // urwany po pierwszej karcie
            Assert.Null(KodTalii.Dekoduj("AAICAalGAA=="));                 // wersja 2
            Assert.Null(KodTalii.Dekoduj("to nie kod"));
            string nazwa, kod;
            // A name with no code line gives false, and kod is left null rather than empty.
            Assert.False(KodTalii.ZTekstu("### Sama nazwa\r\ntest", out nazwa, out kod));
            Assert.Null(kod);
        }

        [Fact]
        public void StatystykiBohaterowZPlikowSoloIDuo()
        {
            File.Copy(Path.Combine(Wspolne.Stuby(), "api/bgs/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json"), Path.Combine(Pliki.Folder, "bohaterowie.json"));
            File.Copy(Path.Combine(Wspolne.Stuby(), "api/bgs/duos/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json"), Path.Combine(Pliki.Folder, "bohaterowie_duo.json"));
            try
            {
                // TrybDuo is static, so it is set explicitly before loading and reset in finally.
                Bohaterowie.TrybDuo = false;
                Bohaterowie.Odswiez();
                Assert.True(Bohaterowie.MamDane);
                var st = Bohaterowie.Znajdz("BG_STB_HERO_01");
                // The third argument compares to 3 decimal places, so small floating-point
                // differences do not fail the test.
                Assert.Equal(3.85, st.SrednieMiejsce, 3);
                Assert.Equal(-0.31, st.WplywPlemion["BEAST"], 3);
                Assert.Equal(0.12, st.WplywPlemion["MECH"], 3);
                Assert.Equal("2020-03-04", Bohaterowie.Aktualnosc);
                Assert.Null(Bohaterowie.Znajdz("BG_STB_HERO_99"));
                // Switching TrybDuo with no new Odswiez changes both Znajdz and Aktualnosc, so a
                // single load holds both data sets.
                Bohaterowie.TrybDuo = true;
                Assert.Equal(2.2, Bohaterowie.Znajdz("BG_STB_HERO_01").SrednieMiejsce, 3);
                Assert.Null(Bohaterowie.Znajdz("BG_STB_HERO_03"));   // tylko w solo
                Assert.Equal("2020-03-05", Bohaterowie.Aktualnosc);
            }
            finally { Bohaterowie.TrybDuo = false; }
        }

        [Fact]
        public void PobieranieZAdresuDanychRozpakowujeGzip()
        {
            // serwer danych z ustawień: tu folder plików (file://), ścieżka adresu zostaje
            string serwer = Path.Combine(Pliki.Folder, "serwer");
            Directory.CreateDirectory(Path.Combine(serwer, "api", "x"));
            // The plain file is written with a UTF-8 byte order mark, but the expected text has
            // none, so Pobierz must not return the mark.
            File.WriteAllText(Path.Combine(serwer, "api", "x", "jawny.json"), "{\"a\":\"zwykły\"}", new UTF8Encoding(true));
            // The using block closes the gzip stream before it is read, which writes the footer;
            // without it the archive would be incomplete.
            using (var gz = new GZipStream(File.Create(Path.Combine(serwer, "api", "x", "spakowany.gz.json")), CompressionMode.Compress))
            {
                var b = Encoding.UTF8.GetBytes("{\"a\":\"spakowany\"}");
                gz.Write(b, 0, b.Length);
            }
            // AdresDanych points at the folder as a file URI with a trailing slash, so the remote
            // path api/x/… can be joined beneath it.
            File.WriteAllText(Pliki.Notatki, "AdresDanych=" + new Uri(serwer).AbsoluteUri + "/\r\n");
            Assert.Equal("{\"a\":\"zwykły\"}", Bohaterowie.Pobierz("https://static.zerotoheroes.com/api/x/jawny.json"));
            // The .gz.json file must come back decompressed; this call also passes null as the
            // second argument.
            Assert.Equal("{\"a\":\"spakowany\"}", Bohaterowie.Pobierz("https://static.zerotoheroes.com/api/x/spakowany.gz.json", null));
        }
    }
}
