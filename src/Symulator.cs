/*
 * Combat snapshots and a Monte Carlo of the battle rules (keywords only), the calibration of
 * its win chance, and the small stores of what the program learns about deathrattles and
 * other effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TrenerUstawki
{
    /// <summary>One minion as the simulator sees it.</summary>
    public class StronnikSym
    {
        public string Karta;            // card id, a golden one ends in "_G"
        public int Atak, Zdrowie;
        public int Pozycja;             // 1 = leftmost
        public bool Tarcza;             // divine shield
        public bool Prowokacja;         // taunt
        public bool Odrodzenie;         // reborn
        public bool Jad;                // venomous
        public bool Szal;               // windfury

        public StronnikSym Kopia() { return (StronnikSym)MemberwiseClone(); }
    }

    /// <summary>Both boards of one combat, recorded or coming, with what the hero damage depends on.</summary>
    public class MigawkaWalki
    {
        public List<StronnikSym> Nasi = new List<StronnikSym>();
        public List<StronnikSym> Ich = new List<StronnikSym>();
        public int Tura;
        public string Rywal;            // opponent's name
        public string NaszBohater;      // hero on our side of this combat (in duo it may be the partner)
        public int NaszeZycie, IchZycie;    // hero health, 0 = unknown
        public int NaszPoziom, IchPoziom;   // tavern tiers
        public int LimitObrazen;        // cap on the damage to the loser's hero, 0 = none
        public int StaraPlansza;        // age of the opponent's board in turns
        public bool Walka;              // taken from a combat seen in the log
        public int Ataki;               // attacks seen in that combat
    }

    public static class Symulator
    {
        private class S { public int A, H, Poziom; public bool T, P, O, J, W; }

        /// <summary>
        /// Plays the combat n times. Returns [0] win, [1] tie, [2] loss, [3] win that kills the
        /// opponent's hero, [4] loss that kills ours, [5] average damage to our hero in a loss.
        /// </summary>
        public static double[] Licz(MigawkaWalki m, int n)
        {
            List<S> nasi = Przygotuj(m.Nasi), ich = Przygotuj(m.Ich);
            var los = new Random(Guid.NewGuid().GetHashCode());
            int wyg = 0, rem = 0, prz = 0, wygZ = 0, przZ = 0;
            double obrazenia = 0;
            for (int i = 0; i < n; i++)
            {
                var a = nasi.Select(Kopia).ToList();
                var b = ich.Select(Kopia).ToList();
                int w = Walcz(a, b, los);
                if (w > 0)
                {
                    wyg++;
                    if (m.IchZycie > 0 && Obrazenia(m.NaszPoziom, a, m.LimitObrazen) >= m.IchZycie) wygZ++;
                }
                else if (w < 0)
                {
                    prz++;
                    int d = Obrazenia(m.IchPoziom, b, m.LimitObrazen);
                    obrazenia += d;
                    if (m.NaszeZycie > 0 && d >= m.NaszeZycie) przZ++;
                }
                else rem++;
            }
            return new double[] { (double)wyg / n, (double)rem / n, (double)prz / n, (double)wygZ / n, (double)przZ / n, prz > 0 ? obrazenia / prz : 0 };
        }

        // Sorted by position; a minion's tier comes from the card data, 1 when unknown.
        private static List<S> Przygotuj(List<StronnikSym> lista)
        {
            return lista.OrderBy(x => x.Pozycja).Select(x =>
            {
                string id = x.Karta != null && x.Karta.EndsWith("_G", StringComparison.Ordinal) ? x.Karta.Substring(0, x.Karta.Length - 2) : x.Karta;
                int p = id != null ? Karty.Poziom(id) : 0;
                return new S { A = x.Atak, H = x.Zdrowie, Poziom = p > 0 ? p : 1, T = x.Tarcza, P = x.Prowokacja, O = x.Odrodzenie, J = x.Jad, W = x.Szal };
            }).ToList();
        }

        private static S Kopia(S x) { return new S { A = x.A, H = x.H, Poziom = x.Poziom, T = x.T, P = x.P, O = x.O, J = x.J, W = x.W }; }

        // Winner's tavern tier plus the tiers of its surviving minions, capped when a limit is set.
        private static int Obrazenia(int poziom, List<S> zywi, int limit)
        {
            int d = poziom + zywi.Sum(x => x.Poziom);
            return limit > 0 ? Math.Min(d, limit) : d;
        }

        /// <summary>1 when we win, -1 when we lose, 0 for a tie (also when nobody can attack any more).</summary>
        private static int Walcz(List<S> a, List<S> b, Random los)
        {
            var strony = new[] { a, b };
            var nast = new int[2];
            // The side with more minions starts; a coin decides on equal numbers.
            int kto = a.Count > b.Count ? 0 : b.Count > a.Count ? 1 : los.Next(2);
            for (int ruch = 0; ruch < 500 && a.Count > 0 && b.Count > 0; ruch++)
            {
                List<S> moi = strony[kto], wrog = strony[1 - kto];
                // The next minion from the left that can attack, starting where the side stopped.
                int i = -1;
                for (int k = 0; k < moi.Count && i < 0; k++)
                {
                    int j = (nast[kto] + k) % moi.Count;
                    if (moi[j].A > 0) i = j;
                }
                if (i < 0)
                {
                    if (!wrog.Any(x => x.A > 0)) break;
                    kto = 1 - kto; continue;
                }
                S atakujacy = moi[i];
                // The side's next turn starts right of the attacker; Sprzataj shifts it past deaths.
                nast[kto] = i + 1;
                for (int raz = atakujacy.W ? 2 : 1; raz > 0 && wrog.Count > 0; raz--)
                {
                    var cele = wrog.Where(x => x.P).ToList();
                    if (cele.Count == 0) cele = wrog;
                    S cel = cele[los.Next(cele.Count)];
                    Uderz(atakujacy, cel);
                    Uderz(cel, atakujacy);
                    bool padl = atakujacy.H <= 0;
                    Sprzataj(a, ref nast[0]); Sprzataj(b, ref nast[1]);
                    // A dead windfury attacker does not swing again, even when it is reborn.
                    if (padl) break;
                }
                kto = 1 - kto;
            }
            return a.Count > 0 && b.Count == 0 ? 1 : b.Count > 0 && a.Count == 0 ? -1 : 0;
        }

        // A shield takes the whole hit; venom destroys on damage and is used up.
        private static void Uderz(S z, S w)
        {
            if (z.A <= 0) return;
            if (w.T) { w.T = false; return; }
            w.H -= z.A;
            if (z.J) { w.H = 0; z.J = false; }
        }

        // Dead minions leave; a reborn one comes back once in its place with 1 health.
        // The side's next attacker index follows the minions that left before it.
        private static void Sprzataj(List<S> strona, ref int nast)
        {
            for (int i = strona.Count - 1; i >= 0; i--)
            {
                if (strona[i].H > 0) continue;
                if (strona[i].O) { strona[i].H = 1; strona[i].O = false; }
                else { strona.RemoveAt(i); if (i < nast) nast--; }
            }
        }
    }

    public static class Walki
    {
        /// <summary>
        /// Calibrated win chance. The simulation knows only keywords, so card texts it cannot
        /// play (deathrattles, start-of-combat, buffs) make the real outcome less certain: the
        /// raw chance is pulled a tenth of the way toward even, e.g. 1.0 gives 0.95.
        /// </summary>
        public static double Wygrana(double surowa)
        {
            double p = Math.Max(0, Math.Min(1, surowa));
            return 0.5 + (p - 0.5) * 0.9;
        }
    }

    /// <summary>What the program has learned about deathrattles: card id → what its death left behind.</summary>
    public static class Agonie
    {
        internal static readonly Dictionary<string, string> Znane = new Dictionary<string, string>();

        public static void Zapisz() { ZapiszSlownik(Znane, "agonie.txt"); }

        // Writes "id=value" lines into the program folder, keeping what earlier sessions saved
        // (this session's value wins); an empty store writes nothing.
        internal static void ZapiszSlownik(Dictionary<string, string> d, string plik)
        {
            try
            {
                var razem = new Dictionary<string, string>(StringComparer.Ordinal);
                lock (d) foreach (var k in d) razem[k.Key] = k.Value;
                if (razem.Count == 0) return;
                string sciezka = Path.Combine(Pliki.Folder, plik);
                if (File.Exists(sciezka))
                    foreach (string l in File.ReadAllLines(sciezka))
                    {
                        int r = l.IndexOf('=');
                        if (r > 0 && !razem.ContainsKey(l.Substring(0, r))) razem[l.Substring(0, r)] = l.Substring(r + 1);
                    }
                Directory.CreateDirectory(Pliki.Folder);
                File.WriteAllLines(sciezka, razem.Select(k => k.Key + "=" + k.Value));
            }
            catch (Exception ex) { Pliki.Loguj("Zapis " + plik + ": " + ex.Message); }
        }
    }

    /// <summary>What the program has learned about other card effects: card id → effect seen.</summary>
    public static class Efekty
    {
        internal static readonly Dictionary<string, string> Znane = new Dictionary<string, string>();

        public static void Zapisz() { Agonie.ZapiszSlownik(Znane, "efekty.txt"); }
    }
}
