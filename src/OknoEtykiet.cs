/*
 * Draws a click-through overlay above up to four hero choices, toggles features from a small
 * key=value file, and installs or uninstalls the program itself. OknoEtykiet is the overlay
 * window. Each Aktualizuj call fits it to the game area found by OknoStrzalki. It redraws only
 * when the hero values, data state, mode or height change, and it places one card per hero at
 * slots scaled by the area's height. Funkcje loads its dictionary on first use and rewrites the
 * whole file on every change. Instalator copies the running exe into the program folder, adds
 * shortcuts and starts the installed copy, and Odinstaluj removes them through a delayed cmd
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TrenerUstawki
{
    // Etykiety ze statystykami nad bohaterami do wyboru (najwyzej cztery).
    public class OknoEtykiet : Window
    {
        // srodki pol wyboru wzgledem wysokosci obszaru gry
        private static readonly double[] Srodki = { -0.472, -0.153, 0.167, 0.486 };
        /// <summary>
        /// Card bottom edge as a fraction of game-area height, so at height 1080 every card ends at
        /// y = 309.96 however tall its text makes it.
        /// </summary>
        private const double DolNapisu = 0.287;
        /// <summary>
        /// Card width as a fraction of height rather than width, so cards keep their size on wide
        /// screens; at height 1080 a card is 313.2 px wide.
        /// </summary>
        private const double SzerNapisu = 0.290;

        /// <summary>
        /// Win32 extended-style index and flags, OR-ed onto the window once its handle exists.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Cards are absolutely positioned children of this canvas, which Rysuj clears and refills.
        /// </summary>
        private readonly Canvas _plotno;
        /// <summary>
        /// Cache key of the last drawn state; null forces the next Aktualizuj to redraw.
        /// </summary>
        private string _klucz;

        private static readonly Brush Ramka = new SolidColorBrush(Color.FromArgb(150, 0xC9, 0xA2, 0x27));
        private static readonly Brush Zielony = Styl.Zielony, Bialy = Styl.Bialy,
                                      Pomaranczowy = Styl.Pomaranczowy, Szary = Styl.Szary;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int idx, int val);
        /// <summary>
        /// A new gradient brush is built for each card rather than shared.
        /// </summary>
        private static Brush Tlo()
        {
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(242, 20, 23, 38), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(240, 12, 14, 24), 1));
            return b;
        }

        /// <summary>
        /// The window must never take focus or mouse input, since it sits over the game;
        /// IsHitTestVisible covers WPF content, and the extended styles below make Windows pass
        /// clicks through.
        /// </summary>
        public OknoEtykiet()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false;
            _plotno = new Canvas();
            Content = _plotno;
            // Extended styles can only be set once a native handle exists, which is why this waits
            // for SourceInitialized instead of running in the constructor.
            SourceInitialized += delegate
            {
                var h = new WindowInteropHelper(this).Handle;
                // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT
                int ex = GetWindowLong(h, GWL_EXSTYLE);
                // Reads the current extended style first and ORs the flags in, so styles WPF
                // already set for the layered transparent window are kept.
                SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT);
            };
        }

        /// <summary>
        /// Call repeatedly with the current hero options, keys and values; it hides the window on
        /// any unusable state and otherwise redraws only when something visible changed.
        /// </summary>
        public void Aktualizuj(List<KeyValuePair<string, string>> opcje)
        {
            Rect r;
            // More than four options cannot be placed because Srodki has four slots, and areas
            // under 200 px high are treated as too small to label.
            if (opcje == null || opcje.Count == 0 || opcje.Count > 4 ||
                !OknoStrzalki.ObszarGry(this, out r) || r.Height < 200)
            {
                if (IsVisible) Hide();
                return;
            }
            if (!IsVisible) Show();
            // A move or resize clears the key, because the key holds only the height and a width
            // change alone would otherwise leave cards at stale x positions.
            if (Left != r.Left || Top != r.Top || Width != r.Width || Height != r.Height)
            {
                Left = r.Left; Top = r.Top; Width = r.Width; Height = r.Height;
                _klucz = null;
            }
            // Topmost is reasserted on each update so the overlay stays above the game window.
            Topmost = true;

            // The key joins the option values with MamDane, TrybDuo and height, so the "loading"
            // text is replaced once data arrives, and a mode switch re-colours the cards.
            string klucz = string.Join("|", opcje.Select(o => o.Value)) + "|" + Bohaterowie.MamDane + "|" +
                           Bohaterowie.TrybDuo + "|" + r.Height;
            if (klucz == _klucz) return;
            _klucz = klucz;
            Rysuj(opcje, r.Width, r.Height);
        }

        /// <summary>
        /// The rank list holds option indexes of heroes with stats, sorted by average place, lowest
        /// first; a hero's rank is its position in that list plus one.
        /// </summary>
        private void Rysuj(List<KeyValuePair<string, string>> opcje, double w, double h)
        {
            _plotno.Children.Clear();
            var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
            var statsy = opcje.Select(o => Bohaterowie.Znajdz(o.Value)).ToList();
            // OrderBy is stable, so heroes with equal averages keep their on-screen order in the
            // ranking, and heroes without stats get no rank at all.
            var rank = statsy.Select((st, idx) => new { st, idx })
                             .Where(q => q.st != null).OrderBy(q => q.st.SrednieMiejsce)
                             .Select(q => q.idx).ToList();
            // Maps the options onto the four slots: 4 use slots 0–3; 3 give (4-3)/2 = 0 and use
            // slots 0–2; 2 give 1 and use slots 1–2; 1 gives 1 and uses slot 1.
            int first = opcje.Count == 4 ? 0 : (4 - opcje.Count) / 2;
            double szer = SzerNapisu * h;
            // Font grows with height but has a floor: at height 1080 it is 16.74, at 600 it would
            // be 9.3 and becomes 11.
            double rozm = Math.Max(11, 0.0155 * h);

            for (int i = 0; i < opcje.Count; i++)
            {
                var st = statsy[i];
                var tresc = new StackPanel();
                // Missing stats show "no data" once data has loaded, and "loading stats..." before
                // that.
                if (st == null)
                {
                    tresc.Children.Add(Tekst(Bohaterowie.MamDane ? J.T("brak danych", "no data") :
                                                                   J.T("pobieram statystyki...", "loading stats..."), Szary, rozm));
                }
                else
                {
                    int pozycja = rank.IndexOf(i) + 1;
                    // Best-ranked hero is green; others are white when their average is at or
                    // under 4.2 (2.3 in duo mode) and orange above it, so in solo a 3.9 is white
                    // and a 4.5 orange.
                    var b = pozycja == 1 ? Zielony : (st.SrednieMiejsce <= (Bohaterowie.TrybDuo ? 2.3 : 4.2) ? Bialy : Pomaranczowy);
                    tresc.Children.Add(Tekst("#" + pozycja + J.T("   śr. miejsce ", "   avg. place ") +
                                             st.SrednieMiejsce.ToString("0.00", pl), b, rozm * 1.15, true));
                    // Takes up to three tribes with a negative influence value, most negative
                    // first, and shows them as "best"; when none is negative the line is left out.
                    var minusy = st.WplywPlemion.Where(k => k.Value < 0).OrderBy(k => k.Value).Take(3)
                                   .Select(k => OknoTrenera.Nazwa(k.Key)).ToArray();
                    if (minusy.Length > 0)
                        tresc.Children.Add(Tekst(J.T("najlepiej: ", "best: ") + string.Join(", ", minusy), Bialy, rozm));
                }

                var karta = new Border
                {
                    Background = Tlo(), BorderBrush = Ramka, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 5, 10, 6),
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 3, Opacity = 0.7 },
                    Width = szer, Child = tresc
                };
                // Measuring with unlimited height gives the card's wrapped text height before
                // layout, needed to hang the card upward from DolNapisu.
                karta.Measure(new Size(szer, double.PositiveInfinity));
                // Slot centre is the area's horizontal middle plus a height-scaled offset; at
                // w=1920, h=1080, slot 0 gives 960 − 509.76 − 156.6 = 293.64 for the left edge.
                double l = w / 2 + Srodki[i + first] * h - szer / 2;
                // Top is the fixed bottom line minus measured height, so taller cards grow upward.
                double t = DolNapisu * h - karta.DesiredSize.Height;
                Canvas.SetLeft(karta, l);
                Canvas.SetTop(karta, t);
                _plotno.Children.Add(karta);
            }
        }

        /// <summary>
        /// Text is centred and wraps within the card width; bold uses SemiBold.
        /// </summary>
        private static TextBlock Tekst(string t, Brush b, double rozmiar, bool gruby = false)
        {
            return new TextBlock
            {
                Text = t, Foreground = b, FontSize = rozmiar, FontFamily = Styl.Tekstowa,
                FontWeight = gruby ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            };
        }
    }
    // Wlaczanie i wylaczanie pojedynczych funkcji Trenera
    // (funkcje.txt, domyslnie wszystko wlaczone).
    // Zapis przy kazdej zmianie.
    public static class Funkcje
    {
        /// <summary>
        /// The path is rebuilt on each access from Pliki.Folder.
        /// </summary>
        private static string Plik { get { return System.IO.Path.Combine(Pliki.Folder, "funkcje.txt"); } }
        /// <summary>
        /// Null until the first On or Ustaw call reads the file, and loaded once after that; keys
        /// compare case-insensitively.
        /// </summary>
        private static Dictionary<string, bool> _stan;
        // Klucz, opis po polsku, opis po angielsku, grupa.
        public static readonly string[][] Lista =
        {
            new[] {"tempo",        "Okienko Tempo (poziom karczmy, złoto)", "Tempo window (tavern tier, gold)", "U"},
            new[] {"buildy",       "Buildy i zmiana kompozycji",        "Builds and pivot hints", "U"},
            new[] {"karczma",      "Znaczniki w karczmie (co kupić)",   "Tavern markers (what to buy)", "U"},
            new[] {"walka",        "Szanse walki",                      "Combat odds", "U"},
            new[] {"ustawienie",   "Ustawienie stronników (numery)",    "Minion placement (numbers)", "U"},
            new[] {"lobby",        "Lobby (plemiona, rywale)",          "Lobby (tribes, opponents)", "U"},
            new[] {"podglad",      "Podgląd planszy rywala",            "Opponent board preview", "U"},
            new[] {"bohaterowie",  "Oceny bohaterów przy wyborze",      "Hero ratings at hero pick", "U"},
            new[] {"strzalka",     "Strzałka ulepszenia karczmy",       "Tavern upgrade arrow", "U"},
            new[] {"wybor",        "Podpowiedź przy wyborze karty",     "Card choice hint", "U"},
            new[] {"std_talia",    "Twoja talia (tracker)",             "Your deck (tracker)", "S"},
            new[] {"std_rywal",    "Przeciwnik (ręka i zagrane karty)", "Opponent (hand and played cards)", "S"},
            new[] {"std_start",    "Ręka startowa (co zostawić)",       "Mulligan (what to keep)", "S"},
            new[] {"animacja",     "Animacja trybu na start gry",       "Mode animation at game start", "W"},
        };
        /// <summary>
        /// A key absent from the file, or a file that could not be read, counts as on, so new
        /// features start enabled; only a stored false turns one off.
        /// </summary>
        public static bool On(string klucz)
        {
            Wczytaj();
            bool v;
            return _stan == null || !_stan.TryGetValue(klucz, out v) || v;
        }
        /// <summary>
        /// Updates memory first, then rewrites every known key as key=1 or key=0; a write failure
        /// is only logged, so the change still holds until the program exits. While the file
        /// cannot be read nothing changes, so a save never erases the keys stored in it.
        /// </summary>
        public static void Ustaw(string klucz, bool v)
        {
            Wczytaj();
            if (_stan == null) return;
            _stan[klucz] = v;
            try
            {
                // Creates the data folder in case this is the first save.
                System.IO.Directory.CreateDirectory(Pliki.Folder);
                System.IO.File.WriteAllLines(Plik, _stan.Select(kv => kv.Key + "=" + (kv.Value ? "1" : "0")).ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception e) { Pliki.Loguj("Funkcje zapis: " + e.Message); }
        }
        /// <summary>
        /// A read error leaves the dictionary null, so the next call reads the file again.
        /// </summary>
        private static void Wczytaj()
        {
            if (_stan != null) return;
            _stan = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (System.IO.File.Exists(Plik))
                    foreach (var l in System.IO.File.ReadAllLines(Plik, System.Text.Encoding.UTF8))
                    {
                        // Lines without '=' or with it first are skipped; any value other than "0"
                        // reads as on, so "x" or an empty value enable the feature.
                        int znakRownosci = l.IndexOf('=');
                        if (znakRownosci > 0) _stan[l.Substring(0, znakRownosci).Trim()] = l.Substring(znakRownosci + 1).Trim() != "0";
                    }
            }
            catch (Exception e) { _stan = null; Pliki.Loguj("Funkcje: " + e.Message); }
        }
    }

    // Instalator z jednego pliku TrenerUstawki.exe.
    // Uruchomienie kopii z innego folderu (pobrania, pulpit) instaluje Trenera w
    // %LocalAppData%\TrenerUstawki, dodaje skroty (pulpit, autostart) i go uruchamia.
    public static class Instalator
    {
        /// <summary>
        /// Install location is a fixed TrenerUstawki folder under local application data.
        /// </summary>
        public static string FolderProgramu { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrenerUstawki"); } }
        public static string ExeProgramu { get { return System.IO.Path.Combine(FolderProgramu, "TrenerUstawki.exe"); } }
        /// <summary>
        /// Path of the exe that is running now, which is either the installed copy or a downloaded
        /// installer.
        /// </summary>
        private static string TenPlik { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
        private static string SkrotPulpit { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trener Ustawki.lnk"); } }
        internal static string SkrotAutostart { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Trener Ustawki.lnk"); } }

        /// <summary>
        /// True when the running exe is outside the program folder. Paths are made full, have
        /// trailing backslashes trimmed and are compared case-insensitively, and any error returns
        /// false, so the program then runs in place without installing.
        /// </summary>
        public static bool PotrzebnaInstalacja()
        {
            try
            {
                string tenFolder = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(TenPlik)).TrimEnd('\\');
                string folderInstalacji = System.IO.Path.GetFullPath(FolderProgramu).TrimEnd('\\');
                return !string.Equals(tenFolder, folderInstalacji, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Compares lengths first and reads both files fully only when lengths match; if either
        /// file cannot be read it reports them as the same.
        /// </summary>
        private static bool TakieSame(string sciezkaA, string sciezkaB)
        {
            try
            {
                var ia = new System.IO.FileInfo(sciezkaA);
                var ib = new System.IO.FileInfo(sciezkaB);
                if (ia.Length != ib.Length) return false;
                return System.Linq.Enumerable.SequenceEqual(System.IO.File.ReadAllBytes(sciezkaA), System.IO.File.ReadAllBytes(sciezkaB));
            }
            catch (Exception) { return true; }
        }

        // Zwraca true: ta kopia ma sie zakonczyc.
        public static bool Zainstaluj()
        {
            try
            {
                // Gdy zainstalowana wersja jest nowsza albo ta sama (i ten sam plik),
                // tylko ja uruchamia.
                int uruchomiona = 0;
                // The recorded version is read only when the installed exe also exists; a missing
                // file or unparsable text leaves it at 0.
                string wersjaUruchomiona = System.IO.Path.Combine(Pliki.Folder, "wersja_uruchomiona.txt");
                if (System.IO.File.Exists(ExeProgramu) && System.IO.File.Exists(wersjaUruchomiona))
                    int.TryParse(System.IO.File.ReadAllText(wersjaUruchomiona).Trim(), out uruchomiona);
                // Byte comparison is needed only when the recorded value equals Aktualizacje.Wersja;
                // any other value counts as the same installer.
                bool tenSamInstalator = uruchomiona != Aktualizacje.Wersja || TakieSame(ExeProgramu, TenPlik);
                // Examples: recorded 52 launches the installed copy; 51 with identical bytes also
                // launches it; 51 with different bytes, 50 or 0 go on to the install prompt.
                if (System.IO.File.Exists(ExeProgramu) && uruchomiona >= Aktualizacje.Wersja && tenSamInstalator)
                {
                    // Starts the installed exe with its own folder as working directory, and the
                    // caller should then end this copy.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExeProgramu) { WorkingDirectory = FolderProgramu });
                    return true;
                }
                string pytanie =
                    "Zainstalować Trenera Ustawki?\n\n" +
                    "• Program trafi do: " + FolderProgramu + "\n" +
                    "• Na pulpicie pojawi się skrót, a Trener będzie się uruchamiał razem z Windows\n" +
                    "• Nowe wersje instalują się same\n" +
                    "• Pierwsze 2 Ustawki za darmo, potem pełna wersja 20 zł / $4.99 jednorazowo\n\n" +
                    "Trener czyta tylko log Hearthstone'a (włączy jego zapis) i pokazuje podpowiedzi nad grą.";
                var decyzja = MessageBox.Show(
                    J.T(pytanie, "Install Trener Ustawki?\n\n• It goes to: " + FolderProgramu + "\n• A desktop shortcut is added and Trener starts with Windows\n• New versions install automatically\n• First 2 Battlegrounds games free, then the full version is 20 zł / $4.99 one-time\n\nTrener only reads the Hearthstone log (it enables logging) and shows tips over the game."),
                    J.T("Trener Ustawki – instalacja", "Trener Ustawki – setup"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining still returns true, so the downloaded copy exits without installing or
                // running.
                if (decyzja != MessageBoxResult.Yes)
                {
                    return true;
                }

                // Zamyka dzialajace kopie i nadpisuje exe w folderze programu.
                ZamknijInneKopie();
                System.IO.Directory.CreateDirectory(FolderProgramu);
                // Copy overwrites any existing installed exe.
                System.IO.File.Copy(TenPlik, ExeProgramu, true);

                // Skroty: pulpit i autostart przy logowaniu do Windows
                UtworzSkrot(SkrotPulpit, null);
                // Only the autostart shortcut passes /autostart, so a start at login can be told
                // apart from a desktop-shortcut start.
                UtworzSkrot(SkrotAutostart, "/autostart");

                // When this returns true, the final message adds a line asking to restart the
                // game.
                bool wlaczonoLog = LogiHearthstone.Wlacz();
                string koniec = "Gotowe! Trener Ustawki jest zainstalowany.\n\n" +
                    "• Skrót „Trener Ustawki” jest na pulpicie – otwiera menu Trenera (ustawienia, statystyki, pełna wersja)\n" +
                    "• Okienka pojawią się, gdy włączysz grę w Ustawce\n" +
                    (wlaczonoLog ? "• Jeśli Hearthstone jest teraz włączony, uruchom go ponownie (żeby zaczął zapisywać log)\n" : "") +
                    "\nTen plik instalatora możesz już usunąć.";
                MessageBox.Show(
                    J.T(koniec, "Done! Trener Ustawki is installed.\n\n• The “Trener Ustawki” shortcut is on your desktop – it opens the Trener menu (settings, stats, full version)\n• Its windows appear when you start a Battlegrounds game\n" + (wlaczonoLog ? "• If Hearthstone is running now, restart it (so it starts writing the log)\n" : "") + "\nYou can delete this installer file now."),
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
                // The installed copy is started last, after the shortcuts exist and the dialog is
                // closed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExeProgramu) { WorkingDirectory = FolderProgramu });
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged with its full exception and shown, and true is still
                // returned so this copy ends.
                Pliki.Loguj("Instalacja: " + e);
                MessageBox.Show(J.T("Nie udało się zainstalować Trenera: ", "Could not install Trener Ustawki: ") + e.Message,
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
        }

        // Zamyka inne uruchomione kopie Trenera (po nazwie procesu),
        // zeby exe dalo sie nadpisac.
        private static void ZamknijInneKopie()
        {
            // Own process id is skipped, since the installer may share the process name.
            int moj = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("TrenerUstawki"))
            {
                // Each kill waits up to 3 s for the process to exit; failures such as an
                // already-exited process are ignored.
                try { if (p.Id != moj) { p.Kill(); p.WaitForExit(3000); } } catch (Exception) { }
            }
            // A short extra pause before the caller tries to overwrite the exe.
            System.Threading.Thread.Sleep(300);

        }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding to write a .lnk; failures are
        /// only logged so installation continues without that shortcut.
        /// </summary>
        internal static void UtworzSkrot(string sciezka, string argumenty)
        {
            try
            {
                Type typ = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(typ);
                object skrot = typ.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell,
                    new object[] { sciezka });
                Type t = skrot.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, skrot, new object[] { ExeProgramu });
                t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, skrot, new object[] { FolderProgramu });
                // ",0" selects the first icon embedded in the installed exe.
                t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, skrot, new object[] { ExeProgramu + ",0" });
                if (argumenty != null)
                    t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, skrot, new object[] { argumenty });
                // Nothing is written to disk until Save is called.
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, skrot, null);
            }
            catch (Exception e) { Pliki.Loguj("Skrot " + sciezka + ": " + e.Message); }
        }

        // Kopiuje ten plik na pulpit jako instalator do wyslania znajomemu.
        public static void ZapiszInstalatorNaPulpicie()
        {
            try
            {
                // Copy overwrites an earlier installer file of the same name on the desktop.
                string cel = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Trener Ustawki - instalator.exe");
                System.IO.File.Copy(TenPlik, cel, true);
                MessageBox.Show(
                    J.T("Zapisałem instalator na pulpicie: „Trener Ustawki - instalator.exe”.\n\n" +
                        "Wyślij ten jeden plik znajomemu. Po uruchomieniu Trener sam się zainstaluje i będzie się aktualizował.\n\n" +
                        "Windows może pokazać ostrzeżenie „System Windows ochronił ten komputer” (program nie ma płatnego podpisu) – " +
                        "wtedy „Więcej informacji” → „Uruchom mimo to”.",
                        "I saved the installer to your desktop: “Trener Ustawki - instalator.exe”.\n\n" +
                        "Send this one file to a friend. When run, Trener installs itself and keeps itself updated.\n\n" +
                        "Windows may show “Windows protected your PC” (the program has no paid signature) – then click " +
                        "“More info” → “Run anyway”."),
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e)
            {
                // Errors are only shown to the user; nothing is logged here.
                MessageBox.Show(J.T("Nie udało się zapisać instalatora: ", "Could not save the installer: ") + e.Message, "Trener Ustawki");
            }
        }

        // Zwraca true, gdy uzytkownik potwierdzil odinstalowanie (program ma sie zakonczyc).
        public static bool Odinstaluj()
        {
            var decyzja = MessageBox.Show(
                J.T("Odinstalować Trenera Ustawki?\n\nUsunę program i skróty (pulpit, autostart).", "Uninstall Trener Ustawki?\n\nThis removes the program and its shortcuts (desktop, autostart)."),
                "Trener Ustawki",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Returns false only when the first question is declined; the data question cannot
            // cancel.
            if (decyzja != MessageBoxResult.Yes) return false;

            bool usunacStatystyki = MessageBox.Show(
                J.T("Usunąć też historię gier, statystyki i ustawienia?\n\n(„Nie” = zostaną, przydadzą się przy ponownej instalacji)", "Also delete your game history, statistics and settings?\n\n(“No” = they stay, useful if you reinstall)"),
                "Trener Ustawki", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            // Shortcut deletions are each attempted separately so a failure on one does not skip
            // the other.
            try { if (System.IO.File.Exists(SkrotPulpit)) System.IO.File.Delete(SkrotPulpit); } catch (Exception) { }
            try { if (System.IO.File.Exists(SkrotAutostart)) System.IO.File.Delete(SkrotAutostart); } catch (Exception) { }

            // exe nie da sie usunac, dopoki dziala: osobny cmd odczekuje
            // chwile i usuwa folder programu
            string polecenie = "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + FolderProgramu + "\"" +
                               (usunacStatystyki ? " & rmdir /s /q \"" + Pliki.Folder + "\"" : "");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", polecenie)
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetTempPath()
                });
            }
            catch (Exception e) { Pliki.Loguj("Odinstalowanie: " + e.Message); }

            // The success message is shown even if starting cmd failed, since that error is only
            // logged.
            MessageBox.Show(
                J.T("Trener Ustawki został odinstalowany.", "Trener Ustawki has been uninstalled.") + (usunacStatystyki ? "" : J.T("\nTwoje dane zostały w: ", "\nYour data stays in: ") + Pliki.Folder),
                "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
            // The caller is expected to exit now so the delayed rmdir can delete the running exe.
            return true;
        }
    }
}
