using System.Collections.Generic;
using Xunit;

namespace TrenerUstawki.Testy
{
    public class SymulatorTests
    {
        public SymulatorTests() { Pliki.Folder = Wspolne.NowyFolder(); }

        static StronnikSym S(int poz, int a, int h, string flagi = "", string karta = null)
        {
            return new StronnikSym { Karta = karta, Pozycja = poz, Atak = a, Zdrowie = h, Tarcza = flagi.Contains("t"),
                Prowokacja = flagi.Contains("p"), Odrodzenie = flagi.Contains("o"), Jad = flagi.Contains("j"), Szal = flagi.Contains("s") };
        }

        static double[] Licz(List<StronnikSym> nasi, List<StronnikSym> ich, MigawkaWalki m = null)
        {
            m = m ?? new MigawkaWalki();
            m.Nasi = nasi; m.Ich = ich;
            return Symulator.Licz(m, 400);
        }

        [Fact]
        public void PewnaWygranaZabijaBohatera()
        {
            // 3 (tier) + 1 (unknown minion tier) = 4 damage against 4 health.
            var w = Licz(new List<StronnikSym> { S(1, 5, 5) }, new List<StronnikSym> { S(1, 1, 1) },
                new MigawkaWalki { NaszPoziom = 3, IchZycie = 4 });
            Assert.Equal(new double[] { 1, 0, 0, 1, 0, 0 }, w);
        }

        [Fact]
        public void ObrazeniaBohateraZPoziomowIZLimitem()
        {
            Karty.Ucz("SYM_T3", "Test", null, 3);
            var ich = new List<StronnikSym> { S(1, 5, 5, "", "SYM_T3_G") };
            // Golden minion counts its base card's tier: 2 + 3.
            Assert.Equal(5, Licz(new List<StronnikSym> { S(1, 1, 1) }, ich, new MigawkaWalki { IchPoziom = 2 })[5]);
            var w = Licz(new List<StronnikSym> { S(1, 1, 1) }, ich, new MigawkaWalki { IchPoziom = 2, LimitObrazen = 4, NaszeZycie = 4 });
            Assert.Equal(4, w[5]);
            Assert.Equal(1, w[4]);
        }

        [Fact]
        public void KolejnoscPozycjiIStronaKtoraZaczyna()
        {
            // We have more minions and start; the 5/1 on the left kills the 1/5 and the 1/1 survives.
            var e = new List<StronnikSym> { S(1, 1, 5) };
            Assert.Equal(1, Licz(new List<StronnikSym> { S(2, 1, 1), S(1, 5, 1) }, e)[0]);
            // The 1/1 on the left attacks first: both sides end empty.
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 1, 1), S(2, 5, 1) }, new List<StronnikSym> { S(1, 1, 5) })[1]);
        }

        [Fact]
        public void KolejkaAtakuPrzesuwaSiePoSmierciZLewej()
        {
            // They start: 1/5 taunt hits our taunt and dies on our turn; the venomous 1/1 must attack next.
            var ich = new List<StronnikSym> { S(1, 1, 5, "p"), S(2, 1, 1, "j"), S(3, 1, 1) };
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 3, 30, "p"), S(2, 0, 1) }, ich)[2]);
        }

        [Fact]
        public void Prowokacja()
        {
            var nasi = new List<StronnikSym> { S(1, 2, 1), S(2, 0, 1), S(3, 0, 1) };
            Assert.Equal(1, Licz(nasi, new List<StronnikSym> { S(1, 0, 2, "p"), S(2, 1, 1) })[0]);
            // Without taunt the 2/1 may hit the 1/1 first and leave a board nobody can attack with.
            var nasi2 = new List<StronnikSym> { S(1, 2, 1), S(2, 0, 1), S(3, 0, 1) };
            Assert.True(Licz(nasi2, new List<StronnikSym> { S(1, 0, 2), S(2, 1, 1) })[1] > 0.2);
        }

        [Fact]
        public void TarczaBierzeCalyCios()
        {
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 1, 1) }, new List<StronnikSym> { S(1, 1, 1, "t") })[2]);
        }

        [Fact]
        public void JadZabijaINieZuzywaSieNaTarczy()
        {
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 1, 2, "j") }, new List<StronnikSym> { S(1, 1, 10, "t") })[1]);
        }

        [Fact]
        public void OdrodzenieTylkoRaz()
        {
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 1, 1, "o") }, new List<StronnikSym> { S(1, 1, 2) })[1]);
        }

        [Fact]
        public void SzalAtakujeDwaRazy()
        {
            // Without windfury the 3/2 may kill the 0/1 and then trade with the 1/5: a tie.
            Assert.Equal(1, Licz(new List<StronnikSym> { S(1, 1, 5, "s"), S(2, 0, 1) }, new List<StronnikSym> { S(1, 3, 2) })[0]);
        }
    }
}
