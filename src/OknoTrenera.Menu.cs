/*
 * Builds the overlay's settings menu as a WPF element tree made in code, and waits for a named
 * system event that opens that menu. ZbudujMenu stacks section headers, two-column tile grids and
 * toggles made by the static factory helpers below. It wraps them in a draggable frame and puts
 * that frame in the _menu window's Content, replacing the whole tree on each call, for example
 * after a language change. Tiles and toggles take delegates, so clicks run actions through
 * UruchomMenu or the toggle's own try/catch, and a toggle repaints by calling its getter again.
 * NasluchujSygnalu starts a background thread that waits on the event and hands each wake-up to
 * the UI thread as a PokazMenu call.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Linq;

namespace TrenerUstawki
{
    public partial class OknoTrenera : Window
    {
        /// <summary>
        /// Rebuilds the full menu content from current state (licence, feature flags, language), so
        /// anything shown as static text only changes when this runs again.
        /// </summary>
        private void ZbudujMenu()
        {
            // With no menu window there is nowhere to put the content, so nothing is built.
            if (_menu == null) return;
            // The fixed width gives every two-column grid below equal halves of about 235 units
            // each.
            StackPanel panel = new StackPanel { Width = 470 };
            TextBlock zamknij = new TextBlock
            {
                Text = "\uE711",   // X
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12, Foreground = Styl.Szary,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = J.T("Zamknij menu (Trener działa dalej)", "Close menu (Trener Ustawki keeps running)")
            };
            // Marking the click handled keeps it from bubbling to the frame's drag handler; this
            // closes only the menu window, while Close() elsewhere ends the overlay itself.
            zamknij.MouseLeftButtonDown += (s, e) => { e.Handled = true; _menu.Close(); };
            panel.Children.Add(Styl.Tytul(
                "Trener Ustawki",
                J.T("wersja ", "Battlegrounds Coach · version ") + Aktualizacje.Wersja, zamknij));

            // The licence bar reads its state once here, so a purchase made while the menu is open
            // shows only after the next rebuild.
            panel.Children.Add(PasekLicencji());

            // GRY
            panel.Children.Add(NaglowekMenu(J.T("Twoje gry", "Your games")));
            // Five tiles in a two-column grid give three rows, with the last cell left empty.
            panel.Children.Add(SiatkaMenu(
                KafelekMenu("\uE9D9", J.T("Statystyki", "Statistics"), J.T("historia, miejsca, MMR", "history, places, MMR"), PokazStatystyki),
                KafelekMenu("\uE82D", J.T("Poradnik buildów", "Build guide"), J.T("aktualne kompozycje", "current comps"), PokazPoradnik),
                KafelekMenu("\uE70B", J.T("Notatki", "Notes"), J.T("Twoje uwagi do gry", "your own notes"), OtworzNotatki),
                KafelekMenu("\uE789", J.T("Co nowego", "What's new"), J.T("zmiany w wersjach", "version changes"), PokazZmiany),
                KafelekMenu("\uE897", J.T("Jak czytać Trenera", "How to read Trener"), J.T("co znaczą znaczki i numery", "what the markers mean"), PokazLegende)));

            // OKIENKA
            panel.Children.Add(NaglowekMenu(J.T("Okienka nad grą", "Overlay windows")));
            // The getter reads the field on every repaint, so the switch shows the current value
            // even after another control changes it.
            panel.Children.Add(PrzelacznikMenu(J.T("Zawsze widoczne (też poza grą)", "Always visible (also outside games)"),
                () => _zawszeZMenu,
                v => { _zawszeZMenu = v;
                       // The null check skips the mirror when that item was never created.
                       if (_ikonaZawsze != null) _ikonaZawsze.Checked = v;      // druga strona tego samego przełącznika
                       // Odswiez runs only after the field and the mirrored item are both updated,
                       // so the overlay redraws with the new value.
                       Odswiez(); }));
            // Both reading and writing go through Uklad, so the switch always shows the lock state
            // held there.
            panel.Children.Add(PrzelacznikMenu(J.T("Zablokuj okienka (nie da się ich przesunąć)", "Lock windows (cannot be moved)"),
                () => Uklad.Zablokowane, v => Uklad.UstawBlokade(v)));
            // The fourth tile is the only one here with a right-click action: a left click calls
            // ZmienSkale(0.1) and a right click calls ZmienSkale(-0.1).
            panel.Children.Add(SiatkaMenu(
                KafelekMenu("\uE7B3", J.T("Pokaż teraz", "Show now"), J.T("na 20 sekund", "for 20 seconds"), PokazNaChwile),
                KafelekMenu("\uE777", J.T("Przywróć układ", "Reset layout"), J.T("domyślne miejsca", "default positions"), () => Uklad.Przywroc()),
                KafelekMenu("\uE74A", J.T("Strzałka ulepszenia", "Upgrade arrow"), J.T("ustaw jej miejsce", "set its position"), () => _strzalka.ZacznijKalibracje()),
                KafelekMenu("\uE740", J.T("Rozmiar Tempa", "Tempo size"), J.T("lewy klik +, prawy −", "left click +, right −"), () => ZmienSkale(0.1), () => ZmienSkale(-0.1))));

            // FUNKCJE TRENERA
            panel.Children.Add(NaglowekMenu(J.T("Funkcje Trenera – co pokazywać", "Trener features – what to show")));
            // Trzy grupy przełączników; dwie pierwsze z własnym podpisem.
            foreach (string tryb in new[] { "U", "S", "W" })
            {
                // A fresh list per group, because each group gets its own grid.
                List<FrameworkElement> przel = new List<FrameworkElement>();
                // Each row of Funkcje.Lista is a string array: [0] the key, [1] and [2] the two
                // label texts passed to J.T, and [3] the group code matched against "U", "S" or
                // "W". Where keeps the list's order.
                foreach (string[] f in Funkcje.Lista.Where(x => x[3] == tryb))
                {
                    // The lambdas below capture this local, so each toggle reads and writes only
                    // its own feature key.
                    string klucz = f[0];
                    // The setter also clears _ostatniWidok, as the language switch does, so that
                    // Odswiez draws the view again instead of keeping the one built with the old
                    // flags.
                    przel.Add(PrzelacznikMenu(J.T(f[1], f[2]), () => Funkcje.On(klucz),
                        v => { Funkcje.Ustaw(klucz, v); _ostatniWidok = null; Odswiez(); }));
                }
                // A group with no matching rows still gets its caption (for "U" and "S") and an
                // empty grid.
                if (tryb != "W")
                    panel.Children.Add(new TextBlock
                    {
                        Text = tryb == "U" ? J.T("Ustawka", "Battlegrounds") : J.T("Standard i inne gry z talią", "Standard and other deck games"),
                        Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 12,
                        Margin = new Thickness(2, 2, 0, 4)
                    });
                // ToArray feeds the params array of SiatkaMenu.
                panel.Children.Add(SiatkaMenu(przel.ToArray()));
            }

            // USTAWIENIA
            panel.Children.Add(NaglowekMenu(J.T("Ustawienia", "Settings")));
            // Reading and writing both go through Autostart, so the switch shows whatever
            // Autostart.Wlaczony returns after the write.
            panel.Children.Add(PrzelacznikMenu(J.T("Uruchamiaj razem z Windows", "Start with Windows"),
                () => Autostart.Wlaczony, v => Autostart.Ustaw(v)));
            panel.Children.Add(WyborJezyka());

            // INNE
            panel.Children.Add(NaglowekMenu(J.T("Inne", "Other")));
            // A list is used because one tile is conditional: with Opinie off, four tiles fill two
            // rows; with it on, five tiles take three rows.
            List<FrameworkElement> inne = new List<FrameworkElement>();
            inne.Add(KafelekMenu("\uE895", J.T("Aktualizacje", "Updates"), J.T("sprawdź teraz", "check now"), () => Aktualizacje.Sprawdz(true)));
            // Wyślij opinię – pokazywane tylko przy włączonym Opinie.Wlaczone.
            if (Opinie.Wlaczone)
                inne.Add(KafelekMenu("\uE939", J.T("Wyślij opinię", "Send feedback"), J.T("pomysły i błędy", "ideas and bugs"), Opinie.PokazOkno));
            // Eksport instalatora na pulpit – żeby od razu był gotowy do wysłania znajomemu.
            inne.Add(KafelekMenu("\uE72D", J.T("Dla znajomych", "For friends"), J.T("instalator na pulpicie", "installer on desktop"), Instalator.ZapiszInstalatorNaPulpicie));
            // Process.Start with a URL hands it to the system's default handler; a failure ends in
            // the inner catch, so it never reaches UruchomMenu's logging.
            inne.Add(KafelekMenu("\uE8BD", "Discord", J.T("pomoc, pomysły, duo", "help, ideas, duos"),
                () => { try { Process.Start("https://discord.gg/example-invite"); } catch (Exception ex) { } }));
            // Same pattern as the tile above, for the program's web page.
            inne.Add(KafelekMenu("\uE774", "coach-app.example", J.T("strona programu", "program website"),
                () => { try { Process.Start("https://coach-app.example"); } catch (Exception ex) { } }));
            // The list becomes the grid's params array, in the order the tiles were added.
            panel.Children.Add(SiatkaMenu(inne.ToArray()));

            // Stopka z dwiema akcjami + przypis o innych sposobach otwarcia menu.
            DockPanel stopka = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            // The uninstall link is a plain underlined TextBlock rather than a Button, so its
            // handler is attached here by hand.
            TextBlock odinstaluj = LinkMenu(J.T("Odinstaluj…", "Uninstall…"), Styl.Szary);
            // Odinstalowanie – po udanym Trener się zamyka.
            odinstaluj.MouseLeftButtonDown += (s, e) => { if (Instalator.Odinstaluj()) Close(); };
            // With LastChildFill off, no child stretches into the middle, so the link stays at the
            // left edge and the buttons at the right.
            DockPanel.SetDock(odinstaluj, Dock.Left);
            stopka.Children.Add(odinstaluj);
            // Red text on the tile background sets this button apart from the gold close button.
            Button wylacz = PrzyciskMenu(J.T("Wyłącz Trenera", "Quit Trener Ustawki"), Styl.TloKafelka, Styl.Czerwony);
            // Close here is the overlay window's own Close, not the menu's.
            wylacz.Click += (s, e) => Close();
            Button zamknij2 = PrzyciskMenu(J.T("Zamknij menu", "Close menu"), Styl.Zloty, Brushes.Black);
            zamknij2.Click += (s, e) => _menu.Close();
            // Right-docked children stack inward in the order they are added: zamknij2 is added
            // first and sits at the far right, with wylacz to its left.
            DockPanel.SetDock(zamknij2, Dock.Right);
            DockPanel.SetDock(wylacz, Dock.Right);
            stopka.Children.Add(zamknij2);
            stopka.Children.Add(wylacz);
            panel.Children.Add(stopka);
            // The footnote is added last, so it sits under the footer buttons and wraps within the
            // panel width.
            panel.Children.Add(new TextBlock
            {
                Text = J.T("Menu otworzysz też zębatką ⚙ na okienkach Trenera, ikoną przy zegarze albo skrótem na pulpicie.", "You can also open this menu with the ⚙ gear on Trener Ustawki's windows, the tray icon or the desktop shortcut."),
                Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });

            // The frame holds the panel with its own padding and becomes the menu's single visual
            // root.
            Border ramka = Styl.Ramka(panel, new Thickness(20, 14, 20, 16));
            // Clicking any unhandled area drags the menu window; DragMove throws unless the left
            // button is down, which the catch absorbs. Tiles and toggles mark their clicks
            // handled, so they never start a drag.
            ramka.MouseLeftButtonDown += (s, e) => { try { _menu.DragMove(); } catch (Exception ex) { } };
            // Assigning Content replaces the previous tree, so old tiles and their handlers are
            // dropped on every rebuild.
            _menu.Content = ramka;
        }

        // ---------- POMOCNICZE RYSOWANIA MENU ----------

        // Pasek ze stanem licencji – bez pełnej wersji od razu proponuje jej zakup albo wpisanie kodu.
        private FrameworkElement PasekLicencji()
        {
            // Read once, so the button and the text below always agree within one build.
            bool aktywna = Licencja.Aktywna;
            DockPanel pasek = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
            // The buy/enter-code button appears only without an active licence.
            if (!aktywna)
            {
                // Gold with black text, the same styling as the footer close button.
                Button kup = PrzyciskMenu(J.T("Pełna wersja / wpisz kod", "Full version / enter code"), Styl.Zloty, Brushes.Black);
                // The click only opens the licence window; this bar does not redraw until the menu
                // is rebuilt.
                kup.Click += (s, e) => Licencja.PokazOkno();
                // Docked right and added before the text, so the text, as the last child, fills
                // the remaining width and wraps if needed.
                DockPanel.SetDock(kup, Dock.Right);
                pasek.Children.Add(kup);
            }
            // Three cases: an active licence shows green text; otherwise PozostaloDarmowych <= 0
            // says the trial ended; otherwise the count is shown, e.g. 1 gives "1 of 2 free games
            // left".
            TextBlock tekst = new TextBlock
            {
                FontFamily = Styl.Tekstowa, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = aktywna ? Styl.Zielony : Styl.Bialy,
                Text = aktywna ? (J.T("✓ Pełna wersja aktywna", "✓ Full version active")) :
                    (Licencja.PozostaloDarmowych <= 0 ? (J.T("Okres próbny się skończył", "The free trial has ended"))
                     : (J.T("Okres próbny: zostało " + Licencja.PozostaloDarmowych + " z " + 2 + " darmowych Ustawek", "Free trial: " + Licencja.PozostaloDarmowych + " of " + 2 + " free games left")))
            };
            pasek.Children.Add(tekst);
            // Same rounded tile look as the rest of the menu, but with a tinted border at alpha
            // 90.
            return new Border
            {
                Child = pasek, Background = Styl.TloKafelka, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 10, 8), BorderBrush = new SolidColorBrush(Color.FromArgb(90, 232, 192, 74)), BorderThickness = new Thickness(1)
            };
        }
        /// <summary>
        /// Section header in gold capitals.
        /// </summary>
        private static FrameworkElement NaglowekMenu(string t)
        {
            // ToUpperInvariant keeps the capitals the same whatever the thread's culture is.
            return new TextBlock { Text = t.ToUpperInvariant(), Foreground = Styl.Zloty, FontFamily = Styl.Tekstowa,
                FontWeight = FontWeights.SemiBold, FontSize = 11, Margin = new Thickness(2, 14, 0, 6), Opacity = 0.9 };
        }

        /// <summary>
        /// Lays tiles out two per row; n elements take ceil(n/2) rows, e.g. 5 take 3 rows with one
        /// empty cell.
        /// </summary>
        private static FrameworkElement SiatkaMenu(params FrameworkElement[] el)
        {
            UniformGrid g = new UniformGrid { Columns = 2 };
            foreach (FrameworkElement e in el) g.Children.Add(e);
            return g;
        }

        // Kafelek: ikona, tytul, opis; najechanie podswietla. „prawy” (akcja prawego kliku) jest opcjonalny.
        private static FrameworkElement KafelekMenu(string ikona, string tytul, string opis, Action akcja, Action prawy = null)
        {
            // Horizontal row: a 22-wide icon column, then the title and description stacked.
            StackPanel zawartosc = new StackPanel { Orientation = Orientation.Horizontal };
            zawartosc.Children.Add(new TextBlock
            {
                Text = ikona, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
                Foreground = Styl.Zloty, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0), Width = 22
            });
            StackPanel teksty = new StackPanel();
            teksty.Children.Add(new TextBlock { Text = tytul, Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13.5, FontWeight = FontWeights.SemiBold });
            teksty.Children.Add(new TextBlock { Text = opis, Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 11.5 });
            zawartosc.Children.Add(teksty);

            // The two brushes are captured by the hover handlers below; each tile gets its own
            // highlight brush.
            Brush normalne = Styl.TloKafelka;
            SolidColorBrush podswietlone = new SolidColorBrush(Color.FromArgb(0xFF, 0x28, 0x2C, 0x42));
            Border b = new Border
            {
                Child = zawartosc, Background = normalne, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 10, 9), Margin = new Thickness(0, 0, 6, 6),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Hover only swaps the background between the two captured brushes.
            b.MouseEnter += (s, e) => b.Background = podswietlone;
            b.MouseLeave += (s, e) => b.Background = normalne;
            // Handled stops the click from reaching the frame's drag handler; the action runs
            // through UruchomMenu so an exception is logged.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; UruchomMenu(akcja); };
            // The right-click handler is attached only when a second action was passed; otherwise
            // a right click does nothing on the tile.
            if (prawy != null) b.MouseRightButtonDown += (s, e) => { e.Handled = true; UruchomMenu(prawy); };
            return b;
        }

        // Akcja z menu w osobnym kloc łapiącym – wyjątek trafia do logu zamiast zabić proces trenera.
        private static void UruchomMenu(Action a)
        {
            // An exception from the action is logged with its message and the menu stays open.
            try { a(); }
            catch (Exception e) { Pliki.Loguj("Menu akcja: " + e.Message); }
        }

        // Przełącznik – złoty tor, gdy włączony.
        private static FrameworkElement PrzelacznikMenu(string tekst, Func<bool> stan, Action<bool> ustaw)
        {
            // A transparent, not null, background makes the whole row hit-testable, so clicks on
            // empty space between the text and the track still toggle.
            DockPanel dock = new DockPanel { Margin = new Thickness(0, 0, 6, 6), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            // A 38×20 track with radius 10 forms a pill; the 14-unit knob plus 3-unit margins on
            // each side gives 20, matching the track height.
            Border tor = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Center };
            Border kropka = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                Background = Brushes.White, Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            tor.Child = kropka;
            // rysuj asks stan() again, so the drawing follows the real state even when the setter
            // threw or refused the change.
            Action rysuj = () =>
            {
                bool wl = stan();
                // Gold track when on, dark grey when off.
                tor.Background = wl ? Styl.Zloty : new SolidColorBrush(Color.FromArgb(0xFF, 0x3C, 0x40, 0x56));
                // The knob's position is set by alignment alone, so it jumps to the side with no
                // animation.
                kropka.HorizontalAlignment = wl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            };
            // Initial paint before the element is shown.
            rysuj();
            // The track is docked right and added first, so the text, as the last child, takes the
            // remaining width.
            DockPanel.SetDock(tor, Dock.Right);
            dock.Children.Add(tor);
            dock.Children.Add(new TextBlock
            {
                Text = tekst, Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // Each click sets the negation of the current state, not a cached one; any exception
            // is logged, and rysuj runs either way to show the value actually in effect.
            dock.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { ustaw(!stan()); } catch (Exception ex) { Pliki.Loguj("Przelacznik: " + ex.Message); } rysuj(); };
            return new Border
            {
                Child = dock, Background = Styl.TloKafelka, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 10, 8), Margin = new Thickness(0, 0, 6, 6),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1)
            };
        }
        // ---------- LEGENDA ZNACZKÓW (zębatka → Jak czytać Trenera) ----------
        private void PokazLegende()
        {
            // A modal MessageBox that blocks the UI thread until it is closed; the legend text and
            // title are both chosen through J.T.
            MessageBox.Show(J.T(
                "USTAWKA\n\n"
              + "★ złoty znaczek nad kartą w karczmie – kluczowa karta Twojego buildu, kupuj.\n"
              + "+ zielony znaczek – dodatek do buildu, dobra karta, jeśli masz złoto.\n"
              + "Znaczek najlepszego zakupu – najsilniejsza karta w karczmie na tę turę (statystyki Firestone), także gdy nie grasz żadnego buildu.\n"
              + "Numery 1–7 na Twoich stronnikach (przed walką) – ustaw ich w tej kolejności od lewej. Okienko walki pokazuje, o ile to podnosi szanse.\n"
              + "Strzałka nad przyciskiem ulepszenia – teraz warto podnieść poziom karczmy.\n\n"
              + "Okienko Buildy – kliknij build, żeby go grać. Trener bierze pod uwagę plemiona w grze, Twoje karty i to, co zbierają rywale. Gdy inny build zacznie Ci bardziej pasować, podpowie zmianę.\n"
              + "Okienko Walka – szanse wygranej, remisu i porażki z następnym rywalem, ryzyko eliminacji i ile zdrowia stracisz przy porażce.\n"
              + "Najechanie na rywala na liście po lewej – jego ostatnia plansza i poziom karczmy.\n\n"
              + "STANDARD\n\n"
              + "Z prawej Twoja talia: % = szansa, że dobierzesz kartę jako następną. Z lewej przeciwnik: kiedy dobrał karty, co stworzył, co zagrał. Przy ręce startowej: co zostawić, a co wymienić.\n\n"
              + "Każdą funkcję wyłączysz w menu w sekcji „Funkcje Trenera”.",
                "BATTLEGROUNDS\n\n"
              + "★ gold marker above a tavern card – a core card of your build, buy it.\n"
              + "+ green marker – a build add-on, good if you have spare gold.\n"
              + "Best-buy marker – the strongest card in the tavern this turn (Firestone stats), even if you aren't playing a build.\n"
              + "Numbers 1–7 on your minions (before combat) – put them in this order from the left. The combat window shows how much it improves your odds.\n"
              + "Arrow above the upgrade button – now is a good time to level up your tavern.\n\n"
              + "Builds window – click a build to play it. Trener considers the tribes in the game, your cards and what your opponents are collecting. When another build fits you better, it suggests a pivot.\n"
              + "Combat window – win, tie and loss odds against your next opponent, lethal risk and how much health you'd lose.\n"
              + "Hover an opponent in the list on the left – their last board and tavern tier.\n\n"
              + "STANDARD\n\n"
              + "Right: your deck, % = chance to draw the card next. Left: your opponent – when they drew cards, what they created and played. At mulligan: what to keep and what to replace.\n\n"
              + "You can turn any feature off in the menu under “Trener features”."),
                J.T("Jak czytać Trenera", "How to read Trener"));
        }

        // ---------- WYBOR JĘZYKA ----------
        private FrameworkElement WyborJezyka()
        {
            // The buttons dock right, so the caption on the left fills the remaining width.
            DockPanel dock = new DockPanel();
            StackPanel pary = new StackPanel { Orientation = Orientation.Horizontal };
            // Two buttons, Polish first and English second.
            foreach (bool en in new[] { false, true })
            {
                // The local copy is what the click lambda captures for its button.
                bool tenEn = en;
                // The highlight is worked out when the menu is built; because a click rebuilds the
                // whole menu, the highlight moves to the newly chosen button.
                bool aktywna = J.EN == tenEn;
                Button b = PrzyciskMenu(tenEn ? "English" : "Polski",
                    aktywna ? Styl.Zloty : new SolidColorBrush(Color.FromArgb(0xFF, 0x28, 0x2C, 0x42)),
                    aktywna ? Brushes.Black : Styl.Bialy);
                b.Padding = new Thickness(12, 4, 12, 4);
                b.Click += (s, e) =>
                {
                    // Clicking the language already in use does nothing, avoiding a needless
                    // rebuild.
                    if (J.EN == tenEn) return;
                    J.Ustaw(tenEn);
                    _ostatniWidok = null;   // tę samą planszę w drugim języku trzeba narysować od nowa
                    // Rebuilding evaluates every J.T text again and replaces _menu.Content,
                    // discarding this button along with the old tree.
                    ZbudujMenu();
                };
                pary.Children.Add(b);
            }
            // Docked right before the caption is added, so the caption fills what is left.
            DockPanel.SetDock(pary, Dock.Right);
            dock.Children.Add(pary);
            dock.Children.Add(new TextBlock
            {
                Text = J.T("Język / Language", "Language / Język"), Foreground = Styl.Bialy,
                FontFamily = Styl.Tekstowa, FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center
            });
            return new Border
            {
                Child = dock, Background = Styl.TloKafelka, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 6, 6), Margin = new Thickness(0, 0, 6, 6),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Flat, borderless button; the 6-unit left margin spaces neighbouring buttons apart.
        /// </summary>
        private static Button PrzyciskMenu(string t, Brush tlo, Brush kolor)
        {
            return new Button { Content = t, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0),
                FontFamily = Styl.Tekstowa, FontWeight = FontWeights.SemiBold, FontSize = 13,
                Background = tlo, Foreground = kolor, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Underlined clickable text with no handler of its own; callers attach
        /// MouseLeftButtonDown.
        /// </summary>
        private static TextBlock LinkMenu(string t, Brush kolor)
        {
            return new TextBlock { Text = t, Foreground = kolor, FontFamily = Styl.Tekstowa, FontSize = 12,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                TextDecorations = TextDecorations.Underline };
        }

        // ---------- nasłuch: sygnał z ikony przy zegarze ----------
        private void NasluchujSygnalu()
        {
            try
            {
                // A named event is shared across processes, so another process that opens the same
                // NazwaSygnalu and sets it wakes this wait; it starts unsignalled, and AutoReset
                // lets each Set release one wait before resetting.
                EventWaitHandle sygnal = new EventWaitHandle(false, EventResetMode.AutoReset, NazwaSygnalu);
                // The loop never ends on its own; it stops only when an exception leaves it or the
                // process exits.
                Thread watek = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Blocks the worker thread, not the UI, until the event is set.
                            sygnal.WaitOne();
                            // PokazMenu touches WPF objects owned by the UI thread, so it is
                            // queued on the Dispatcher; BeginInvoke returns at once and the thread
                            // goes back to waiting.
                            Dispatcher.BeginInvoke(new Action(PokazMenu));
                        }
                    }
                    catch (Exception ex) { }
                });
                // A background thread does not keep the process alive after the last foreground
                // thread ends.
                watek.IsBackground = true;
                // The name identifies the thread in a debugger.
                watek.Name = "Sygnal menu";
                watek.Start();
            }
            catch (Exception ex) { Pliki.Loguj("Sygnal menu: " + ex.Message); }
        }
    }
}
