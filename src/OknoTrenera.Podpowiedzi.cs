/*
 * Builds the coach overlay's advice text and hover popups from the current game state held in
 * `_stan`, using the rating, card-data and translation helpers. `WierszeWyboru`, `NajlepszyZakup`
 * and `WierszePartnera` turn a state snapshot into lines or an index. `SprawdzIntro` and
 * `SprawdzPodglad` decide whether a banner or a board popup should be shown, hidden or refreshed.
 * In duo games, `AktualizujPartnera` must run before the partner helpers: `KartaDlaPartnera`,
 * `PlemiePartnera` and `WierszePartnera` all read the `_partner` snapshot it keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TrenerUstawki
{
    public partial class OknoTrenera : Window
    {
        // Kolejność tak, jak stoją na ekranie (od lewej).
        List<Wiersz> WierszeWyboru(StanGry s)
        {
            var wiersze = new List<Wiersz>();
            // With no choice or a single choice there is nothing to compare, so the method returns
            // an empty list.
            if (s.Wybor == null || s.Wybor.Count < 2) return wiersze;

            // Domyślnie średnie MIEJSCE (od 1 do 8, niżej = lepiej).
            // Tylko gdy przedmiotu nie ma, spada na wpływ karty.
            var oceny = s.Wybor.Select(o => {
                var p = Oceny.Przedmiot(o.Value);
                // Items are rated by their average place. Other choices use the card impact, a
                // signed shift in finishing place where negative is better. A choice with neither
                // stays null and is shown as having no data.
                var w = p != null ? (double?)p.Srednia : Oceny.Wplyw(o.Value);
                return new { Nazwa = o.Key, Wartosc = w, Przedmiot = p != null };
            }).ToList();
            var konkrety = oceny.Where(o => o.Wartosc != null).ToList();
            if (konkrety.Count == 0) return wiersze;
            // Lower is better for both kinds of value, so the smallest value among the rated
            // choices is the one to highlight.
            double najlepszy = konkrety.Min(o => o.Wartosc.Value);
            // Numbers are always formatted with the Polish culture, so they use a decimal comma in
            // both languages: for example, 2.5 shows as "2,50".
            var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
            int nr = 0;
            foreach (var o in oceny)
            {
                nr++;
                string tekst; Brush kolor = Bialy;
                if (o.Wartosc == null) { tekst = J.T("brak danych", "no data"); kolor = Szary; }
                else
                {
                    double v = o.Wartosc.Value;
                    // Negative impact reads as "higher". For example, v = -0.42 gives "players
                    // finish 0,42 places higher", and v = 0.3 gives "0,30 places lower".
                    tekst = o.Przedmiot ? J.T("śr. miejsce ", "avg. place ") + v.ToString("0.00", pl)
                        : v < 0 ? J.T("gracze kończą o ", "players finish ") + (-v).ToString("0.00", pl) + J.T(" wyżej", " places higher")
                                : J.T("gracze kończą o ", "players finish ") + v.ToString("0.00", pl) + J.T(" niżej", " places lower");
                    // Green is used only when at least two choices have values and this one ties
                    // the minimum within 1e-9. A card whose impact is above 0.05 places lower is
                    // orange, and every other rated choice stays white.
                    if (konkrety.Count >= 2 && Math.Abs(v - najlepszy) < 1e-9) kolor = Zielony;
                    else if (!o.Przedmiot && v > 0.05) kolor = Pomaranczowy;
                }
                // The best choice gets a star instead of its ordinal, and its detail line turns
                // grey so only the title stands out in green.
                bool najlepszyRuch = ReferenceEquals(kolor, Zielony);
                wiersze.Add(new Wiersz((najlepszyRuch ? "★ " : nr + ". ") + o.Nazwa, najlepszyRuch ? Zielony : Bialy, true) { Rozmiar = 13 });
                wiersze.Add(new Wiersz("    " + tekst, ReferenceEquals(kolor, Zielony) ? Szary : kolor, false) { Rozmiar = 12 });
            }
            wiersze.Add(new Wiersz(J.T("Kolejność jak na ekranie, od lewej. Dane: Firestone, ostatni tydzień.", "Same order as on screen, from the left. Data: Firestone, last week."), Szary, false) { Rozmiar = 11 });
            return wiersze;
        }

        // Jaki zakup jest najlepszy w tej turze: liczy się wpływ karty w tej turze, zysk w następnej
        // walce, kluczowa karta buildu i plemię, które najczęściej masz. Nie ma takiego – wynik -1.
        int NajlepszyZakup(StanGry s, Build wybrany)
        {
            // The reason and name fields are cleared first, so an early return leaves no advice
            // from an earlier turn.
            _powodZakupu = null;
            _nazwaNajlepszegoZakupu = null;
            if (s == null || s.Tura < 1 || s.Karczma == null || s.Karczma.Count == 0) return -1;

            // Co gracz ma najczęściej, dostaje zniżkę.
            var najczestszePlemie = s.MojeKarty.SelectMany(id => Karty.Plemiona(id) ?? new string[0])
                .Where(p => p != "ALL").GroupBy(p => p).Select(g => new { P = g.Key, N = g.Count() })
                .OrderByDescending(x => x.N).FirstOrDefault();
            // Without a chosen build the set stays empty, so no card receives the key-card bonus.
            var kluczowe = wybrany != null ? new HashSet<string>(wybrany.Kluczowe.Select(k => k.Id)) : new HashSet<string>();
            // Only a score below -0.05 can be picked, so a neutral shop leaves the result at -1.
            int najlepszy = -1; double minW = -0.05;   // być w minusie, żeby w ogóle cokolwiek wskazać
            string powod = null, nazwa = null;
            for (int i = 0; i < s.Karczma.Count; i++)
            {
                var k = s.Karczma[i].Value;
                // Cards listed as tavern spells are never recommended.
                if (s.CzaryKarczmy != null && s.CzaryKarczmy.Contains(k)) continue;   // czary karczmy pomijamy
                var wpl = Oceny.WplywWTurze(k, s.Tura);
                double zysk = ZyskZakupu(s.Karczma[i].Key);
                // A card with no turn-impact data is considered only when its next-fight gain is
                // at least 0.05.
                if (wpl == null && zysk < 0.05) continue;
                bool pasujePlemie = najczestszePlemie != null && najczestszePlemie.N >= 2 && (Karty.Plemiona(k) ?? new string[0]).Any(p => p == najczestszePlemie.P);
                bool kluczowa = kluczowe.Contains(k);
                // Score = turn impact minus next-fight gain, and lower is better. Example: impact
                // -0.10 and gain 0.04 give -0.14. With the player's top tribe at 3 copies, the
                // tribe bonus of 0.18 brings it to -0.32. A key build card takes off another 0.12,
                // for -0.44.
                double wynik = (wpl ?? 0) - zysk;   // im niżej, tym lepszy ruch
                // The tribe bonus grows by 0.06 per owned copy and is capped at 0.25, so it stops
                // growing after 4 copies (0.24). The top tribe must have at least 2 copies, and
                // "ALL" is excluded from counting.
                if (pasujePlemie) wynik -= Math.Min(0.25, 0.06 * najczestszePlemie.N);
                if (kluczowa) wynik -= 0.12;
                // A strict comparison means that on a tie the leftmost shop slot keeps the pick.
                if (wynik < minW)
                {
                    minW = wynik; najlepszy = i;
                    nazwa = Karty.Nazwa(k) ?? k;
                    var powody = new List<string>();
                    if (kluczowa) powody.Add(J.T("kluczowa karta Twojego buildu", "a core card of your build"));
                    // The gain is shown in points: a gain of 0.07 reads "+7 pts".
                    if (zysk >= 0.03) powody.Add(J.T("szanse w następnej walce +", "next-fight odds +") + Math.Round(zysk * 100) + J.T(" pkt", " pts"));
                    if (wpl != null && wpl.Value < -0.02) powody.Add(J.T("gracze, którzy ją kupują w tej turze, kończą średnio o ", "players who buy it this turn finish ") + Math.Abs(wpl.Value).ToString("0.0#") + J.T(" miejsca wyżej", " places higher on average"));
                    if (pasujePlemie) powody.Add(J.T("pasuje do Twoich kart (", "fits your cards (") + Nazwa(najczestszePlemie.P) + " ×" + najczestszePlemie.N + ")");
                    // The reasons are rebuilt only when a new best card is found, so they always
                    // describe the final pick.
                    powod = nazwa + (powody.Count > 0 ? ": " + string.Join(" · ", powody.ToArray()) : "");
                }
            }
            // The reason and name are stored in fields so other code can show them next to the
            // returned slot index.
            _powodZakupu = powod; _nazwaNajlepszegoZakupu = nazwa;
            return najlepszy;
        }

        void SprawdzIntro(StanStandard std, bool blokada)
        {
            // The banner is skipped when it is turned off in the settings or disabled as a
            // feature.
            if (!_notatki.Animacja || !Funkcje.On("animacja")) return;
            string klucz = null, tytul = null, sub = null;
            if (_stan.WUstawce && !_stan.Zakonczona && _stan.StartGry != null && _stan.Tura <= 1)
            {
                // The key combines the mode prefix with the game start value, so each game shows
                // its banner at most once.
                klucz = "u|" + _stan.StartGry;
                tytul = J.T("USTAWKA", "BATTLEGROUNDS") + (_stan.Duo ? " · DUO" : "");
                sub = blokada
                    ? J.T("Za darmo: szanse walki. Pełna wersja włączy tempo, buildy i resztę podpowiedzi.", "Free: combat odds. The full version turns on tempo, builds and all the other tips.")
                    : J.T("Trener włączony: tempo i poziom karczmy, buildy, szanse walki", "Coach on: tempo and tavern tier, builds, combat odds");
            }
            else if (_notatki.Standard && std != null && std.WGrze && !std.Zakonczona && std.StartGry != null && std.Tura <= 1)
            {
                klucz = "s|" + std.StartGry;
                // Splitting always yields at least one part, so the first part of the mode name
                // becomes the title, uppercased in the active language's culture.
                var czesci = std.NazwaTrybu.Split(new[] { " · " }, StringSplitOptions.None);
                tytul = czesci[0].ToUpper(J.EN ? System.Globalization.CultureInfo.InvariantCulture : new System.Globalization.CultureInfo("pl-PL"));
                // druga część nazwy trybu idzie do podtytułu z wielkiej litery
                sub = (czesci.Length > 1 ? char.ToUpper(czesci[1][0]) + czesci[1].Substring(1) + " · " : "") + J.T("tracker talii i przeciwnika włączony", "deck and opponent tracker on");
            }
            // Nothing is shown outside the first turn or when this game's banner has already been
            // handled.
            if (klucz == null || klucz == _kluczIntro) return;
            // The banner needs the game window on top and a game area at least 200 units tall to
            // be placed in.
            if (!HearthstoneNaWierzchu() || !OknoStrzalki.ObszarGry(this, out Rect obszar) || obszar.Height < 200) return;
            // The key is stored before showing, so a failing `Pokaz` is logged once rather than
            // retried on every check.
            _kluczIntro = klucz;   // od razu – choćby pokazanie się nie udało
            try { _intro.Pokaz(tytul, sub, obszar); }
            catch (Exception ex) { Pliki.Loguj("Intro: " + ex.Message); }
        }

        // Najechanie na gracza w tablicy -> plansza jego OSTATNIEJ walki.
        void SprawdzPodglad()
        {
            try
            {
                var s = _stan;
                // Any failed condition hides the popup, so it disappears as soon as the game, the
                // feature, the licence or the window state no longer allow it.
                if (s == null || !Funkcje.On("podglad") || Licencja.Zablokowane || !s.WUstawce || s.Zakonczona || s.Tura <= 0 || s.Tablica == null || s.Tablica.Count == 0
                    || !HearthstoneNaWierzchu() || !OknoStrzalki.ObszarGry(this, out Rect obszar) || obszar.Height < 200) { _podglad.Schowaj(); return; }
                if (!GetCursorPos(out PUNKT p)) { _podglad.Schowaj(); return; }
                double sx = 1, sy = 1;
                var src = PresentationSource.FromVisual(this);
                // The device-to-WPF scale factors convert the cursor position from screen pixels
                // into the same units as the game area. The factor stays 1 when the window has no
                // presentation source.
                if (src != null && src.CompositionTarget != null) { sx = src.CompositionTarget.TransformFromDevice.M11; sy = src.CompositionTarget.TransformFromDevice.M22; }
                // znormalizowane wysokością obszaru gry, nie szerokością
                double xn = (p.X * sx - (obszar.Left + obszar.Width / 2)) / obszar.Height;
                double yn = (p.Y * sy - obszar.Top) / obszar.Height;
                // The cursor must lie inside a fixed band: horizontally between -0.70 and -0.53
                // game-area heights from the centre, and vertically between 0.148 and 0.845
                // heights from the top. Otherwise the popup hides.
                if (xn < -0.70 || xn > -0.53 || yn < 0.148 || yn >= 0.845) { _podglad.Schowaj(); return; }
                int n = s.Duo ? 4 : 8;
                double wN = 0.697 / n;
                // The band is split into n equal rows. Example: with 8 players, wN = 0.0871, and
                // yn = 0.30 gives (0.30 - 0.148) / 0.0871 = 1.74, so row 1 and place 2. `Math.Min`
                // keeps rounding at the bottom edge from producing row n.
                int i = Math.Min(n - 1, (int)((yn - 0.148) / wN));
                int miejsce = i + 1;
                // Sorting by `Ja` puts other players before the user. A place held only by the
                // user has nothing to preview.
                var gracze = s.Tablica.Where(t => t.Miejsce == miejsce).OrderBy(t => t.Ja).ToList();
                if (gracze.Count == 0 || gracze.All(g => g.Ja)) { _podglad.Schowaj(); return; }
                var sb = new System.Text.StringBuilder();
                // The key is made of the place, the turn, each player's card and tier, and the
                // turn and board size of any stored board. It therefore changes whenever the shown
                // content would change.
                sb.Append(miejsce).Append('|').Append(s.Tura);
                foreach (var g in gracze)
                {
                    sb.Append('|').Append(g.Karta).Append('@').Append(g.Poziom);
                    if (s.PlanszeRywali.TryGetValue(g.Karta, out var m)) sb.Append(':').Append(m.Tura).Append(':').Append(m.Ich.Count);
                }
                if (_partner != null) sb.Append("|p").Append(_partner.Tura);   // świeża walka partnera też odświeża okno
                double left = obszar.Left + obszar.Width / 2 - 0.52 * obszar.Height, top = obszar.Top + (0.148 + i * wN) * obszar.Height;
                // The content is passed as a callback instead of being built here. The row's top
                // edge is placed at the hovered row's offset inside the band.
                _podglad.Pokaz(sb.ToString(), () => TrescPodgladu(s, gracze), left, top, obszar.Bottom);
            }
            catch (Exception ex) { _podglad.Schowaj(); Pliki.Loguj("Podglad: " + ex.Message); }
        }

        FrameworkElement TrescPodgladu(StanGry s, List<WpisTablicy> gracze)
        {
            var panel = new StackPanel { Width = 236 };
            bool jestemTu = gracze.Any(g => g.Ja);   // jestem na tym miejscu, więc drugi gracz to partner
            foreach (var g in gracze)
            {
                if (g.Ja) continue;
                string nazwa = g.Nazwa;
                // A missing name, or one containing an underscore but no space, is replaced by a
                // generic label.
                if (string.IsNullOrEmpty(nazwa) || (nazwa.IndexOf(' ') < 0 && nazwa.IndexOf('_') >= 0)) nazwa = jestemTu ? "Partner" : J.T("Rywal", "Opponent");
                MigawkaWalki m = null; List<StronnikSym> plansza = null;
                // When the user shares this place in duo, the other entry is the partner. Their
                // board comes from the partner's own combat, not from the rival boards.
                if (jestemTu && s.Duo) { m = _partner; if (m != null) plansza = m.Nasi; }   // plansza partnera z walki partnera
                else if (s.PlanszeRywali.TryGetValue(g.Karta, out m)) plansza = m.Ich;
                string wiek = null;
                // A snapshot from the current turn or later reads "this turn". Polish uses "tury"
                // for 2 to 4 and "tur" otherwise, so 5 becomes "5 tur temu".
                if (m != null) { int d = s.Tura - m.Tura; wiek = d <= 0 ? J.T("ta tura", "this turn") : d == 1 ? J.T("1 tura temu", "1 turn ago") : d + (d >= 2 && d <= 4 ? J.T(" tury temu", " turns ago") : J.T(" tur temu", " turns ago")); }
                // The tier from the table wins. Otherwise the snapshot's opponent tier is used,
                // except for the duo partner, whose snapshot's opponent is not this player.
                int pz = g.Poziom > 0 ? g.Poziom : (m != null && (!jestemTu || !s.Duo) ? m.IchPoziom : 0);
                if (pz > 0) wiek = J.T("poziom ", "tier ") + pz + (wiek != null ? " · " + wiek : "");
                if (panel.Children.Count > 0) panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Styl.Tytul(nazwa, wiek));
                if (plansza == null || plansza.Count == 0)
                    panel.Children.Add(new TextBlock { Text = jestemTu ? J.T("Brak planszy partnera z jego walki.", "No partner board from their combat yet.") : J.T("Jeszcze nie walczyliście – nie znam planszy.", "You haven't fought yet – board unknown."), Foreground = Szary, FontFamily = Styl.Tekstowa, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                else foreach (var st in plansza.OrderBy(q => q.Pozycja))
                {
                    // An id ending in "_G" is reduced to its base id for the name lookup, and the
                    // card is labelled golden.
                    string idKarty = st.Karta, idBazowe = idKarty != null && idKarty.EndsWith("_G", StringComparison.Ordinal) ? idKarty.Substring(0, idKarty.Length - 2) : idKarty;
                    string nazwaKarty = idBazowe != null ? Karty.Nazwa(idBazowe) : null;
                    panel.Children.Add(Kafelki.Stronnik(idBazowe, (nazwaKarty ?? "?") + (idKarty != idBazowe ? J.T(" (złoty)", " (golden)") : ""), st.Atak, st.Zdrowie, st.Tarcza, st.Prowokacja, st.Odrodzenie, st.Jad, st.Szal));
                }
            }
            return panel;
        }

        void AktualizujPartnera()
        {
            var s = _stan;
            if (s == null || !s.WUstawce || !s.Duo) { _partner = null; return; }
            // A new game start clears both the partner snapshot and the remembered hero.
            if (_partnerGra != s.StartGry) { _partner = null; _mojBohater = null; _partnerGra = s.StartGry; }
            // The user's hero is taken only outside combat.
            if (!s.Walka && !string.IsNullOrEmpty(s.Bohater)) _mojBohater = s.Bohater;   // nasz bohater poza walką
            if (_mojBohater == null || s.Bitwy == null) return;
            foreach (var b in s.Bitwy)
                if (!string.IsNullOrEmpty(b.NaszBohater) && b.NaszBohater != _mojBohater && b.Nasi.Count > 0) _partner = b;   // najnowsza walka partnera
        }

        // Plemię, które partner zbiera najczęściej (plansza z jego najnowszej walki).
        KeyValuePair<string, int> PlemiePartnera()
        {
            var c = new Dictionary<string, int>(StringComparer.Ordinal);
            // `_partner` is not checked here, so callers must make sure it is set first.
            foreach (var st in _partner.Nasi)
            {
                var pl = st.Karta == null ? null : Karty.Plemiona(st.Karta);
                if (pl == null) continue;
                // A minion with several tribes counts once for each, and "ALL" and empty names are
                // ignored.
                foreach (var p in pl) { if (p == "ALL" || p.Length == 0) continue; int wart; c.TryGetValue(p, out wart); c[p] = wart + 1; }
            }
            // Ties are broken by ordinal tribe name, so the result is stable between calls.
            var top = c.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).FirstOrDefault();
            // An empty count gives a default pair with a null key, reported as (null, 0).
            return top.Key != null ? top : new KeyValuePair<string, int>(null, 0);
        }

        // Filtr kart pasujących do plemienia partnera; null, gdy nie ma czego wskazać.
        Func<string, bool> KartaDlaPartnera()
        {
            if (_partner == null || _stan == null || !_stan.Duo) return null;
            var pp = PlemiePartnera();
            // A tribe seen fewer than 2 times is not treated as the partner's focus.
            if (pp.Key == null || pp.Value < 2) return null;
            string plemie = pp.Key; StanGry st = _stan;
            return id =>
            {
                var pl = Karty.Plemiona(id);
                // Cards without known tribes fall back to the comma-separated tribe list stored
                // for seen cards.
                if (pl == null && st.WidzianeKarty.TryGetValue(id, out var vs) && vs.Value != null)
                    pl = vs.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // "ALL" matches any tribe.
                return pl != null && (pl.Contains(plemie) || pl.Contains("ALL"));
            };
        }

        // Tylko dla plemienia, którego nie zbiera moja plansza, a pasuje do planszy partnera.
        bool DlaPartnera(string karta, string plemiePartnera, StanGry s)
        {
            var pl = Karty.Plemiona(karta);
            if (pl == null || !pl.Contains(plemiePartnera)) return false;
            // A card that fits the user's main tribe, or has "ALL", stays with the user.
            if (s.GlownePlemie != null && (pl.Contains(s.GlownePlemie) || pl.Contains("ALL"))) return false;   // mam ją ja
            Build wybrany = _wybranyBuild == null ? null : Buildy.Wszystkie.FirstOrDefault(b => b.Id == _wybranyBuild);
            return wybrany == null || !wybrany.Karty.Any(k => k.Id == karta);   // karta z mojego buildu zostaje u mnie
        }

        // Wiersze o partnerze w duo: co zbiera, co mu podać z ręki i co dla niego leży w karczmie.
        List<Wiersz> WierszePartnera(StanGry s)
        {
            var wiersze = new List<Wiersz>();
            if (!s.Duo || _partner == null) return wiersze;
            var pp = PlemiePartnera();
            wiersze.Add(new Wiersz("PARTNER", Zloty, true));
            string nazwaP = _partner.NaszBohater;
            if (string.IsNullOrEmpty(nazwaP) || (nazwaP.IndexOf(' ') < 0 && nazwaP.IndexOf('_') >= 0)) nazwaP = "Partner";
            // Without a tribe of at least 2 copies, only a "mixed board" line follows the header.
            if (pp.Key == null || pp.Value < 2) { wiersze.Add(new Wiersz(nazwaP + J.T(": mieszana plansza", ": mixed board"), Szary, false) { Rozmiar = 12.5 }); return wiersze; }
            string top = Nazwa(pp.Key);
            // The count is the tribe's occurrences out of the partner's board size, for example
            // "(4/7)".
            wiersze.Add(new Wiersz(nazwaP + J.T(" zbiera: ", " collects: ") + top + " (" + pp.Value + "/" + _partner.Nasi.Count + ")", Niebieski, false) { Rozmiar = 12.5 });
            // Duplicate hand cards are merged, and cards without a display name are dropped. At
            // most 3 names are shown.
            var zalecane = s.MojaReka.Distinct()
                .Where(k => DlaPartnera(k, pp.Key, s))
                .Select(k => Karty.Nazwa(k)).Where(n => !string.IsNullOrEmpty(n)).Take(3).ToList();
            if (zalecane.Count > 0) wiersze.Add(new Wiersz(J.T("Podaj partnerowi: ", "Pass to partner: ") + string.Join(", ", zalecane.ToArray()), Zielony, true) { Rozmiar = 12.5 });
            // Shop cards are filtered the same way, so at most 3 shop suggestions are listed.
            var wKarczmie = s.Karczma.Select(k => k.Value).Distinct()
                .Where(k => DlaPartnera(k, pp.Key, s))
                .Select(k => Karty.Nazwa(k)).Where(n => !string.IsNullOrEmpty(n)).Take(3).ToList();
            if (wKarczmie.Count > 0) wiersze.Add(new Wiersz(J.T("W karczmie dla partnera: ", "In tavern for partner: ") + string.Join(", ", wKarczmie.ToArray()), Szary, false) { Rozmiar = 12.5 });
            return wiersze;
        }
    }
}
