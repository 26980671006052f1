/*
 * Builds the overlay's rows. Lobby rows show the tribes in play with their tavern buffs and what
 * opponents collect. Build rows show either the chosen build's cards or up to six suggested
 * builds, plus pivot, best-buy and sell hints. When a round of battles arrives, each battle is
 * simulated and the fight view stays up until a timer runs out or the game state shows the fight
 * has ended. Before a fight, the board is turned into a string key, so the simulation and a
 * background placement search run again only when that key changes. The search thread reads the
 * shared key to drop outdated work and writes the hint fields that later renders read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace TrenerUstawki
{
public partial class OknoTrenera : Window
{
    /// <summary>
    /// Badge rows get a text made of a prefix and the joined contents, and their visuals are built
    /// lazily through Element. Opponent rows and the partner rows are added even when no tribes are
    /// known yet.
    /// </summary>
    private List<Wiersz> WierszeLobby(StanGry s)
    {
        List<Wiersz> w = new List<Wiersz>();
        if (s.PlemionaWGrze.Count > 0)
        {
            List<Tuple<string, bool>> plemiona = s.PlemionaWGrze.Select(p =>
            {
                int[] wzmocnienie = null;
                // A tribe counts as buffed when its Wzmocnienia entry has a positive first or
                // second value. For example, {1,0} gives the label "Name  +1/+0" and a green
                // badge.
                bool wzm = s.Wzmocnienia != null && s.Wzmocnienia.TryGetValue(p, out wzmocnienie) && (wzmocnienie[0] > 0 || wzmocnienie[1] > 0);
                string n = Nazwa(p);
                if (wzm) n = n + "  +" + wzmocnienie[0] + "/+" + wzmocnienie[1];
                return Tuple.Create(n, wzm);
            }).ToList();
            w.Add(new Wiersz(J.T("PLEMIONA W GRZE", "TRIBES IN GAME"), Zloty, true));
            w.Add(new Wiersz("T|" + string.Join(",", plemiona.Select(x => x.Item1).ToArray()), Bialy, false)
            {
                Element = () => Styl.RzadPlakietek(plemiona.Select(x => Styl.Plakietka(x.Item1, x.Item2 ? Zielony : Bialy)).ToArray())
            });
            if (plemiona.Any(x => x.Item2))
                w.Add(new Wiersz(J.T("Zielone: karty plemienia w karczmie mają +atak/+zdrowie.", "Green: that tribe's tavern cards have +attack/+health."), Szary, false) { Rozmiar = 11 });
        }

        // Opponents with no main tribe are skipped. Groups are sorted by count, highest first, and
        // ties are broken by ordinal tribe id, so equal counts keep the same order on every
        // refresh.
        List<KeyValuePair<string, int>> rywale = s.Rywale.Where(r => r.GlownePlemie != null)
            .GroupBy(r => r.GlownePlemie)
            .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
            .OrderByDescending(k => k.Value)
            .ThenBy(k => k.Key, StringComparer.Ordinal)
            .ToList();
        if (rywale.Count > 0)
        {
            string moje = s.GlownePlemie;
            List<Tuple<string, bool>> el = rywale.Select(k => Tuple.Create(Nazwa(k.Key) + " ×" + k.Value, k.Key == moje && k.Value >= 1)).ToList();
            w.Add(new Wiersz(J.T("RYWALE ZBIERAJĄ", "OPPONENTS COLLECT"), Zloty, true));
            // Each entry's text includes its highlight flag, so the row text changes whenever a
            // badge colour would change.
            w.Add(new Wiersz("R|" + string.Join(",", el.Select(x => x.Item1 + x.Item2).ToArray()), Bialy, false)
            {
                Element = () => Styl.RzadPlakietek(el.Select(x => Styl.Plakietka(x.Item1, x.Item2 ? Pomaranczowy : Niebieski)).ToArray())
            });
            if (moje != null)
            {
                int ile = rywale.Where(k => k.Key == moje).Select(k => k.Value).FirstOrDefault();
                // The rarity warning appears only when two or more opponents share our main tribe.
                if (ile >= 2)
                    w.Add(new Wiersz(Nazwa(moje) + J.T(" zbiera też ", " is also collected by ") + ile + J.T(" rywali – karty będą rzadsze.", " opponents – cards will be rarer."), Pomaranczowy, false) { Rozmiar = 12.5 });
            }
        }
        w.AddRange(WierszePartnera(s));
        return w;
    }

    private static Tuple<string, Brush, bool> L(string t, Brush b, bool pogrubiony)
    {
        return Tuple.Create(t, b, pogrubiony);
    }

    private void DodajNajlepszyZakup(List<Wiersz> w)
    {
        // Shows only when a buy reason has been set, the "karczma" feature is on, a state exists
        // and no fight is running.
        if (_powodZakupu == null || !Funkcje.On("karczma") || _stan == null || _stan.Walka) return;
        w.Add(new Wiersz("", Bialy, false));
        w.Add(new Wiersz(J.T("NAJLEPSZY ZAKUP TERAZ", "BEST BUY NOW"), Zloty, true) { Rozmiar = 12 });
        w.Add(new Wiersz(_powodZakupu, Bialy, false) { Rozmiar = 12 });
    }

    private void DodajZmianeBuildu(List<Wiersz> w, StanGry s, Build wybrany)
    {
        // Pivot suggestions start from turn 4.
        if (s.Tura < 4) return;
        List<Podpowiedz> pasujace = Buildy.Dopasuj(s);
        Podpowiedz obecny = pasujace.FirstOrDefault(p => p.Build.Id == wybrany.Id);
        Podpowiedz inny = pasujace.FirstOrDefault(p => p.Build.Id != wybrany.Id);
        // The other build needs at least two owned cards. If the current build is among the
        // matches, the other must also score at least 1.5 higher: against a current score of 3.0,
        // 4.4 is hidden and 4.5 is shown.
        if (inny == null || inny.Mam < 2 || obecny != null && inny.Wynik < obecny.Wynik + 1.5) return;
        w.Add(new Wiersz("", Bialy, false));
        string id = inny.Build.Id;
        Wiersz wiersz = new Wiersz(J.T("↻ Możesz przejść na ", "↻ You can pivot to ") + inny.Build.Nazwa
            + J.T(": masz już ", ": you already have ") + string.Join(", ", inny.Posiadane.Take(4).ToArray())
            + (inny.Brakujace.Count > 0 ? J.T(". Brakuje: ", ". Missing: ") + string.Join(", ", inny.Brakujace.Take(3).ToArray()) : "")
            + J.T(" (kliknij, żeby zmienić)", " (click to switch)"), Niebieski, false);
        wiersz.Rozmiar = 12;
        // Clicking stores the new build id together with the current game's StartGry.
        wiersz.Klik = () => { _wybranyBuild = id; _graWyboru = _stan.StartGry; };
        w.Add(wiersz);
    }

    /// <summary>
    /// Returns an empty list without build data. It returns the detail view when a build is chosen,
    /// a waiting line before any tribe is known, and otherwise the suggestion list.
    /// </summary>
    private List<Wiersz> WierszeBuildow(StanGry s, Build wybrany)
    {
        List<Wiersz> w = new List<Wiersz>();
        if (!Buildy.MamDane) return w;
        if (wybrany != null)
        {
            w.Add(new Wiersz("B|" + wybrany.Id, Bialy, false)
            {
                Element = () => Kafelki.Build(wybrany.Ocena, wybrany.Nazwa, J.T("trudność: ", "difficulty: ") + wybrany.TrudnoscPl, true)
            });
            foreach (string rola in new[] { "CORE", "ADDON" })
            {
                // The ADDON section also gathers REWARD cards. A role with no cards adds no
                // header.
                List<KartaBuildu> karty = wybrany.Karty.Where(k => k.Rola == rola || rola == "ADDON" && k.Rola == "REWARD").ToList();
                if (karty.Count == 0) continue;
                int mam = karty.Count(k => s.MojeKarty.Contains(k.Id));
                w.Add(new Wiersz("", Bialy, false));
                string naglowek = (rola == "CORE" ? J.T("KLUCZOWE ", "CORE ") : J.T("DODATKI ", "ADDONS ")) + mam + "/" + karty.Count;
                w.Add(new Wiersz(naglowek, rola == "CORE" ? Zloty : Szary, true) { Rozmiar = 12 });
                // Cards are sorted by tier, then by name. Tier 0 sorts as 9, so cards without a
                // known tier go last.
                foreach (KartaBuildu k in karty.OrderBy(k2 => Karty.Poziom(k2.Id) == 0 ? 9 : Karty.Poziom(k2.Id)).ThenBy(k2 => k2.Nazwa))
                {
                    bool ma = s.MojeKarty.Contains(k.Id);
                    bool wKarczmie = s.Karczma.Any(x => x.Value == k.Id);
                    bool kluczowa = rola == "CORE";
                    // The pair mark needs the card to be owned and a Pary key equal to the card's
                    // name.
                    bool para = ma && s.Pary.Any(p => p.Key == k.Nazwa);
                    int poziom = Karty.Poziom(k.Id);
                    // Every flag the tile shows is also in the text, so the text changes whenever
                    // the tile would.
                    Wiersz wiersz = new Wiersz("K|" + k.Id + "|" + ma + "|" + wKarczmie + "|" + poziom + "|" + para, Bialy, false);
                    wiersz.Element = () => Kafelki.Karta(k.Id, k.Nazwa, poziom, ma, wKarczmie, kluczowa, para);
                    wiersz.KartaId = k.Id;
                    w.Add(wiersz);
                }
            }
            if (!string.IsNullOrEmpty(wybrany.KiedyWejsc))
            {
                w.Add(new Wiersz("", Bialy, false));
                w.Add(new Wiersz(J.T("Wejdź, gdy masz: ", "Go for it when you have: ") + wybrany.KiedyWejsc, Szary, false));
            }
            DodajZmianeBuildu(w, s, wybrany);
            DodajNajlepszyZakup(w);
            DodajSprzedaz(w, _stan, wybrany);
            w.Add(new Wiersz("", Bialy, false));
            Wiersz zmien = new Wiersz(J.T("× Zmień build", "× Change build"), Pomaranczowy, false);
            zmien.Klik = () => { _wybranyBuild = null; };
            w.Add(zmien);
            return w;
        }
        if (s.PlemionaWGrze.Count == 0)
        {
            w.Add(new Wiersz(J.T("Czekam na pierwszą karczmę...", "Waiting for the first tavern..."), Szary, false));
            return w;
        }
        List<Podpowiedz> podpowiedzi = Buildy.Dopasuj(s);
        if (podpowiedzi.Count == 0) return w;
        DodajNajlepszyZakup(w);
        DodajSprzedaz(w, _stan, null);
        w.Add(new Wiersz(J.T("Kliknij build, żeby go grać", "Click a build to play it")
            + (s.PlemionaWGrze.Count < 5 ? J.T(" (znane plemiona: ", " (known tribes: ") + s.PlemionaWGrze.Count + "/5)" : "") + ":", Szary, false) { Rozmiar = 12 });
        foreach (Podpowiedz podpowiedz in podpowiedzi.Take(6))
        {
            Build b = podpowiedz.Build;
            string id = b.Id;
            string opis = b.TrudnoscPl + J.T("  ·  masz ", "  ·  you have ") + podpowiedz.Mam + "/" + podpowiedz.Wszystkich + J.T(" kluczowych", " core")
                + (podpowiedz.Rywale > 0 ? J.T("  ·  zbiera też rywali: ", "  ·  also collected by: ") + podpowiedz.Rywale : "");
            // The text holds the whole description, so a change in owned or rival counts
            // rebuilds the tile.
            Wiersz wiersz = new Wiersz("L|" + id + "|" + opis, Bialy, false);
            bool dobry = podpowiedz.Mam >= 2;
            wiersz.Element = () => Kafelki.Build(b.Ocena, b.Nazwa, opis, dobry);
            wiersz.Klik = () => { _wybranyBuild = id; _graWyboru = _stan.StartGry; };
            w.Add(wiersz);
        }
        return w;
    }

    private void NowaWalka(StanGry nowy)
    {
        if (nowy.Bitwy == null || nowy.Bitwy.Count == 0) return;
        // Round key: turn × 100 + number of battles, so turn 7 with 3 battles gives 703.
        int runda = nowy.Bitwy[0].Tura * 100 + nowy.Bitwy.Count;
        if (runda == _rundaBitew) return;                       //to samo okienko co poprzednio
        // If the previous fight is still on screen, its start time, pre-fight snapshot and gold
        // are kept.
        bool poprzedniaNaEkranie = WalkaNaEkranie();            //stara runda jeszcze odgrywa – nie gub jej czasu
        _rundaBitew = runda;
        // The pre-fight build view is kept only when the state was in placement and not finished.
        if (!poprzedniaNaEkranie) { _bitwyOd = DateTime.Now; _stanPrzedWalka = (_stan != null && _stan.WUstawce && !_stan.Zakonczona) ? _stan : null;
                    _zlotoPrzyBitwie = nowy.Zloto; }                                //widok budowania sprzed bitwy
        // A battle missing either side gets a null result. SredniWynik leaves nulls out of the
        // average.
        _wynikiBitew = nowy.Bitwy.Select(b => (b.Nasi.Count > 0 && b.Ich.Count > 0) ? Symulator.Licz(b, 2000) : null).ToList();
        int ataki = nowy.Bitwy.Sum(b => b.Ataki);
        // Display time is 7 s plus 1.3 s per attack, clamped to 10–90 s. 20 attacks give 33 s, and
        // 2 attacks give 9.6 s, raised to 10 s.
        double sek = Math.Max(10.0, Math.Min(90.0, 7.0 + 1.3 * ataki));
        _walkaDo = _bitwyOd.AddSeconds(sek);
    }

    /// <summary>
    /// Uses the turn counters when the state is in placement with both counters positive. Otherwise
    /// it falls back to the timer set in NowaWalka.
    /// </summary>
    private bool WalkaNaEkranie()
    {
        StanGry s = _stan;
        if (s != null && s.WUstawce && s.TurnNaEkranie > 0 && s.TurnLog > 0)
        {
            // While the fight is not finished, the finish timestamp is reset. The fight counts as
            // on screen when the displayed turn is even or still behind the log.
            if (!s.Zakonczona) { _zakonczonaOd = DateTime.MinValue; return s.TurnNaEkranie % 2 == 0 || s.TurnNaEkranie < s.TurnLog; }
            if (_zakonczonaOd == DateTime.MinValue) _zakonczonaOd = DateTime.Now;
            // Once the fight is finished, the view stays up until its end is shown, or for at most
            // 150 s.
            if (!s.KoniecNaEkranie) return (DateTime.Now - _zakonczonaOd).TotalSeconds < 150.0;   //po 150 s i tak pokazuj
            return false;
        }
        if (DateTime.Now >= _walkaDo) return false;
        // After 3 s, gold dropping below the amount held at the battle start ends the timer early.
        // Negative gold is ignored.
        if ((DateTime.Now - _bitwyOd).TotalSeconds > 3 && _stan != null && _stan.Zloto >= 0 && _stan.Zloto < _zlotoPrzyBitwie)
        { _walkaDo = DateTime.Now; return false; }
        return true;
    }

    private bool BitwyAktualne(StanGry s)
    {
        return s.Bitwy != null && s.Bitwy.Count > 0 && _wynikiBitew != null && WalkaNaEkranie();
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 0.456 gives "46%" and 0.125 gives "12%".
    /// </summary>
    private static string Proc(double x) { return Math.Round(x * 100).ToString(CultureInfo.InvariantCulture) + "%"; }

    //średnia wszystkich bitew z ostatniej rundy, skalibrowana
    private double[] SredniWynik()
    {
        // Each non-null result needs at least six entries, because slots 0–5 are averaged.
        List<double[]> wyniki = _wynikiBitew.Where(r => r != null).ToList();
        if (wyniki.Count == 0) return null;
        double[] sr = new double[6];
        for (int i = 0; i < 6; i++)
        {
            sr[i] = wyniki.Average(r => r[i]);
        }
        return Kalibruj(sr);
    }

    private static double[] Kalibruj(double[] sr)
    {
        // Only the win chance comes from Walki.Wygrana. The rest is split between draw and loss in
        // their raw ratio: with a raw draw of 0.2, a raw loss of 0.3 and a calibrated win of 0.6,
        // the draw becomes 0.2/0.5 × 0.4 = 0.16.
        double wygrana = Walki.Wygrana(sr[0]);
        double reszta = sr[1] + sr[2];
        double remis = reszta > 0 ? sr[1] / reszta * (1 - wygrana) : 0;
        double przegrana = Math.Max(0, 1 - wygrana - remis);
        // Lethal shares are scaled by the same factor as their outcome and capped at it. A raw win
        // of 0.5 with a raw lethal win of 0.1 and a calibrated win of 0.6 gives 0.12.
        double wygranaZabojcza = sr[0] > 0 ? Math.Min(wygrana, sr[3] * wygrana / sr[0]) : 0;
        double przegranaZabojcza = sr[2] > 0 ? Math.Min(przegrana, sr[4] * przegrana / sr[2]) : 0;
        return new double[] { wygrana, remis, przegrana, wygranaZabojcza, przegranaZabojcza, sr.Length > 5 ? sr[5] : 0 };
    }

    private double[] WynikPrzedWalka(StanGry s)
    {
        MigawkaWalki m = s.PrzedWalka;
        if (m == null || m.Nasi.Count == 0 || m.Ich.Count == 0) return null;
        StringBuilder sb = new StringBuilder();
        // The key holds every value the simulation reads for each minion. An unchanged key returns
        // the cached result without simulating again.
        sb.Append(m.Rywal).Append('|').Append(m.NaszPoziom).Append('|').Append(m.NaszeZycie).Append('|').Append(m.IchZycie).Append('|').Append(m.LimitObrazen).Append('|');
        foreach (StronnikSym x in m.Nasi.Concat(m.Ich))
        {
            sb.Append(x.Atak).Append(',').Append(x.Zdrowie).Append(',').Append(x.Pozycja)
              .Append(x.Tarcza ? "t" : "").Append(x.Prowokacja ? "p" : "").Append(x.Odrodzenie ? "o" : "")
              .Append(x.Jad ? "j" : "").Append(x.Szal ? "s" : "").Append(';');
        }
        string klucz = sb.ToString();
        if (klucz != _kluczPrzed)
        {
            _kluczPrzed = klucz;
            _wynikPrzed = Kalibruj(Symulator.Licz(m, 1500));
        }
        return _wynikPrzed;
    }

    private string PodpowiedzUstawienia(MigawkaWalki m)
    {
        if (m == null || m.Nasi.Count < 2 || m.Ich.Count == 0) return null;
        // Reuses the key WynikPrzedWalka stored, so that method must run first for the same
        // snapshot.
        string klucz = _kluczPrzed;
        if (klucz != _kluczUstawienia)
        {
            lock (_blokUstawienia)
            {
                _kluczUstawienia = klucz;
                // Old results are cleared before the new search starts, so an outdated hint
                // disappears at once.
                _podpowiedzUstawienia = null;
                _celUstawienia = null;
                _ustawienieDla = null;
            }
            // The thread gets copies with our minions sorted by position, so its renumbering and
            // swaps never touch the live snapshot.
            MigawkaWalki kopia = new MigawkaWalki
            {
                Walka = m.Walka, Tura = m.Tura, NaszPoziom = m.NaszPoziom, IchPoziom = m.IchPoziom,
                NaszeZycie = m.NaszeZycie, IchZycie = m.IchZycie, LimitObrazen = m.LimitObrazen,
                Nasi = m.Nasi.OrderBy(x => x.Pozycja).Select(x => x.Kopia()).ToList(),
                Ich = m.Ich.Select(x => x.Kopia()).ToList()
            };
            // Returns at once. The hint shows on a later call after the thread has set it.
            new Thread(() => LiczUstawienie(kopia, klucz)) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }
        return _podpowiedzUstawienia;
    }

    private void LiczUstawienie(MigawkaWalki m, string klucz)
    {
        try
        {
            // Renumbers positions 1..n in the sorted order, so gaps in the original positions do
            // not matter.
            for (int i = 0; i < m.Nasi.Count; i++) m.Nasi[i].Pozycja = i + 1;
            double start = Symulator.Licz(m, 800)[0];
            double najlepszy = start;
            // A greedy search of up to three rounds. Each round tries every pair swap and keeps
            // the best one that beats the current chance by more than 0.02.
            for (int krok = 0; krok < 3; krok++)
            {
                int bi = -1, bj = -1;
                double lepszy = najlepszy;
                for (int i = 0; i < m.Nasi.Count; i++)
                {
                    for (int j = i + 1; j < m.Nasi.Count; j++)
                    {
                        // Stops as soon as a newer board key has replaced this one.
                        if (klucz != _kluczUstawienia) return;
                        Zamien(m, i, j);
                        double wynik = Symulator.Licz(m, 800)[0];
                        Zamien(m, i, j);
                        // Each candidate swap is undone right after it is simulated. For example,
                        // with najlepszy at 0.40, a swap scoring 0.41 is rejected, one scoring
                        // 0.43 is kept, and a later one scoring 0.44 replaces it.
                        if (wynik > najlepszy + 0.02 && wynik > lepszy) { lepszy = wynik; bi = i; bj = j; }
                    }
                }
                if (bi < 0) break;
                Zamien(m, bi, bj);
                najlepszy = lepszy;
            }
            // The key check and the writes hold the lock, so a newer board cannot clear the
            // fields between them and then get this board's hint.
            lock (_blokUstawienia)
            {
                if (klucz != _kluczUstawienia) return;
                // A hint appears only when the total gain is at least 0.05. Going from 0.42 to
                // 0.49 shows "+7".
                if (najlepszy - start >= 0.05)
                {
                    // Target positions follow the copy's list order, which is our minions sorted
                    // by their original position.
                    _celUstawienia = m.Nasi.Select(x => x.Pozycja).ToArray();
                    _ustawienieDla = klucz;
                    _podpowiedzUstawienia = J.T("Lepsze ustawienie: +", "Better placement: +") + Math.Round((najlepszy - start) * 100)
                        + J.T(" pkt % wygranej. Ustaw stronników według numerów na planszy: 1 = pierwszy od lewej.", " pts win chance. Order your minions by the numbers on your board: 1 = leftmost.");
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception the hint stays null, and only the message is logged.
            Pliki.Loguj("Ustawienie: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the Pozycja values are swapped and the list order stays the same, so calling it twice
    /// with the same pair restores the board.
    /// </summary>
    private static void Zamien(MigawkaWalki m, int i, int j)
    {
        int p = m.Nasi[i].Pozycja;
        m.Nasi[i].Pozycja = m.Nasi[j].Pozycja;
        m.Nasi[j].Pozycja = p;
    }

    private List<Wiersz> WierszeWalki(StanGry s) { return WierszeWalki(s, true); }
}
}
