/*
 * Builds the overlay's standard-mode panels and manages the window's files and lifetime. Deck and
 * opponent rows are assembled as Wiersz lists from the reader's StanStandard, with draw
 * percentages, mulligan advice ranked from public data, then the player's own games, then card
 * cost, and win/loss balances. Statistics pages are written separately for solo and duo games and
 * opened in the default browser, and the notes file is reloaded only when its write time changes.
 * Position comes from a default scaled to the work area, then a saved layout file. The
 * saved-position flag stops default placement, and closing stops the reader, saves data and closes
 * every panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;

namespace TrenerUstawki
{
    public partial class OknoTrenera : Window
    {
        /// <summary>
        /// Brushes copied once from Styl so the row builders below can pass them straight to W.
        /// </summary>
        private static readonly Brush Zloty = Styl.Zloty;
        private static readonly Brush Bialy = Styl.Bialy;
        private static readonly Brush Szary = Styl.Szary;
        private static readonly Brush Zielony = Styl.Zielony;
        private static readonly Brush Pomaranczowy = Styl.Pomaranczowy;
        private static readonly Brush Czerwony = Styl.Czerwony;
        private static readonly Brush Niebieski = Styl.Niebieski;

        /// <summary>
        /// Current process id, read once when the type is initialised and stored as uint.
        /// </summary>
        private static readonly uint MojProces = (uint)Process.GetCurrentProcess().Id;

        private struct PUNKT { public int X, Y; }

        /// <summary>
        /// Loads all saved games and returns with a message if there are none; otherwise writes one
        /// HTML page per non-empty group and opens one of them. Any failure is logged and shown to
        /// the user.
        /// </summary>
        private void PokazStatystyki()
        {
            try
            {
                var wszystkie = Historia.Wczytaj();
                if (wszystkie.Count == 0)
                {
                    System.Windows.MessageBox.Show(J.T(
                        "Nie ma jeszcze zapisanych gier.\n\n" +
                        "Trener zapisuje każdą skończoną grę w Ustawce. Przy pierwszym uruchomieniu " +
                        "wczytuje też gry ze starszych logów Hearthstone – to może potrwać kilka minut.",
                        "No saved games yet.\n\n" +
                        "Trener Ustawki saves every finished Battlegrounds game. On first start it also " +
                        "reads games from older Hearthstone logs – this may take a few minutes."), "Trener Ustawki");
                    return;
                }
                Directory.CreateDirectory(Pliki.Folder);
                // Osobne statystyki solo i duo.
                var solo = wszystkie.Where(g => g.Tryb != "duo").ToList();
                var duo = wszystkie.Where(g => g.Tryb == "duo").ToList();
                var plikDuo = Path.Combine(Pliki.Folder, "statystyki_duo.html");
                string linkStyl = "style='display:inline-block;margin:6px 0 14px;color:#e8c04a'";
                if (solo.Count > 0)
                {
                    // The cross-link is passed as null when the other group is empty; with 10 solo
                    // games and 0 duo only statystyki.html is written, without a link.
                    File.WriteAllText(Pliki.Statystyki, Statystyki.Html(solo,
                        "Ustawka – statystyki",
                        duo.Count > 0 ? "<a " + linkStyl + " href='statystyki_duo.html'>→ Statystyki duo (" + duo.Count + " gier)</a>" : null), Encoding.UTF8);
                }
                if (duo.Count > 0)
                {
                    File.WriteAllText(plikDuo, Statystyki.Html(duo,
                        "Ustawka duo – statystyki",
                        solo.Count > 0 ? "<a " + linkStyl + " href='statystyki.html'>→ Statystyki zwykłej Ustawki (" + solo.Count + " gier)</a>" : null), Encoding.UTF8);
                }
                // The history is non-empty here, so at least one group has games and the chosen
                // file was just written; solo is preferred when both exist.
                var cel = solo.Count > 0 ? Pliki.Statystyki : plikDuo;
                // UseShellExecute opens the page with whatever program is associated with .html
                // files.
                Process.Start(new ProcessStartInfo(cel) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Pliki.Loguj("Statystyki: " + ex);
                System.Windows.MessageBox.Show(J.T("Nie udało się przygotować statystyk: ",
                    "Could not prepare statistics: ") + ex.Message, "Trener Ustawki");
            }
        }

        /// <summary>
        /// Reloads the notes only when the file's write time differs from the last one seen, unless
        /// wymus forces it; a missing file keeps the current notes.
        /// </summary>
        private void WczytajNotatki(bool wymus)
        {
            try
            {
                if (!File.Exists(Pliki.Notatki)) { return; }
                var mt = File.GetLastWriteTime(Pliki.Notatki);
                // The time is stored before Notatki.Wczytaj runs, so if loading throws, the same
                // file is not retried until it changes again or a forced reload happens.
                if (!wymus && mt == _notatkiMtime) { return; }
                _notatkiMtime = mt;
                _notatki = Notatki.Wczytaj();
                // The log folder from the notes is handed to the reader on every reload, and
                // _ostatniWidok is dropped because the notes just changed.
                _czytnik.FolderZUstawien = _notatki.FolderLogow;
                _ostatniWidok = null;
            }
            catch (Exception ex) { Pliki.Loguj("Notatki: " + ex.Message); }
        }

        /// <summary>
        /// Creates the notes file with a starter [ZAWSZE] section on first use, written as UTF-8
        /// with a BOM, then opens it in Notepad; the path is quoted so spaces in it survive.
        /// </summary>
        private void OtworzNotatki()
        {
            try
            {
                if (!File.Exists(Pliki.Notatki))
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllText(Pliki.Notatki,
                        "[ZAWSZE]\r\nTu wpisz swoje notatki.\r\n", new UTF8Encoding(true));
                }
                Process.Start("notepad.exe", "\"" + Pliki.Notatki + "\"");
            }
            catch (Exception ex) { Pliki.Loguj("OtworzNotatki: " + ex.Message); }
        }

        /// <summary>
        /// Sets a default first: with a 1440-pixel-high work area s is 1.333, so the window sits
        /// 357 pixels left of the right edge. Saved values then override it, and any read or parse
        /// error leaves whatever was set so far.
        /// </summary>
        private void WczytajPozycje()
        {
            var area = SystemParameters.WorkArea;
            double s = area.Height / 1080.0;
            Left = area.Right - 268 * s;
            Top = area.Top + TempoY * s;
            try
            {
                if (File.Exists(Pliki.Pozycja))
                {
                    // Only the third field of Pliki.Pozycja is read here, as the extra panel
                    // scale.
                    var czPozycji = File.ReadAllText(Pliki.Pozycja).Split(';');
                    double skalaPozycji;
                    if (czPozycji.Length >= 3 && double.TryParse(czPozycji[2], NumberStyles.Float, CultureInfo.InvariantCulture, out skalaPozycji))
                    {
                        _dodatkowaSkala = skalaPozycji;
                    }
                }

                var plik = Uklad.Plik("tempo");
                if (!File.Exists(plik)) { return; }
                var cz = File.ReadAllText(plik).Split(';');
                double x, y;
                // A saved point is accepted only inside the virtual screen with a 50-pixel margin;
                // on one 1920×1080 screen at 0,0, x must lie between −50 and 1870.
                if (cz.Length >= 2 &&
                    double.TryParse(cz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(cz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                    x > SystemParameters.VirtualScreenLeft - 50 &&
                    x < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50 &&
                    y > SystemParameters.VirtualScreenTop - 50 &&
                    y < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
                {
                    Left = x;
                    Top = y;
                    // Marking the position as saved stops UstawTempoDomyslnie from moving the
                    // window later.
                    _tempoZapisane = true;
                }
                // Trzecia liczba: dodatkowa skala panelu –
                // dzięki niej widok wraca taki sam po ponownym uruchomieniu.
                double extra;
                // When both files hold a scale, the layout file's value is read last and wins.
                if (cz.Length >= 3 &&
                    double.TryParse(cz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out extra))
                {
                    _dodatkowaSkala = extra;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Does nothing once the position was loaded or dragged. Otherwise it asks Uklad for the
        /// default point and moves only when the change exceeds one pixel, so rounding noise never
        /// reassigns Left or Top.
        /// </summary>
        private void UstawTempoDomyslnie()
        {
            if (_tempoZapisane) { return; }
            Point p;
            if (!Uklad.Pozycja(this, TempoX, TempoY, true, out p)) { return; }
            if (Math.Abs(Left - p.X) > 1) { Left = p.X; }
            if (Math.Abs(Top - p.Y) > 1) { Top = p.Y; }
        }

        /// <summary>
        /// Writes "Left;Top;scale" in invariant culture, the same order WczytajPozycje parses;
        /// write errors are ignored and the old file stays.
        /// </summary>
        private void ZapiszPozycje()
        {
            try
            {
                Directory.CreateDirectory(Pliki.Folder);
                File.WriteAllText(Uklad.Plik("tempo"),
                    Left.ToString(CultureInfo.InvariantCulture) + ";" + Top.ToString(CultureInfo.InvariantCulture) +
                    ";" + _dodatkowaSkala.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }

        /// <summary>Standard: talia i rywal zamiast raportu mecza. Zwraca true, gdy ten widok wszedł.</summary>
        private bool OdswiezStandard(double skala)
        {
            // With Standard switched off in the notes, staly is null and the standard view stays
            // inactive.
            var staly = _notatki.Standard ? _czytnik.Standard : null;
            // Active only while a game is running and not yet finished; otherwise both standard
            // panels are hidden and the caller keeps its other view.
            bool aktywny = staly != null && staly.WGrze && !staly.Zakonczona;
            if (!aktywny)
            {
                _panelTalia.Schowaj(); _panelRywal.Schowaj(); return false;
            }

            // The other panels and the main window are hidden so only the deck and opponent panels
            // show, unless the window was forced visible from the menu.
            _panelBuildy.Schowaj(); _panelLobby.Schowaj(); _panelWalka.Schowaj();
            _panelWybor.Schowaj(); _podglad.Schowaj();
            if (Visibility == Visibility.Visible && !_zawszeZMenu) { Hide(); }

            // Archetype data for the current format is requested on each refresh, before
            // DodajMulligan matches against it.
            MulliganDane.Archetypy(staly.Format);
            bool pokaz = HearthstoneNaWierzchu() || _notatki.ZawszeWidoczny || _zawszeZMenu;
            // Rows are only built when the overlay should show and the feature is on; otherwise
            // null is passed to the panel.
            _panelTalia.Pokaz(pokaz && Funkcje.On("std_talia") ? WierszeTalii(staly) : null, skala);
            _panelRywal.Pokaz(pokaz && Funkcje.On("std_rywal") ? WierszeRywala(staly) : null, skala);
            return true;
        }

        private static Wiersz W(string t, Brush k, bool g) { return new Wiersz(t, k, g); }

        /// <summary>
        /// Row order: deck header and counts, mulligan advice during the mulligan, an unknown-deck
        /// warning, one tile per card, a legend, counters, then today's and this deck's balance.
        /// </summary>
        private List<Wiersz> WierszeTalii(StanStandard s)
        {
            var w = new List<Wiersz>();
            // Deck name falls back to the player's class name, then to a generic label.
            string nazwa = s.NazwaTalii ?? (s.MojaKlasa != null ? StanStandard.Klasa(s.MojaKlasa) : J.T("Talia", "Deck"));
            w.Add(W(nazwa + "  ·  " + s.NazwaTrybu, Zloty, true));
            w.Add(W(J.T("W talii: ", "In deck: ") + s.WTalii + J.T("   W ręce: ", "   In hand: ") + s.WRece +
                J.T("   Tura ", "   Turn ") + s.Tura, Szary, false));

            if (s.Mulligan && s.MojaRekaStart.Count > 0 && Funkcje.On("std_start"))
            {
                DodajMulligan(w, s);
            }

            if (!s.ZnamTalie)
            {
                var ostrz = W(BazaKart.MamDane
                    ? J.T("Nie znam listy kart. Skopiuj kod talii w Hearthstone i kliknij tutaj.",
                           "Deck list unknown. Copy the deck code in Hearthstone and click here.")
                    : J.T("Pobieram bazę kart…", "Downloading card data…"), Pomaranczowy, false);
                // The warning becomes clickable for import only after card data has loaded; before
                // that it just reports the download.
                if (BazaKart.MamDane) { ostrz.Klik = ImportujTalie; }
                w.Add(ostrz);
                if (s.Talia.Count > 0) { w.Add(W(J.T("JUŻ DOBRANE", "ALREADY DRAWN"), Zloty, true)); }
            }

            // Max(1, …) keeps the division valid when the deck is empty. For example, 2 copies
            // left of 20 cards gives round(10.0) = 10, shown as "×2  10%", and 1 of 30 gives 3%.
            int pula = Math.Max(1, s.WTalii);
            foreach (var kk in s.Talia)
            {
                string prawy;
                // Without a known list, a card not marked Dodana shows its total copy count
                // instead of a chance.
                if (!s.ZnamTalie && !kk.Dodana)
                {
                    prawy = "×" + kk.Wszystkie;   // sama talia: ile kopii tej karty masz
                }
                else if (kk.Zostalo == 0)
                {
                    prawy = "0";
                }
                else
                {
                    int pct = (int)Math.Round(100.0 * kk.Zostalo / pula);
                    prawy = (kk.Zostalo > 1 ? "×" + kk.Zostalo + "  " : "") + pct + "%";
                }
                // A card is dimmed only when the list is known, no copies remain and it was not
                // added during the game.
                bool przygas = s.ZnamTalie && kk.Zostalo == 0 && !kk.Dodana;
                // Row text packs the card's fields with "|" after a "k" prefix; Element is a
                // delegate, so the tile itself is built only when it is called.
                var wk = new Wiersz("k|" + kk.Id + "|" + kk.Nazwa + "|" + prawy + "|" + przygas + "|" + kk.Dodana,
                    Bialy, false);
                wk.KartaId = kk.Id != null ? "std:" + kk.Id : null;
                wk.Element = () => Kafelki.KartaTalii(kk.Id, kk.Nazwa, kk.Koszt, prawy, przygas, kk.Dodana, kk.Rzadkosc);
                w.Add(wk);
            }

            if (s.ZnamTalie && s.WTalii > 0)
            {
                w.Add(W(J.T("% = szansa, że dobierzesz tę kartę jako następną", "% = chance to draw this card next"), Szary, false));
            }
            if (s.MojeLiczniki.Count > 0)
            {
                w.Add(W(J.T("LICZNIKI", "COUNTERS"), Zloty, true));
                foreach (var d in s.MojeLiczniki) { w.Add(W(d, Bialy, false)); }
            }

            // Bilans z Twojej historii: dziś i tą talią.
            string dzis = HistoriaStandard.Bilans(g => g.Data.Date == DateTime.Today);
            string ta = s.NazwaTalii != null ? HistoriaStandard.Bilans(g => g.Talia == s.NazwaTalii) : null;
            if (dzis != null || ta != null)
            {
                w.Add(W("", Bialy, false));
                if (dzis != null) { w.Add(W(J.T("Dziś: ", "Today: ") + dzis, Szary, false)); }
                if (ta != null) { w.Add(W(J.T("Ta talia: ", "This deck: ") + ta, Szary, false)); }
            }
            return w;
        }


        /// <summary>
        /// Builds the opponent panel: class header, hand and deck counts, the hand with the turn
        /// each card arrived, up to 14 most recent played cards, then counters.
        /// </summary>
        private List<Wiersz> WierszeRywala(StanStandard s)
        {
            var w = new List<Wiersz>();
            string klasa = s.KlasaRywala != null ? StanStandard.Klasa(s.KlasaRywala) : J.T("Przeciwnik", "Opponent");
            w.Add(W(klasa.ToUpperInvariant(), Zloty, true));
            w.Add(W(J.T("W ręce: ", "In hand: ") + s.RekaRywala + J.T("   W talii: ", "   In deck: ") + s.TaliaRywala, Szary, false));

            if (s.RekaRywalaKarty.Count > 0)
            {
                w.Add(W(J.T("RĘKA (OD LEWEJ)", "HAND (LEFT TO RIGHT)"), Zloty, true));
                int lp = 0;
                foreach (var kk in s.RekaRywalaKarty)
                {
                    lp++;
                    string srodek = kk.Tura > 0 ? J.T("tura ", "turn ") + kk.Tura : J.T("mulligan", "mulligan");
                    // ": " is used only for a mulligan card without an id that has a description;
                    // for example, an unknown card with Opis "x" gives "1. ? · mulligan: x".
                    string tekst = lp + ". " + (kk.Nazwa ?? "?") + " · " + srodek + (kk.Opis != null ? (kk.Tura > 0 || kk.Id != null ? " · " : ": ") + kk.Opis : "");
                    // Cards with an id are drawn in Bialy with g set and get a preview key;
                    // unknown ones stay Szary.
                    var wk = W(tekst, kk.Id != null ? Bialy : Szary, kk.Id != null);
                    wk.Rozmiar = 13;
                    if (kk.Id != null) { wk.KartaId = "std:" + kk.Id; }
                    w.Add(wk);
                }
            }

            // Ostatnie zagrane karty rywala, od najnowszej – kafelki jak w naszej talii.
            if (s.ZagraneRywala.Count > 0)
            {
                w.Add(W(J.T("ZAGRANE", "PLAYED"), Zloty, true));
                // Newest first: with 20 plays, the last 14 are shown in reverse and the line below
                // reports 6 earlier ones.
                foreach (var zz in s.ZagraneRywala.AsEnumerable().Reverse().Take(14))
                {
                    string prawy = J.T("T", "T") + zz.Tura;
                    var wk = new Wiersz("z|" + zz.Id + "|" + zz.Tura + "|" + zz.Nazwa, Bialy, false);
                    wk.KartaId = zz.Id != null ? "std:" + zz.Id : null;
                    wk.Element = () => Kafelki.KartaTalii(zz.Id, zz.Nazwa, zz.Koszt, prawy, false, false, null);
                    w.Add(wk);
                }
                if (s.ZagraneRywala.Count > 14)
                {
                    w.Add(W(J.T("…i wcześniej jeszcze ", "…and earlier ") + (s.ZagraneRywala.Count - 14), Szary, false));
                }
            }
            if (s.LicznikiRywala.Count > 0)
            {
                w.Add(W(J.T("LICZNIKI", "COUNTERS"), Zloty, true));
                foreach (var d in s.LicznikiRywala) { w.Add(W(d, Bialy, false)); }
            }
            return w;
        }

        /// <summary>
        /// For each opening card the first rule that applies decides: public-data advice, then the
        /// player's own results with at least 6 games, then cost. A second kept copy costing 3 or
        /// more is flipped to replace, and a footer names the basis.
        /// </summary>
        private void DodajMulligan(List<Wiersz> w, StanStandard s)
        {
            w.Add(W(J.T("RĘKA STARTOWA – CO ZOSTAWIĆ", "MULLIGAN – WHAT TO KEEP"), Zloty, true));

            // The archetype is matched only from known, non-added cards in the deck.
            var arch = MulliganDane.Dopasuj(s.Format, s.MojaKlasa,
                s.Talia.Where(k => k.Id != null && !k.Dodana).Select(k => k.Id).ToList());

            bool jestLiczbowa = false;
            // Only won or lost games with this deck name count; with no deck name the list is
            // empty.
            var mojeStarty = HistoriaStandard.Wczytaj()
                .Where(g => s.NazwaTalii != null && g.Talia == s.NazwaTalii && (g.Wynik == "W" || g.Wynik == "L"))
                .ToList();
            // Twój poziom wygranych tą talią; bez rozegranych gier 50%.
            double poziom = mojeStarty.Count > 0
                ? (double)mojeStarty.Count(g => g.Wynik == "W") / mojeStarty.Count
                : 0.5;

            // A card missing from BazaKart gets cost 99, so without other advice it lands on "too
            // expensive".
            var koszty = s.MojaRekaStart.Select(k => { var b = BazaKart.PoId(k.Id); return b == null ? 99 : b.Koszt; }).ToList();
            // True when any opening card costs 2 or less; it decides whether a 3-cost card is kept
            // when going first.
            bool jestTaniaKarta = koszty.Any(c => c <= 2);

            var uzyte = new HashSet<string>();
            bool jestMoje = false;
            for (int i = 0; i < s.MojaRekaStart.Count; i++)
            {
                var kk = s.MojaRekaStart[i];
                int koszt = koszty[i];

                var gryZKarta = mojeStarty.Where(g => g.Start.Contains(kk.Id)).ToList();

                bool zostaw; string powod;
                // The second argument is true when the player is not first, that is, on the coin.
                var rada = MulliganDane.Rada(arch, !s.Pierwszy, kk.Id);
                if (rada != null)
                {
                    jestLiczbowa = true;
                    zostaw = rada.Zostaw;
                    // For example, Wplyw −0.034 prints "−3.4" and Zostawiane 0.72 prints "72%".
                    powod = (rada.Wplyw >= 0 ? "+" : "−") + Math.Abs(Math.Round(rada.Wplyw * 100, 1)).ToString("0.0") +
                        J.T(" pkt % wygranych, gdy jest na ręce · gracze zostawiają ", " pts winrate when in hand · players keep ") + Math.Round(rada.Zostawiane * 100) + "%";
                }
                else if (gryZKarta.Count >= 6)
                {
                    jestMoje = true;
                    double wygrane = (double)gryZKarta.Count(g => g.Wynik == "W") / gryZKarta.Count;
                    zostaw = wygrane >= poziom;
                    powod = J.T("Twoje gry: ", "Your games: ") + Math.Round(wygrane * 100) +
                        J.T("% wygranych z nią na starcie (", "% wins with it in opening hand (") + gryZKarta.Count + J.T(" gier)", " games)");
                }
                else if (koszt <= 1)
                {
                    zostaw = true; powod = J.T("tania – zagrasz ją na start", "cheap – you can play it early");
                }
                else if (koszt == 2)
                {
                    zostaw = true; powod = J.T("zagrasz ją w 2. turze", "a turn-2 play");
                }
                else if (koszt == 3)
                {
                    // A 3-cost card is always kept on the coin; going first it is kept only next
                    // to a card costing 2 or less.
                    zostaw = !s.Pierwszy || jestTaniaKarta;
                    powod = zostaw
                        ? (s.Pierwszy ? J.T("masz już tańszą kartę na start", "you already have a cheaper play") : J.T("z monetą zagrasz ją w 2. turze", "with the Coin it's a turn-2 play"))
                        : J.T("najpierw szukaj kart za 1–2", "look for 1–2 cost cards first");
                }
                else
                {
                    zostaw = false;
                    powod = J.T("za droga na początek gry", "too expensive for the start");
                }

                // uzyte records only kept cards costing 3 or more, so cheap cards may keep every
                // copy while a second expensive copy is replaced, whichever rule kept it.
                if (zostaw && koszt >= 3 && !uzyte.Add(kk.Id))
                {
                    zostaw = false; powod = J.T("druga kopia – jedna wystarczy", "second copy – one is enough");
                }

                var linia = W((zostaw ? J.T("✔ Zostaw: ", "✔ Keep: ") : J.T("✖ Wymień: ", "✖ Replace: ")) + kk.Nazwa + " – " + powod, zostaw ? Zielony : Pomaranczowy, false);
                linia.Rozmiar = 12.5;
                linia.KartaId = "std:" + kk.Id;   // podgląd pokazuje co konkretnie zostawiasz
                w.Add(linia);
            }

            // The data source is named only if at least one card used public data; otherwise the
            // footer says whether the player's own games took part.
            if (jestLiczbowa)
            {
                w.Add(W(J.T("Dane: Firestone, ostatnie 7 dni, archetyp „", "Data: Firestone, last 7 days, archetype “") +
                    NazwaArchetypu(arch.Nazwa) + J.T("” (", "” (") + arch.Gry + J.T(" gier), ", " games), ") +
                    (s.Pierwszy ? J.T("gdy zaczynasz.", "going first.") : J.T("gdy grasz z monetą.", "on the coin.")),
                    Szary, false));
            }
            else
            {
                w.Add(W(jestMoje
                    ? J.T("Na podstawie Twoich gier tą talią i kosztu kart.", "Based on your games with this deck and card costs.")
                    : J.T("Ogólna zasada wg kosztu kart. Po kilku grach tą talią Trener podpowie z Twoich wyników.",
                        "General rule by card cost. After a few games with this deck Trener will use your own results."),
                    Szary, false));
            }
            w.Add(W("", Bialy, false));
        }

        /// <summary>
        /// Turns a hyphenated archetype id into words: "big-spell-mage" becomes "Big Spell Mage",
        /// and empty pieces from doubled hyphens are dropped.
        /// </summary>
        private static string NazwaArchetypu(string n)
        {
            if (string.IsNullOrEmpty(n)) { return "?"; }
            var slowa = n.Split('-').Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1));
            return string.Join(" ", slowa.ToArray());
        }

        /// <summary>
        /// Clipboard errors are ignored and leave the text null. A recognised deck code sets the
        /// reader's manual deck name and code and shows a 4-second tray balloon when the icon
        /// exists; otherwise a message explains how to copy the code.
        /// </summary>
        private void ImportujTalie()
        {
            string tekst = null;
            try
            {
                if (Clipboard.ContainsText()) { tekst = Clipboard.GetText(); }
            }
            catch (Exception) { }

            string nazwa, kod;
            if (KodTalii.ZTekstu(tekst, out nazwa, out kod))
            {
                _czytnik.RecznaTaliaNazwa = nazwa;
                _czytnik.RecznaTaliaKod = kod;
                if (_ikona != null)
                {
                    _ikona.ShowBalloonTip(4000, "Trener Ustawki",
                        J.T("Wczytałem talię", "Deck loaded") + (nazwa != null ? ": " + nazwa : "") + ".",
                        System.Windows.Forms.ToolTipIcon.Info);
                }
            }
            else
            {
                System.Windows.MessageBox.Show(J.T(
                    "W schowku nie ma kodu talii.\n\n" +
                    "W Hearthstone otwórz Kolekcję, kliknij talię prawym przyciskiem → „Kopiuj kod talii”, a potem kliknij ten napis jeszcze raz.\n\n" +
                    "Zwykle nie trzeba tego robić: Trener sam odczyta talię, jeśli Hearthstone był uruchomiony ponownie po instalacji Trenera.",
                    "There is no deck code in the clipboard.\n\n" +
                    "In Hearthstone open your Collection, right-click the deck → “Copy deck code”, then click this text again.\n\n" +
                    "Usually you don't need this: Trener reads your deck by itself if Hearthstone was restarted after installing Trener."),
                    "Trener Ustawki");
            }
        }

        /// <summary>
        /// The flag must be cleared first because UstawTempoDomyslnie returns early while it is
        /// set. The saved file is left as is, and the window is only saved on close if it is
        /// dragged again.
        /// </summary>
        private void PrzywrocPozycjeDomyslna()
        {
            _tempoZapisane = false;
            UstawTempoDomyslnie();
        }

        /// <summary>
        /// A licence lock opens the licence window instead of dragging, and a locked layout ignores
        /// the click. DragMove returns once the button is released, then the new position is marked
        /// and written; its exceptions are ignored.
        /// </summary>
        private void Ramka_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (Licencja.Zablokowane)
            {
                Licencja.PokazOkno();
                return;
            }
            if (Uklad.Zablokowane) { return; }
            try
            {
                DragMove();
                _tempoZapisane = true;
                ZapiszPozycje();
            }
            catch (Exception) { }
        }

        private void Ramka_MouseRightButtonUp(object s, MouseButtonEventArgs e)
        {
            // The event is marked handled so it stops here before the menu opens.
            e.Handled = true;
            PokazMenu();
        }

        private void TimerOdswiez_Tick(object sender, EventArgs e)
        {
            Odswiez();
        }

        private void TimerPodglad_Tick(object sender, EventArgs e)
        {
            SprawdzPodglad();
        }

        /// <summary>
        /// Can be called from any thread; BeginInvoke queues the progress update on the window's
        /// dispatcher without waiting for it.
        /// </summary>
        private void NaPostep(string tekst, double ulamek)
        {
            Dispatcher.BeginInvoke(new Action(() => PokazPostep(tekst, ulamek)));
        }

        /// <summary>
        /// Runs on the dispatcher as well: a 5-second tray balloon when the icon exists, then the
        /// in-window update notice.
        /// </summary>
        private void NaAktualizacje(string tekst)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_ikona != null)
                {
                    _ikona.ShowBalloonTip(5000, "Trener Ustawki", tekst, System.Windows.Forms.ToolTipIcon.Info);
                }
                PowiadomOAktualizacji();
            }));
        }

        /// <summary>
        /// The reader is stopped first. The position is saved only if it was loaded or dragged, and
        /// the tray icon is hidden before disposal so it leaves the tray. Card, Agonie and Efekty
        /// data are then saved and every helper window this one opened is closed.
        /// </summary>
        private void OknoTrenera_Closed(object sender, EventArgs e)
        {
            _czytnik.Stop();
            if (_tempoZapisane) { ZapiszPozycje(); }
            if (_ikona != null)
            {
                _ikona.Visible = false;
                _ikona.Dispose();
            }
            _strzalka.Close();
            Karty.Zapisz();
            Agonie.Zapisz();
            Efekty.Zapisz();
            _etykiety.Close();
            _znaczniki.Close();
            _panelBuildy.Close();
            _panelLobby.Close();
            _panelWalka.Close();
            _panelWybor.Close();
            _panelTalia.Close();
            _intro.Close();
            _panelRywal.Close();
            _podglad.Close();
        }
    }
}
