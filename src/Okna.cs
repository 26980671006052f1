/*
 * The coach's helper windows, all built in code: movable side panels (PanelOkno), the upgrade
 * arrow over the game (OknoStrzalki, which also finds the game area), the markers over the tavern
 * and the board (OknoZnacznikow), the opponent board preview (OknoPodgladu), the game-start
 * banner (OknoIntro) and the welcome window (OknoPowitania). UI thread only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;
using System.Windows.Threading;

namespace TrenerUstawki
{
    /// <summary>Shared set-up for the borderless, transparent, non-activating overlay windows.</summary>
    static class Nakladka
    {
        const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int idx, int val);

        /// <summary>
        /// The style bits are applied from SourceInitialized because they need the native handle,
        /// which does not exist yet while the window is being set up here. WPF also requires
        /// WindowStyle.None whenever AllowsTransparency is true.
        /// </summary>
        public static void Ustaw(Window w, bool przezroczyste)
        {
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.Topmost = true;
            w.ShowInTaskbar = false;
            w.ShowActivated = false;
            w.ResizeMode = ResizeMode.NoResize;
            w.SourceInitialized += (s, e) => Przepuszczaj(w, przezroczyste);
        }

        /// <summary>Click-through on or off; also keeps the window out of Alt+Tab and focus.</summary>
        public static void Przepuszczaj(Window w, bool tak)
        {
            // Reads the current extended style and always adds the tool-window and no-activate
            // bits, so the window stays out of Alt+Tab and never takes focus; only the transparent
            // bit changes with "tak". That bit makes mouse input pass through to the window below.
            var h = new WindowInteropHelper(w).Handle;
            // Before SourceInitialized the window has no native handle, so this returns without
            // changing anything; the handler added in Ustaw applies the style once the handle
            // exists.
            if (h == IntPtr.Zero) return;
            int ex = GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLong(h, GWL_EXSTYLE, tak ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT);
        }

        /// <summary>Reads "x;y" from a layout file; false when missing, bad or off every screen.</summary>
        public static bool Wczytaj(string plik, out Point p)
        {
            // p is reset first, so callers get (0, 0) whenever the result is false. Only the first
            // two parts are read, in the invariant culture that Zapisz writes: "1250.5;40" gives
            // (1250.5, 40). A file that cannot be read also gives false.
            p = new Point();
            try
            {
                if (!File.Exists(plik)) return false;
                var cz = File.ReadAllText(plik).Split(';');
                double x, y;
                if (cz.Length < 2 || !double.TryParse(cz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !double.TryParse(cz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
                p = new Point(x, y);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes the same invariant "x;y" format that Wczytaj reads and creates the folder first.
        /// Failures are logged, not thrown, so a failed save never breaks a drag.
        /// </summary>
        public static void Zapisz(string plik, double x, double y)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(plik));
                File.WriteAllText(plik, x.ToString(CultureInfo.InvariantCulture) + ";" + y.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Pliki.Loguj("Uklad: " + ex.Message); }
        }
    }

    /// <summary>
    /// A side panel of rows. It goes to its default place (x, y in 1920×1080 units, measured from
    /// the right edge when "prawa") until the user drags it; the dragged place is kept per id.
    /// </summary>
    public class PanelOkno : Window
    {
        readonly string _id, _tytul;
        readonly double _x, _y;
        readonly bool _prawa;
        readonly StackPanel _tresc;
        readonly ScaleTransform _skala = new ScaleTransform(1, 1);
        readonly Border _ramka;
        /// <summary>
        /// _klucz is the text key of the rows now shown, and clearing it forces a rebuild.
        /// _zapisane is true once the place comes from the layout file or a drag, and it stops
        /// UstawDomyslnie from moving the panel.
        /// </summary>
        string _klucz;
        bool _zapisane;

        public PanelOkno(string id, string tytul, double x, double y, bool prawa, double szerokosc)
        {
            _id = id; _tytul = tytul; _x = x; _y = y; _prawa = prawa;
            Title = tytul;
            Nakladka.Ustaw(this, false);
            SizeToContent = SizeToContent.WidthAndHeight;
            _tresc = new StackPanel { Width = szerokosc };
            _ramka = Styl.Ramka(_tresc, new Thickness(11, 8, 11, 10));
            // A LayoutTransform, unlike a RenderTransform, changes the measured size, so
            // SizeToContent makes the window fit the scaled panel.
            _ramka.LayoutTransform = _skala;
            _ramka.Cursor = Uklad.Zablokowane ? Cursors.Arrow : Cursors.SizeAll;
            Content = _ramka;

            Point p;
            // A saved place is used only when it lies inside the virtual screen, with 50 units of
            // slack on the far sides. For a single 1920-wide screen at 0, X must be between -50
            // and 1870. A place saved on a monitor that is no longer there therefore falls back to
            // the default.
            if (Nakladka.Wczytaj(Uklad.Plik(_id), out p)
                && p.X > SystemParameters.VirtualScreenLeft - 50 && p.X < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                && p.Y > SystemParameters.VirtualScreenTop - 50 && p.Y < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
            {
                Left = p.X; Top = p.Y; _zapisane = true;
            }
            // Clearing _klucz makes the next Pokaz rebuild the rows, title included, after the
            // lock changes.
            Uklad.ZmianaBlokady += () => { _ramka.Cursor = Uklad.Zablokowane ? Cursors.Arrow : Cursors.SizeAll; _klucz = null; };
            // Forgets the dragged place and moves a visible panel back at once; a hidden one moves
            // on its next Pokaz.
            Uklad.Przywrocono += () => { _zapisane = false; if (IsVisible) UstawDomyslnie(); };
            MouseLeftButtonDown += (s, e) =>
            {
                if (Uklad.Zablokowane) return;
                // DragMove returns only when the button is released, so Left and Top already hold
                // the final place when they are saved. It throws when the left button is not down,
                // and the empty catch swallows that.
                try { DragMove(); _zapisane = true; Nakladka.Zapisz(Uklad.Plik(_id), Left, Top); } catch { }
            };
        }

        /// <summary>Shows the rows at the given scale; null rows hide the panel.</summary>
        public void Pokaz(List<Wiersz> wiersze, double skala)
        {
            if (wiersze == null || wiersze.Count == 0) { Schowaj(); return; }
            _skala.ScaleX = _skala.ScaleY = skala;
            // The key covers the scale and each row's text, size, weight and colour. A change only
            // to a row's Element, Klik or KartaId gives the same key, so the elements already
            // built are kept.
            string klucz = skala + "\n" + string.Join("\n", wiersze.Select(w => w.Tekst + "\u0001" + w.Rozmiar + w.Gruby + (w.Kolor != null ? w.Kolor.ToString() : "")));
            if (klucz != _klucz)
            {
                _klucz = klucz;
                _tresc.Children.Clear();
                _tresc.Children.Add(Styl.Tytul(_tytul, null, Styl.Klodka()));
                foreach (var w in wiersze) _tresc.Children.Add(Wiersz(w));
            }
            if (!IsVisible) Show();
            Topmost = true;
            // The default place is set on every call, so the panel follows the game area until the
            // user drags it.
            UstawDomyslnie();
        }

        public void Schowaj()
        {
            if (IsVisible) Hide();
        }

        void UstawDomyslnie()
        {
            // Moves only by more than one unit, so rounding differences do not set Left and Top
            // again on every refresh.
            if (_zapisane) return;
            Point p;
            if (!Uklad.Pozycja(this, _x, _y, _prawa, out p)) return;
            if (Math.Abs(Left - p.X) > 1) Left = p.X;
            if (Math.Abs(Top - p.Y) > 1) Top = p.Y;
        }

        static FrameworkElement Wiersz(Wiersz w)
        {
            FrameworkElement el;
            // An Element factory comes first. A row with empty text becomes a 6-unit spacer, and
            // any other row becomes a wrapping text block.
            if (w.Element != null) el = w.Element();
            else if (string.IsNullOrEmpty(w.Tekst)) el = new Border { Height = 6 };
            else el = new TextBlock
            {
                Text = w.Tekst, Foreground = w.Kolor ?? Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = w.Rozmiar,
                FontWeight = w.Gruby ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1)
            };
            if (w.Klik != null)
            {
                var akcja = w.Klik;
                el.Cursor = Cursors.Hand;
                // Handled, so the click does not start a drag of the panel.
                el.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    try { akcja(); } catch (Exception ex) { Pliki.Loguj("Klik: " + ex.Message); }
                };
            }
            if (!string.IsNullOrEmpty(w.KartaId))
            {
                // Card picture as a tooltip; "std:" marks a card of the constructed modes.
                bool std = w.KartaId.StartsWith("std:");
                // The "std:" prefix is 4 characters. "std:ABC_123" loads the "render" picture of
                // ABC_123, while an id without the prefix loads the "bgs" picture, both in the
                // interface language.
                string id = std ? w.KartaId.Substring(4) : w.KartaId;
                string adres = "https://art.hearthstonejson.com/v1/" + (std ? "render" : "bgs") + "/latest/" + (J.EN ? "enUS" : "plPL") + "/256x/" + Uri.EscapeDataString(id) + ".png";
                var obraz = new Image { Width = 200, Stretch = Stretch.Uniform };
                el.ToolTipOpening += (s, e) =>
                {
                    // The picture is created only the first time the tooltip opens, so rows that
                    // are never hovered download nothing; later openings reuse the same image.
                    if (obraz.Source == null)
                        try { obraz.Source = new BitmapImage(new Uri(adres)); } catch (Exception ex) { Pliki.Loguj("Podglad karty: " + ex.Message); }
                };
                el.ToolTip = new ToolTip { Content = obraz, Background = Brushes.Transparent, BorderThickness = new Thickness(0), HasDropShadow = false };
            }
            return el;
        }
    }

    /// <summary>
    /// The arrow pointing at the tavern upgrade button. Its tip is kept relative to the game area
    /// (x from the centre and y from the top, both in game-area heights) and can be recalibrated by
    /// dragging.
    /// </summary>
    public class OknoStrzalki : Window
    {
        /// <summary>
        /// Field layouts matching the Win32 RECT and POINT structures that GetClientRect and
        /// ClientToScreen fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct PROSTOKAT { public int L, T, R, B; }
        [StructLayout(LayoutKind.Sequential)] struct PUNKT { public int X, Y; }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string klasa, string tytul);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out PROSTOKAT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref PUNKT p);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);

        // Window size in 1080-high game units; the tip lies at (SzerB, 30).
        const double SzerB = 340, WysB = 100;
        /// <summary>
        /// Default tip place in game-area heights: 0.20 heights left of the centre and 0.13 heights
        /// below the top. For a 1080-high game that is 216 units left of the centre and 140.4 down.
        /// </summary>
        const double DomX = -0.20, DomY = 0.13;
        readonly ScaleTransform _skala = new ScaleTransform(1, 1);
        readonly TextBlock _wskazowka;
        /// <summary>
        /// The current tip place, in the same units as DomX and DomY. _kalibracja is true while the
        /// user may drag the arrow.
        /// </summary>
        double _px = DomX, _py = DomY;
        bool _kalibracja;

        /// <summary>
        /// Client area of the game window in WPF units of the given window; false when the game
        /// is not running or is minimised.
        /// </summary>
        public static bool ObszarGry(Window w, out Rect r)
        {
            r = Rect.Empty;
            IntPtr h = FindWindow("UnityWndClass", "Hearthstone");
            // A minimised game window, or a client area with zero size, counts as no game.
            if (h == IntPtr.Zero || IsIconic(h) || !GetClientRect(h, out PROSTOKAT k) || k.R <= 0 || k.B <= 0) return false;
            var p = new PUNKT();
            if (!ClientToScreen(h, ref p)) return false;
            var dpi = VisualTreeHelper.GetDpi(w);
            // GetClientRect gives the size and ClientToScreen the top-left corner in physical
            // pixels, and both are divided by the DPI scale of "w". At 150 %, a 2560×1440 client
            // at (0, 0) becomes the rect (0, 0, 1706.7, 960).
            r = new Rect(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY, k.R / dpi.DpiScaleX, k.B / dpi.DpiScaleY);
            return true;
        }

        public OknoStrzalki()
        {
            Title = "Trener Ustawki – strzałka";
            Nakladka.Ustaw(this, true);
            Width = SzerB; Height = WysB;
            var strzalka = new Path
            {
                Data = Geometry.Parse("M 0,20 L 70,20 L 70,5 L 105,30 L 70,55 L 70,40 L 0,40 Z"),
                Fill = Styl.Zloty, Stroke = Brushes.Black, StrokeThickness = 2,
                Effect = new DropShadowEffect { Color = Colors.Orange, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 }
            };
            // The arrow shape spans x 0 to 105 with its tip at (105, 30), so this offset puts the
            // tip at (SzerB, 30), the point that Ustaw and the drag handler place and measure.
            Canvas.SetLeft(strzalka, SzerB - 105);
            var ruch = new TranslateTransform();
            strzalka.RenderTransform = ruch;
            // The animation slides the arrow from 14 units left back to 0 and reverses, so the tip
            // touches the kept point at the end of each swing.
            ruch.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-14, 0, TimeSpan.FromSeconds(0.45))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            _wskazowka = new TextBlock
            {
                Width = SzerB, TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
                Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Text = J.T("Przeciągnij czubek strzałki na przycisk ulepszenia karczmy.", "Drag the arrow tip onto the tavern upgrade button."),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 1 }
            };
            // Places the hint below the arrow, which spans y 5 to 55.
            Canvas.SetTop(_wskazowka, 62);
            var plotno = new Canvas { Width = SzerB, Height = WysB, LayoutTransform = _skala, Background = Brushes.Transparent };
            plotno.Children.Add(strzalka);
            plotno.Children.Add(_wskazowka);
            Content = plotno;

            Point p;
            // The file holds game-area fractions, not screen coordinates, so a calibration still
            // fits after the game window is moved or resized.
            if (Nakladka.Wczytaj(Uklad.Plik("strzalka"), out p)) { _px = p.X; _py = p.Y; }
            // Only the values are reset here; the next Aktualizuj moves the window.
            Uklad.Przywrocono += () => { _px = DomX; _py = DomY; };
            MouseLeftButtonDown += (s, e) =>
            {
                // Ordinary clicks are ignored, since the window is click-through outside
                // calibration.
                if (!_kalibracja) return;
                try { DragMove(); } catch { }
                Rect r;
                if (ObszarGry(this, out r) && r.Height > 0)
                {
                    // After the drag the tip is at (Left + SzerB·sk, Top + 30·sk), and this turns
                    // it back into fractions. For a 1920×1080 game at (0, 0) with Left 1200 and
                    // Top 100: _px = (1200 + 340 − 960) / 1080 ≈ 0.537 and _py = 130 / 1080 ≈
                    // 0.120.
                    double sk = r.Height / 1080;
                    _px = (Left + SzerB * sk - (r.Left + r.Width / 2)) / r.Height;
                    _py = (Top + 30 * sk - r.Top) / r.Height;
                    Nakladka.Zapisz(Uklad.Plik("strzalka"), _px, _py);
                }
                // Calibration ends even when the game cannot be found. Then the old place stays
                // and nothing is saved.
                _kalibracja = false;
                _wskazowka.Visibility = Visibility.Collapsed;
                Cursor = null;
                Nakladka.Przepuszczaj(this, true);
            };
        }

        /// <summary>Shows or hides the arrow at its place over the game; kept up while calibrating.</summary>
        public void Aktualizuj(bool pokaz)
        {
            // While calibrating, updates are ignored so the arrow is not moved or hidden while the
            // user drags it.
            if (_kalibracja) return;
            Rect r;
            if (!pokaz || !ObszarGry(this, out r) || r.Height < 200) { if (IsVisible) Hide(); return; }
            Ustaw(r);
            if (!IsVisible) Show();
            Topmost = true;
        }

        /// <summary>Shows the arrow at its current place and lets the user drag it to a new one.</summary>
        public void ZacznijKalibracje()
        {
            Rect r;
            if (!ObszarGry(this, out r) || r.Height < 200)
            {
                MessageBox.Show(J.T("Uruchom Hearthstone i wejdź do Ustawki, potem ustaw strzałkę.",
                    "Start Hearthstone and enter Battlegrounds, then set the arrow."), "Trener Ustawki");
                return;
            }
            Ustaw(r);
            _kalibracja = true;
            _wskazowka.Visibility = Visibility.Visible;
            Cursor = Cursors.SizeAll;
            if (!IsVisible) Show();
            // Click-through is turned off so the drag can receive the mouse; the drag handler
            // turns it back on.
            Nakladka.Przepuszczaj(this, false);
            Topmost = true;
        }

        // Sizes the window to the game height and puts the arrow tip at the kept point.
        void Ustaw(Rect r)
        {
            // This is the inverse of the calibration formula. With the defaults and a 1920×1080
            // game at (0, 0), sk is 1, Left is 960 − 216 − 340 = 404 and Top is 140.4 − 30 =
            // 110.4, which puts the tip at (744, 140.4).
            double sk = r.Height / 1080;
            _skala.ScaleX = _skala.ScaleY = sk;
            Width = SzerB * sk; Height = WysB * sk;
            Left = r.Left + r.Width / 2 + _px * r.Height - SzerB * sk;
            Top = r.Top + _py * r.Height - 30 * sk;
        }
    }

    /// <summary>
    /// Marks over the game: above each tavern card the best buy, key and build cards and cards for
    /// the duo partner; over our board the suggested minion order.
    /// </summary>
    public class OknoZnacznikow : Window
    {
        // Rows and card spacing in game-area heights (x from the centre, y from the top).
        const double YKarczmy = 0.225, YPlanszy = 0.45, Odstep = 0.13;
        readonly Canvas _plotno = new Canvas();
        string _klucz;

        public OknoZnacznikow()
        {
            Title = "Trener Ustawki – znaczniki";
            Nakladka.Ustaw(this, true);
            // The window does not hit-test and is click-through, so clicks on the marks reach the
            // game.
            IsHitTestVisible = false;
            Content = _plotno;
        }

        /// <summary>
        /// karczma: (slot, card id) of the tavern; nKupic: index in it of the best buy or -1;
        /// celUstawienia: target place of each of our minions in board order. Hides when nothing to mark.
        /// </summary>
        public void Aktualizuj(List<KeyValuePair<int, string>> karczma, Build wybrany, Notatki notatki,
            Func<string, bool> dlaPartnera, int[] celUstawienia, int nKupic)
        {
            // One entry of three strings per tavern card: the buy label, ★ for a key card or ✓ for
            // another build card, and P for the partner. A null entry means no mark.
            var sklep = new List<string[]>();
            if (karczma != null)
            {
                var kluczowe = wybrany != null ? new HashSet<string>(wybrany.Kluczowe.Select(k => k.Id)) : new HashSet<string>();
                var wBuildzie = wybrany != null ? new HashSet<string>(wybrany.Karty.Select(k => k.Id)) : new HashSet<string>();
                // Marks are laid out by slot, but each keeps its index in the list as given,
                // because nKupic refers to that index. For [(3, "A"), (1, "B")] with nKupic 0, B
                // comes first on screen and BUY goes on A, the second place.
                var kolejnosc = karczma.Select((k, i) => new { k, i }).OrderBy(x => x.k.Key).ToList();
                foreach (var x in kolejnosc)
                {
                    // A null id becomes empty, so it matches no build card and is never offered to
                    // dlaPartnera.
                    string id = x.k.Value ?? "";
                    sklep.Add(new[] {
                        x.i == nKupic ? J.T("KUP", "BUY") : null,
                        kluczowe.Contains(id) ? "★" : wBuildzie.Contains(id) ? "✓" : null,
                        dlaPartnera != null && id.Length > 0 && dlaPartnera(id) ? "P" : null });
                }
            }
            Rect r;
            // The window is shown only when there is at least one tavern mark or a board order,
            // and the game area is at least 200 high.
            bool cos = sklep.Any(z => z.Any(t => t != null)) || (celUstawienia != null && celUstawienia.Length > 0);
            if (!cos || !OknoStrzalki.ObszarGry(this, out r) || r.Height < 200) { if (IsVisible) Hide(); return; }
            // The user's scale has a floor of 0.4; without notatki it is 1.
            double skala = Math.Max(0.4, notatki != null ? notatki.Skala : 1);
            // The key holds the game rect, the scale, all marks and the board order; when it is
            // unchanged, the canvas is left as it is and only shown again.
            string klucz = r + "|" + skala + "|" + string.Join(";", sklep.Select(z => string.Join(",", z))) + "|" + (celUstawienia != null ? string.Join(",", celUstawienia) : "");
            if (klucz != _klucz)
            {
                _klucz = klucz;
                Left = r.Left; Top = r.Top; Width = r.Width; Height = r.Height;
                _plotno.Children.Clear();
                // Places spread around the centre: x = width/2 + (i − (n − 1)/2)·0.13·h. With
                // three cards and h = 1080 the offsets are −140.4, 0 and +140.4, at y 243 for the
                // tavern and y 486 for the board.
                double h = r.Height, sk = h / 1080 * skala;
                for (int i = 0; i < sklep.Count; i++)
                {
                    var rzad = new StackPanel { Orientation = Orientation.Horizontal };
                    if (sklep[i][0] != null) rzad.Children.Add(Znak(sklep[i][0], Styl.Zielony, sk));
                    if (sklep[i][1] != null) rzad.Children.Add(Znak(sklep[i][1], Styl.Zloty, sk));
                    if (sklep[i][2] != null) rzad.Children.Add(Znak(sklep[i][2], Styl.Niebieski, sk));
                    // A card without marks gets no element, but its index still counts, so the
                    // other marks stay over their own cards.
                    if (rzad.Children.Count > 0) Postaw(rzad, r.Width / 2 + (i - (sklep.Count - 1) / 2.0) * Odstep * h, YKarczmy * h);
                }
                if (celUstawienia != null)
                    for (int i = 0; i < celUstawienia.Length; i++)
                        Postaw(Znak(celUstawienia[i].ToString(), Styl.Pomaranczowy, sk), r.Width / 2 + (i - (celUstawienia.Length - 1) / 2.0) * Odstep * h, YPlanszy * h);
            }
            if (!IsVisible) Show();
            Topmost = true;
        }

        // Centres an element on the point.
        void Postaw(FrameworkElement el, double x, double y)
        {
            // Measuring with unlimited space gives DesiredSize before the canvas arranges the
            // element, which is needed to centre it on the point.
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(el, x - el.DesiredSize.Width / 2);
            Canvas.SetTop(el, y - el.DesiredSize.Height / 2);
            _plotno.Children.Add(el);
        }

        static FrameworkElement Znak(string tekst, Brush kolor, double sk)
        {
            // Every size scales with sk except the 1.5 border; MinWidth keeps a single character
            // round while longer text widens the pill.
            return new Border
            {
                MinWidth = 26 * sk, Height = 26 * sk, CornerRadius = new CornerRadius(13 * sk), Background = kolor, Margin = new Thickness(2 * sk, 0, 2 * sk, 0),
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(1.5), Padding = new Thickness(5 * sk, 0, 5 * sk, 0),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Opacity = 0.8 },
                Child = new TextBlock { Text = tekst, Foreground = Brushes.Black, FontFamily = Styl.Tekstowa, FontWeight = FontWeights.Bold, FontSize = 14 * sk,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        }
    }

    /// <summary>A popup next to the leaderboard with the last known board of the hovered player.</summary>
    public class OknoPodgladu : Window
    {
        readonly ContentControl _tresc = new ContentControl();
        string _klucz;
        /// <summary>
        /// _top is the asked top and _dol the lowest allowed bottom; both are kept for Dopasuj,
        /// which runs again from SizeChanged.
        /// </summary>
        double _top, _dol;

        public OknoPodgladu()
        {
            Title = "Trener Ustawki – podgląd";
            Nakladka.Ustaw(this, true);
            IsHitTestVisible = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = Styl.Ramka(_tresc, new Thickness(10, 8, 10, 9));
            // Kept above the game's bottom edge once the real height is known.
            SizeChanged += (s, e) => Dopasuj();
        }

        /// <summary>
        /// Shows the content at (left, top), lifted so it ends above "dol"; the content is built
        /// only when the key changes.
        /// </summary>
        public void Pokaz(string klucz, Func<FrameworkElement> tresc, double left, double top, double dol)
        {
            // The factory runs only for a new key, so hovering the same player again does not
            // rebuild the board.
            if (klucz != _klucz)
            {
                _klucz = klucz;
                _tresc.Content = tresc();
            }
            _top = top; _dol = dol;
            Left = left;
            Dopasuj();
            if (!IsVisible) Show();
            Topmost = true;
        }

        public void Schowaj()
        {
            if (IsVisible) Hide();
        }

        void Dopasuj()
        {
            // When the height is known and the window would go past _dol, it is lifted to end
            // there: top 700, height 300, _dol 900 gives 600. Before the first layout ActualHeight
            // is 0 and the asked top is used. Changes under half a unit are skipped.
            double t = ActualHeight > 0 && _top + ActualHeight > _dol ? _dol - ActualHeight : _top;
            if (Math.Abs(Top - t) > 0.5) Top = t;
        }
    }

    /// <summary>Game-start banner over the middle of the game area: fades in, stays, fades out.</summary>
    public class OknoIntro : Window
    {
        readonly TextBlock _tytul, _sub;
        readonly Border _pas;

        public OknoIntro()
        {
            Title = "Trener Ustawki – intro";
            Nakladka.Ustaw(this, true);
            IsHitTestVisible = false;
            _tytul = new TextBlock { Foreground = Styl.Zloty, FontFamily = Styl.Tytulowa, HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.9 } };
            _sub = new TextBlock { Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            s.Children.Add(_tytul);
            s.Children.Add(_sub);
            // A horizontal band that is transparent at both ends and 215/255 opaque between 30 %
            // and 70 % of the width.
            var tlo = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 12, 22), 0));
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(215, 10, 12, 22), 0.3));
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(215, 10, 12, 22), 0.7));
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 12, 22), 1));
            // The banner starts fully transparent, so nothing shows until the animation runs.
            _pas = new Border { Child = s, Background = tlo, Opacity = 0 };
            Content = _pas;
        }

        /// <summary>Plays the banner over the game area "e" (WPF units); hides itself at the end.</summary>
        public void Pokaz(string tytul, string sub, Rect e)
        {
            // The band covers the full game width, starts at 36 % of the game height and is 20 %
            // high. For h = 1080 it starts 388.8 down, is 216 high, and the title font is 75.6.
            double h = e.Height;
            Left = e.Left; Width = e.Width;
            Top = e.Top + 0.36 * h; Height = 0.2 * h;
            _tytul.Text = tytul; _tytul.FontSize = 0.07 * h;
            _sub.Text = sub ?? ""; _sub.FontSize = 0.022 * h; _sub.MaxWidth = 0.9 * h;
            // Fades in over 0.5 s, holds until 2.9 s and fades out by 3.6 s. Completed then hides
            // the window, so each call plays once.
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(3.6) };
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.9))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6))));
            a.Completed += (s, ev) => Hide();
            if (!IsVisible) Show();
            Topmost = true;
            _pas.BeginAnimation(OpacityProperty, a);
        }
    }

    /// <summary>Short welcome on a manual start; closes on a click or by itself.</summary>
    public class OknoPowitania : Window
    {
        public OknoPowitania()
        {
            Title = "Trener Ustawki";
            Nakladka.Ustaw(this, false);
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var s = new StackPanel { Width = 330 };
            s.Children.Add(Styl.Tytul("Trener Ustawki", J.T("działa", "is running")));
            foreach (var t in new[] {
                J.T("Podpowiedzi pojawią się nad grą, gdy Hearthstone będzie na wierzchu.", "Tips appear over the game while Hearthstone is in front."),
                J.T("Ikona trenera siedzi w zasobniku obok zegara – tam jest menu.", "The coach's icon sits in the tray next to the clock – the menu is there."),
                J.T("Kliknij, żeby zamknąć.", "Click to close.") })
                s.Children.Add(new TextBlock { Text = t, Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
            ((TextBlock)s.Children[s.Children.Count - 1]).Foreground = Styl.Szary;
            Content = Styl.Ramka(s, new Thickness(14, 10, 14, 12));
            Cursor = Cursors.Hand;
            MouseLeftButtonDown += (o, e) => Close();
            // Closes by itself 8 seconds after loading. The timer is stopped on Closed, so a
            // window already closed by a click is not closed again on a later tick.
            var t0 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            t0.Tick += (o, e) => { t0.Stop(); Close(); };
            Loaded += (o, e) => t0.Start();
            Closed += (o, e) => t0.Stop();
        }
    }
}
