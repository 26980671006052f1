/*
 * A borderless, transparent, always-on-top WPF window that acts as the coach's main panel and
 * coordinates its side windows. The constructor builds the helper windows and panels, loads the
 * saved position and notes, starts the log reader and then starts two dispatcher timers. Every 400
 * ms Odswiez takes a fresh game state from the reader, picks which state to display, updates the
 * helper windows, decides whether to show the window and calls Rysuj. Rysuj turns the state into
 * (text, brush, bold) lines and rebuilds the visuals only when the text or scale differs from
 * _ostatniWidok, so clearing that field forces a redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WForms = System.Windows.Forms;

namespace TrenerUstawki
{
    public partial class OknoTrenera : Window
    {
        public OknoTrenera(bool autostart, bool zaktualizowano)
        {
            _autostart = autostart;
            _zaktualizowano = zaktualizowano;
            // The welcome window appears only on a manual start. If it fails, the error is logged
            // and construction continues.
            if (!autostart && !zaktualizowano)
                try { new OknoPowitania().Show(); } catch (Exception e) { Pliki.Loguj("Powitanie: " + e.Message); }
            Title = "Trener Ustawki";
            // WPF requires WindowStyle.None whenever AllowsTransparency is true, and throws
            // otherwise. ShowActivated false lets the overlay appear without taking focus from the
            // game.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowActivated = false;

            _czytnik = new CzytnikLogu();
            _skala = new ScaleTransform(1, 1);
            _notatki = new Notatki();
            _notatkiMtime = DateTime.MinValue;
            _stan = new StanGry();
            _widok = new StanGry();
            // Passed by ref to _czytnik.Pobierz on every tick. A null result there means there is
            // no new state to take over.
            _wersja = -1;
            _start = DateTime.Now;
            // MinValue makes the timed-show check in Odswiez false from the start.
            _pokazDo = DateTime.MinValue;
            _strzalka = new OknoStrzalki();
            _etykiety = new OknoEtykiet();
            _znaczniki = new OknoZnacznikow();
            _panelWalka = new PanelOkno("walka", J.T("Walka", "Combat"), TempoX, 58, true, 232);
            _panelBuildy = new PanelOkno("buildy", "Build", TempoX, 732, true, 236);
            _panelLobby = new PanelOkno("lobby", "Lobby", 12, 650, false, 198);
            _panelWybor = new PanelOkno("wybor", J.T("Ocena wyboru", "Choice rating"), 12, 300, false, 210);
            _podglad = new OknoPodgladu();
            _symWalka = -1;
            // MinValue makes the first Odswiez run the once-a-minute refreshes immediately,
            // because the gap already exceeds 60 seconds.
            _ostatniaMinuta = DateTime.MinValue;
            _intro = new OknoIntro();
            _rundaBitew = -1; _walkaDo = DateTime.MinValue; _zakonczonaOd = DateTime.MinValue;
            _panelTalia = new PanelOkno("talia", J.T("Twoja talia", "Your deck"), 1700, 40, true, 206);
            _panelRywal = new PanelOkno("rywal", J.T("Przeciwnik", "Opponent"), 12, 110, false, 236);

            // The content is a fixed 232 units wide. Scaling goes through LayoutTransform rather
            // than RenderTransform, so the SizeToContent window grows and shrinks with the scale.
            _tresc = new StackPanel { Width = 232 };
            var ramka = Styl.Ramka(_tresc, new Thickness(11, 8, 11, 10));
            ramka.LayoutTransform = _skala;
            ramka.Cursor = Uklad.Zablokowane ? Cursors.Arrow : Cursors.SizeAll;
            Content = ramka;
            // Changing the layout lock clears _ostatniWidok so Rysuj rebuilds the title row. It
            // also keeps the tray menu's check mark in step with the lock.
            Uklad.ZmianaBlokady += () =>
            {
                ramka.Cursor = Uklad.Zablokowane ? Cursors.Arrow : Cursors.SizeAll;
                _ostatniWidok = null;
                if (_ikonaBlokada != null) _ikonaBlokada.Checked = Uklad.Zablokowane;
            };
            // After a layout restore, the window forgets that the user placed it and returns to
            // the default position.
            Uklad.Przywrocono += () => { _tempoZapisane = false; UstawTempoDomyslnie(); };

            MouseLeftButtonDown += (s, e) =>
            {
                // While the licence is blocked, a click opens the licence window instead of
                // starting a drag.
                if (Licencja.Zablokowane) { Licencja.PokazOkno(); return; }
                if (Uklad.Zablokowane) return;
                // DragMove throws if the left button is no longer down, which is why the catch is
                // here. A finished drag marks the position as user-chosen, so it is also saved on
                // scale changes and on close.
                try { DragMove(); _tempoZapisane = true; ZapiszPozycje(); } catch { }
            };
            // Marking the event handled stops it from routing further once the menu is opened.
            MouseRightButtonUp += (s, e) => { e.Handled = true; PokazMenu(); };

            string poprzednia = Aktualizacje.PoprzedniaWersja;
            // The notes must be loaded before the reader starts, because they supply the log
            // folder the reader is given.
            WczytajPozycje();
            WczytajNotatki(true);
            _czytnik.FolderZUstawien = _notatki.FolderLogow;
            _czytnik.Start();

            // Both timers tick on the dispatcher thread, so their handlers can touch UI elements
            // directly. The explicit Odswiez call afterwards draws the first frame without waiting
            // 400 ms.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _timer.Tick += (s, e) => Odswiez();
            _timer.Start();
            _timerPodgladu = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _timerPodgladu.Tick += (s, e) => SprawdzPodglad();
            _timerPodgladu.Start();
            Odswiez();
            UtworzIkone();
            NasluchujSygnalu();
            Styl.OtworzMenu = PokazMenu;
            Licencja.PotwierdzWTle();
            // A one-shot timer: stopping it inside Tick means the error-report prompt is offered
            // once, 7 seconds after start.
            var tRaport = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            tRaport.Tick += (s, e) => { tRaport.Stop(); RaportyBledow.ZapytajOWyslanie(); };
            tRaport.Start();

            // Przy ręcznym uruchomieniu (nie z autostartu i nie po aktualizacji) menu wysuwa się samo po chwili.
            if (!autostart && !zaktualizowano)
            {
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.3) };
                t.Tick += (s, e) => { t.Stop(); PokazMenu(); };
                t.Start();
            }

            // The update callbacks can be raised off the UI thread, so they are marshalled through
            // BeginInvoke before touching the window or the tray icon.
            Aktualizacje.Postep = (tekst, ulamek) => Dispatcher.BeginInvoke(new Action(() => PokazPostep(tekst, ulamek)));
            Aktualizacje.PoRecznymSprawdzeniu = tekst => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_ikona != null) _ikona.ShowBalloonTip(5000, "Trener Ustawki", tekst, WForms.ToolTipIcon.Info);
                PowiadomOAktualizacji();
            }));
            Closed += (s, e) =>
            {
                // The reader is stopped first so no new state arrives while the rest shuts down.
                // The icon is hidden before Dispose so it does not linger in the notification
                // area.
                _czytnik.Stop();
                if (_tempoZapisane) ZapiszPozycje();
                if (_ikona != null) { _ikona.Visible = false; _ikona.Dispose(); }
                _strzalka.Close();
                Karty.Zapisz();
                Agonie.Zapisz();
                Efekty.Zapisz();
                _etykiety.Close();
                _znaczniki.Close();
                _panelBuildy.Close(); _panelLobby.Close(); _panelWalka.Close(); _panelWybor.Close(); _panelTalia.Close(); _intro.Close(); _panelRywal.Close();
                _podglad.Close();
            };
        }

        static MenuItem Pozycja(string tekst, Action akcja)
        {
            var m = new MenuItem { Header = tekst };
            m.Click += (s, e) => akcja();
            return m;
        }

        /// <summary>
        /// The extra scale is clamped to [-0.5, 1.5]; for example 1.4 + 0.25 gives 1.5. Invariant
        /// culture keeps '.' as the decimal separator in the file on every locale. The new scale
        /// reaches the window on the next Odswiez through fSkala.
        /// </summary>
        void ZmienSkale(double d)
        {
            _dodatkowaSkala = Math.Max(-0.5, Math.Min(1.5, _dodatkowaSkala + d));
            if (_tempoZapisane) ZapiszPozycje();
            try { File.WriteAllText(Pliki.Pozycja, "0;0;" + _dodatkowaSkala.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
            _ostatniWidok = null;
        }

        void Odswiez()
        {
            try
            {
                WczytajNotatki(false);
                var odLogu = _czytnik.Pobierz(ref _wersja);
                // NowaWalka runs while _stan still holds the previous state, with the new state as
                // its argument.
                if (odLogu != null) { NowaWalka(odLogu); _stan = odLogu; }
                // While combat is on screen and a pre-combat snapshot exists, the display uses
                // that snapshot rather than the live combat state.
                _widok = WalkaNaEkranie() && _stanPrzedWalka != null ? _stanPrzedWalka : _stan;
                Bohaterowie.TrybDuo = _widok.Duo;
                var std = _czytnik.Standard;
                // True from turn 1 of an unfinished auto-battler game, or while the reader's
                // other-mode state is in an unfinished game.
                Aktualizacje.TrwaGra = (_stan.WUstawce && !_stan.Zakonczona && _stan.Tura >= 1) || (std != null && std.WGrze && !std.Zakonczona);
                if ((DateTime.Now - _ostatniaMinuta).TotalSeconds > 60) { _ostatniaMinuta = DateTime.Now; Bohaterowie.Odswiez(); Buildy.Odswiez(); Oceny.Odswiez(); Aktualizacje.Sprawdz(false); PowiadomOAktualizacji(); }
                // Read once, so every decision in this tick sees the same licence state.
                bool blokada = Licencja.Zablokowane;
                PoKoncuGry();
                SprawdzIntro(std, blokada);
                // Forced false while blocked, so the arrow, hero labels and everything else gated
                // on it stays hidden.
                bool hsNaWierzchu = HearthstoneNaWierzchu() && !blokada;
                _strzalka.Aktualizuj(_notatki.Strzalka && Funkcje.On("strzalka") && hsNaWierzchu && !WalkaNaEkranie() && SugerujUlepszenie(_widok));
                _etykiety.Aktualizuj(hsNaWierzchu && Funkcje.On("bohaterowie") && _widok.WUstawce && _widok.Tura <= 0 && !_widok.Zakonczona && _widok.OpcjeWKolejnosci ? _widok.OpcjeBohatera : null);
                // The combined scale never drops below 0.4; for example 0.8 + (-0.5) = 0.3 becomes
                // 0.4.
                double fSkala = Math.Max(0.4, _notatki.Skala + _dodatkowaSkala);
                _skala.ScaleX = fSkala;
                _skala.ScaleY = fSkala;
                bool domyslnieWidoczne = _notatki.ZawszeWidoczny || _zawszeZMenu || DateTime.Now < _pokazDo || hsNaWierzchu;
                if (!_autostart && (DateTime.Now - _start).TotalSeconds < 15) domyslnieWidoczne = true;   // świeżo po ręcznym starcie okno chwilę się pokazuje
                // Uses the same 45-second window as the post-update banner in Rysuj, so the banner
                // is actually visible.
                if (_zaktualizowano && (DateTime.Now - _start).TotalSeconds < 45) domyslnieWidoczne = true;
                bool wTempie = domyslnieWidoczne;
                // A chosen build is dropped as soon as StartGry shows that a different game has
                // begun.
                if (_wybranyBuild != null && _stan.StartGry != _graWyboru) _wybranyBuild = null;
                Build wybrany = _wybranyBuild != null ? Buildy.Wszystkie.FirstOrDefault(b => b.Id == _wybranyBuild) : null;
                AktualizujPartnera();
                // Faza zakupów w Ustawce: Hearthstone na wierzchu, bez walki na ekranie.
                bool wybor = hsNaWierzchu && !WalkaNaEkranie() && _stan.WUstawce && !_stan.Walka && !_stan.Zakonczona && _stan.Tura > 0;
                // The arrangement target is used only when it was computed for the current
                // pre-combat key, so a suggestion left over from an earlier board is never drawn.
                var celUstawienia = wybor && _notatki.SymulatorWalki && Funkcje.On("ustawienie") && _celUstawienia != null && _kluczPrzed != null && _ustawienieDla == _kluczPrzed ? _celUstawienia : null;
                bool karczmaOn = Funkcje.On("karczma");
                // -1 means no purchase is marked. The purchase reason is cleared every tick, and
                // only AktualizujDoradce or NajlepszyZakup can fill it again.
                int nKupic = -1; _powodZakupu = null;
                if (wybor && !blokada) { if (karczmaOn || Funkcje.On("buildy")) AktualizujDoradce(_stan); }
                if (wybor) { if (karczmaOn && !blokada) nKupic = NajlepszyZakup(_stan, wybrany); }
                _znaczniki.Aktualizuj(wybor ? _stan.Karczma : null, karczmaOn ? wybrany : null, _notatki,
                    karczmaOn ? KartaDlaPartnera() : null, celUstawienia, nKupic);
                // Standard, Dzicz, Twist i inne tryby: tracker talii.
                if (OdswiezStandard(fSkala)) return;
                if (blokada)
                {
                    // Po okresie próbnym panele poboczne są schowane; szanse walki zostają.
                    _panelBuildy.Schowaj(); _panelLobby.Schowaj(); _panelWybor.Schowaj(); _podglad.Schowaj();
                    // The foreground check is repeated here because hsNaWierzchu is always false
                    // while blocked, and the combat panel must still follow the game window.
                    bool hsNaWierzchuL = HearthstoneNaWierzchu();
                    bool walkaZywaL = hsNaWierzchuL && _widok.WUstawce && _widok.Tura > 0 && !_widok.Zakonczona && _notatki.SymulatorWalki && Funkcje.On("walka");
                    _panelWalka.Pokaz(walkaZywaL ? WierszeWalki(_stan, false) : null, fSkala);
                    if (!wTempie && !hsNaWierzchuL) { if (Visibility == Visibility.Visible) Hide(); return; }
                    UstawTempoDomyslnie();
                    if (Visibility != Visibility.Visible) Show();
                    Topmost = true;
                    Rysuj();
                    return;
                }
                // Only the main window and four panels are hidden here; the deck, opponent and
                // preview windows are left as they are.
                if (!wTempie)
                {
                    if (Visibility == Visibility.Visible) Hide();
                    _panelBuildy.Schowaj(); _panelLobby.Schowaj(); _panelWalka.Schowaj(); _panelWybor.Schowaj();
                    return;
                }
                bool wUstawce = _widok.WUstawce && _widok.Tura > 0 && !_widok.Zakonczona;
                bool walkaZywa = wUstawce && WalkaNaEkranie();
                AktualizujPartnera();
                // During live combat the main window hides unless it was pinned from the menu. It
                // also hides when the "tempo" feature is off.
                if ((walkaZywa && !_zawszeZMenu) || (!Funkcje.On("tempo") && !_zawszeZMenu))
                { if (Visibility == Visibility.Visible) Hide(); }
                else
                {
                    UstawTempoDomyslnie();
                    if (Visibility != Visibility.Visible) Show();
                    // Topmost is set again on every show so the overlay stays above the game
                    // window.
                    Topmost = true;
                    Rysuj();
                }
                // Each panel receives null rows when its condition fails. The choice panel checks
                // the live _stan instead of the displayed _widok.
                _panelBuildy.Pokaz(wUstawce && Funkcje.On("buildy") ? WierszeBuildow(_widok, wybrany) : null, fSkala);
                _panelLobby.Pokaz(wUstawce && Funkcje.On("lobby") ? WierszeLobby(_widok) : null, fSkala);
                _panelWalka.Pokaz(wUstawce && _notatki.SymulatorWalki && Funkcje.On("walka") ? WierszeWalki(_stan) : null, fSkala);
                _panelWybor.Pokaz(hsNaWierzchu && Funkcje.On("wybor") && _stan.WUstawce && !_stan.Zakonczona && _stan.Tura > 0 && !WalkaNaEkranie() ? WierszeWyboru(_stan) : null, fSkala);
            }
            catch (Exception e) { Pliki.Loguj("Odswiez: " + e); }
        }

        bool HearthstoneNaWierzchu()
        {
            // Zero means no window currently has focus, for example during a window switch.
            IntPtr okno = GetForegroundWindow();
            if (okno == IntPtr.Zero) return false;
            // Okno naszego własnego procesu na wierzchu (np. menu trenera) liczy się tak samo jak Hearthstone.
            GetWindowThreadProcessId(okno, out uint proces);
            // Foreground windows of this process, such as the tray menu or the side panels, keep
            // the overlay visible.
            if (proces == MojProces) return true;
            // The title is read into a 64-character buffer and must equal the game's window title
            // exactly.
            var sb = new StringBuilder(64);
            GetWindowText(okno, sb, sb.Capacity);
            return sb.ToString() == "Hearthstone";
        }

        void Rysuj()
        {
            // Only one branch fills the body: licence block, then hero pick, then waiting, then
            // game over, then the live game.
            var linie = new List<Tuple<string, Brush, bool>>();
            var s = _widok;
            if (Licencja.Zablokowane)
            {
                linie.Add(L("TRENER USTAWKI", Zloty, true));
                linie.Add(L(J.T("Darmowy okres próbny się skończył (" + 2 + " Ustawki).", "Your free trial has ended (" + 2 + " Battlegrounds games)."), Bialy, true));
                linie.Add(L(J.T("Pełna wersja: 20 zł / $4.99 jednorazowo.", "Full version: 20 zł / $4.99 one-time."), Zielony, false));
                linie.Add(L(J.T("Za darmo zostają: szanse walki w Ustawce i tracker talii w Standardzie.", "Still free: combat odds in Battlegrounds and the deck tracker in Standard."), Bialy, false));
                linie.Add(L(J.T("Kliknij to okienko, żeby wpisać kod albo go kupić.", "Click this window to enter a code or buy one."), Szary, false));
            }
            else if (s.WUstawce && s.Tura <= 0 && s.OpcjeBohatera.Count > 0 && !s.Zakonczona)
            {
                RysujWyborBohatera(s, linie);
            }
            else if (!s.WUstawce || s.Tura <= 0)
            {
                linie.Add(L("TRENER USTAWKI", Zloty, true));
                string kom = _czytnik.Komunikat;
                linie.Add(L(kom ?? (s.WUstawce ? J.T("Wybierz bohatera...", "Pick your hero...")
                                               : J.T("Czekam na grę. Trener działa w trybach:\n• Ustawka (solo i duo) – pełny trener\n• Standard, Dzicz, Twist, Arena, gra ze znajomym i trening – tracker talii i przeciwnika",
                                                     "Waiting for a game. Trener works in:\n• Battlegrounds (solo and duos) – full coach\n• Standard, Wild, Twist, Arena, friendly and practice games – deck and opponent tracker")), Szary, false));
            }
            else if (s.Zakonczona)
            {
                linie.Add(L("TRENER USTAWKI", Zloty, true));
                linie.Add(L(s.Miejsce > 0 ? J.T("Gra zakończona – miejsce " + s.Miejsce + ". Zapisane w historii.", "Game over – place " + s.Miejsce + ". Saved to history.") : J.T("Gra zakończona.", "Game over."), Szary, false));
                DodajSesje(s, linie);
                if (!Licencja.Aktywna)
                    linie.Add(L(J.T("Okres próbny: zostało darmowych Ustawek: " + Licencja.PozostaloDarmowych, "Free trial: games left: " + Licencja.PozostaloDarmowych), Pomaranczowy, false));
                linie.Add(L(J.T("Statystyki: prawy klik – Statystyki moich gier.", "Statistics: right-click – My game statistics."), Szary, false));
            }
            else
            {
                RysujGre(s, linie);
            }
            if (_zaktualizowano && (DateTime.Now - _start).TotalSeconds < 45)
            {
                // The banner lists at most six "what's new" entries and points to the menu when
                // there are more.
                var wersja = new List<Tuple<string, Brush, bool>>();
                wersja.Add(L(J.T("Zaktualizowano pomyślnie do wersji ", "Successfully updated to version ") + Aktualizacje.Wersja + "!", Zielony, true));
                string[] nowe = Aktualizacje.CoNowego;
                foreach (string n in nowe.Take(6)) wersja.Add(L("+ " + n, Zielony, false));
                if (nowe.Length > 6) wersja.Add(L(J.T("…i więcej: menu Trenera (⚙) → „Co nowego”.", "…and more: Trener Ustawki menu (⚙) → “What's new”."), Szary, false));
                wersja.Add(L("", Bialy, false));
                linie.InsertRange(0, wersja);
            }
            // Inserting the blank line first and the notice second at index 0 puts the notice on
            // top, followed by the blank line and then any update banner.
            if (Aktualizacje.DostepnaWersja > Aktualizacje.Wersja)
            { linie.Insert(0, L("", Bialy, false)); linie.Insert(0, L(J.T("Nowa wersja Trenera (", "New Trener Ustawki version (") + Aktualizacje.DostepnaWersja + J.T(") zainstaluje się sama po tej grze. Albo teraz: menu Trenera (⚙) → „Aktualizacje”.", ") will install itself after this game. Or now: Trener Ustawki menu (⚙) → “Updates”."), Pomaranczowy, false)); }
            // The cache key covers only the texts and the scale. A change that affects only a
            // colour or the bold flag, with identical text, does not rebuild the view.
            var klucz = string.Join("\n", linie.Select(x => x.Item1).ToArray()) + _skala.ScaleX;
            if (klucz == _ostatniWidok) return;
            _ostatniWidok = klucz;
            _tresc.Children.Clear();
            foreach (var t in linie)
            {
                string txt = t.Item1;
                // An empty text becomes a 6-unit spacer.
                if (txt.Length == 0) { _tresc.Children.Add(new Border { Height = 6 }); continue; }
                if (txt[0] == '\x01')                               // tabela poziomu: etykiety / wartości
                {
                    // The text after the marker splits into label/value pairs; an odd trailing
                    // item is ignored. For example "\x01Tier|3|Health|25|Gold|7|Upgrade|5" gives n
                    // = 4, with health coloured by ZycieKolor, gold in Zloty, and upgrade green
                    // because 7 >= 5. kol[0] stays null.
                    var cz = txt.Substring(1).Split('|');
                    int n = cz.Length / 2;
                    string[] et = new string[n], ws = new string[n];
                    Brush[] kol = new Brush[n];
                    for (int i = 0; i < n; i++) { et[i] = cz[2 * i]; ws[i] = cz[2 * i + 1]; }
                    if (n >= 2) kol[1] = ZycieKolor(ws[1]);
                    if (n >= 3) kol[2] = Zloty;                     // złoto
                    if (n >= 4) { int zl, up; kol[3] = int.TryParse(ws[2], out zl) && int.TryParse(ws[3], out up) && zl >= up ? Zielony : Szary; }
                    _tresc.Children.Add(Styl.Statystyki(et, ws, kol));
                    continue;
                }
                // The match is by brush reference, so only lines built with the Zloty field count.
                // For "TRENER USTAWKI  -  tura 3", poz + 5 skips the five-character separator,
                // giving the title "Tempo" and the stage "tura 3". Without a separator the whole
                // text becomes the title.
                if (ReferenceEquals(t.Item2, Zloty) && t.Item3 && txt.StartsWith("TRENER USTAWKI", StringComparison.Ordinal))
                { int poz = txt.IndexOf("  -  ", StringComparison.Ordinal);         // „TRENER USTAWKI  -  tura 3”: tytuł i etap osobno, ikony po prawej
                  _tresc.Children.Add(Styl.Tytul(poz > 0 ? "Tempo" : txt, poz > 0 ? txt.Substring(poz + 5).Trim() : null, Styl.Ikony(Styl.Klodka()))); continue; }
                // A text counts as uppercase when it equals its own ToUpperInvariant.
                if (ReferenceEquals(t.Item2, Zloty) && t.Item3 && txt == txt.ToUpperInvariant())     // nagłówki sekcji pisane wielkimi literami
                { _tresc.Children.Add(Styl.Sekcja(txt)); continue; }
                _tresc.Children.Add(new TextBlock
                {
                    Text = txt,
                    Foreground = t.Item2,
                    FontFamily = Styl.Tekstowa,
                    FontSize = 13,
                    FontWeight = t.Item3 ? FontWeights.SemiBold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 1)
                });
            }
        }
        /// <summary>
        /// Unparsable values such as "?" stay white. The threshold is inclusive: with a threshold
        /// of 5, health 5 turns red.
        /// </summary>
        Brush ZycieKolor(string zycie)
        {
            int z;
            if (!int.TryParse(zycie, out z)) return Bialy;
            if (z <= _notatki.ProgNiskiegoZycia) return Czerwony;
            return Bialy;
        }

        void RysujGre(StanGry s, List<Tuple<string, Brush, bool>> linie)
        {
            // Tier is shown as at least 1 even when the state reports 0 or less.
            int poziom = Math.Max(1, s.Poziom);
            linie.Add(L("TRENER USTAWKI  -  tura " + s.Tura + (s.Walka ? J.T(" · walka", " · combat") : ""), Zloty, true));
            // Poziom, życie, złoto i koszt ulepszenia jednym wierszem: etykiety na górze, wartości pod nimi, by kolumny zostały w pionie.
            linie.Add(L(ZnakStat + J.T("Poziom|", "Tier|") + poziom + J.T("|Życie|", "|Health|") + (s.ZnamZycie ? s.Zycie.ToString() : "?")
                        + J.T("|Złoto|", "|Gold|") + (!s.Walka && s.Zloto >= 0 ? s.Zloto.ToString() : "–")
                        + (!s.Walka && s.KosztUlepszenia >= 0 && poziom < 6 ? J.T("|Ulepsz.|", "|Upgrade|") + s.KosztUlepszenia : ""), Bialy, false));
            // Session, advice, board, hero-power and pair lines follow the title and the stats
            // table in this fixed order.
            DodajSesje(s, linie);
            string rada = RadaPoziomu(s, poziom, out var kolorRady);
            linie.Add(L("", Bialy, false));
            // Multi-line advice is split into separate lines, each drawn in the colour returned
            // with the advice.
            foreach (string wiersz in rada.Split('\n')) linie.Add(L(wiersz, kolorRady, false));

            if (s.Plansza.Count > 0)
            {
                linie.Add(L("", Bialy, false));
                // Each board entry is written as "count x name", with the name looked up from the
                // dictionary key through Nazwa.
                linie.Add(L(J.T("Twoja plansza: ", "Your board: ") + string.Join(", ", s.Plansza.Select(p => p.Value + "x " + Nazwa(p.Key)).ToArray()), Bialy, false));
            }
            if (!s.Walka && s.MocDoUzycia)
                linie.Add(L(J.T("Moc bohatera jeszcze nieużyta w tej turze.", "Hero power not used yet this turn."), Niebieski, false));
            if (!s.Walka && s.Pary.Count > 0)
                linie.Add(L(J.T("Do potrojenia (szukaj 3. kopii): ", "Triples (look for a 3rd copy): ") + string.Join(", ", s.Pary.Select(p => p.Key).ToArray()), Niebieski, false));
        }

        // Raz na zakończoną grę: okno licencji po okresie próbnym albo prośba o opinię.
        void PoKoncuGry()
        {
            var s = _widok;
            // StartGry identifies the game, so the end-of-game action runs once per game.
            if (s == null || !s.WUstawce || !s.Zakonczona || s.StartGry == null || s.StartGry == _koniecObsluzony) return;
            // Returning before _koniecObsluzony is set means the check repeats on later ticks
            // until combat leaves the screen.
            if (WalkaNaEkranie()) return;                       // póki walka jest na ekranie, czekamy
            // Marked as handled before the try block, so a failure is logged once instead of
            // retried every 400 ms.
            _koniecObsluzony = s.StartGry;
            try
            {
                int n = Historia.Wczytaj().Count;
                if (Licencja.Zablokowane) Licencja.PokazOkno(); else Opinie.MozeZapytaj(n);
            }
            catch (Exception e) { Pliki.Loguj("Po grze: " + e.Message); }
        }

        void DodajSesje(StanGry s, List<Tuple<string, Brush, bool>> linie)
        {
            // Entry 0 counts as gain and entry 1 as loss in the net value, and entry 2 is the
            // number of games.
            int[] sesja = Ranking.Sesja(s.Duo);
            if (sesja == null) return;
            int zysk = sesja[0] - sesja[1];
            int liczba = sesja[2];
            // Polish plural forms: 1 gives "gra"; counts ending in 2 to 4, except 12 to 14, give
            // "gry"; everything else gives "gier". For example 22 gives "gry", while 13 and 25
            // give "gier".
            string forma = J.EN ? (liczba == 1 ? "game" : "games") : (liczba == 1 ? "gra" : (liczba % 10 >= 2 && liczba % 10 <= 4 && (liczba % 100 < 12 || liczba % 100 > 14) ? "gry" : "gier"));
            // The sign is "+" for gains, the minus character for losses and "±" for zero. Zero is
            // still drawn in green.
            linie.Add(L(J.T("Sesja: ", "Session: ") + (zysk > 0 ? "+" : zysk < 0 ? "−" : "±") + Math.Abs(zysk) + J.T(" MMR  (", " MMR  (") + liczba + " " + forma + ":  ▲" + sesja[0] + "  ▼" + sesja[1] + ")", zysk >= 0 ? Zielony : Czerwony, true));
        }
    }
}
