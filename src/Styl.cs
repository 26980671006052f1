/*
 * Drawing helpers for the overlay, all built in code: the shared brushes and fonts (Styl), one
 * panel row (Wiersz) and the card, build and minion tiles (Kafelki). Everything here is WPF and
 * runs on the UI thread only.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TrenerUstawki
{
    public static class Styl
    {
        public static readonly Brush Bialy = Pedzel(255, 236, 236, 242);
        public static readonly Brush Szary = Pedzel(255, 150, 156, 176);
        public static readonly Brush Zloty = Pedzel(255, 232, 192, 74);
        public static readonly Brush Zielony = Pedzel(255, 98, 208, 112);
        public static readonly Brush Czerwony = Pedzel(255, 236, 92, 82);
        public static readonly Brush Pomaranczowy = Pedzel(255, 244, 152, 62);
        public static readonly Brush Niebieski = Pedzel(255, 112, 176, 246);
        public static readonly Brush TloKafelka = Pedzel(235, 0x20, 0x24, 0x36);
        public static readonly FontFamily Tekstowa = new FontFamily("Segoe UI");
        public static readonly FontFamily Tytulowa = new FontFamily("Segoe UI Semibold");
        static readonly FontFamily Symbole = new FontFamily("Segoe MDL2 Assets");
        static readonly Brush Obwodka = Pedzel(150, 0xC9, 0xA2, 0x27);

        /// <summary>Set by OknoTrenera; the gear icon calls it.</summary>
        public static Action OtworzMenu;

        // Frozen, so the shared brushes can be used from any window.
        static Brush Pedzel(byte a, byte r, byte g, byte b)
        {
            var p = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Dark, semi-transparent rounded frame with a gold edge and a shadow; the margin leaves
        /// room for the shadow inside a transparent window.
        /// </summary>
        public static Border Ramka(UIElement tresc, Thickness wciecie)
        {
            var tlo = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(238, 20, 23, 38), 0));
            tlo.GradientStops.Add(new GradientStop(Color.FromArgb(232, 12, 14, 24), 1));
            return new Border
            {
                Child = tresc, Padding = wciecie, Background = tlo, BorderBrush = Obwodka,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(8),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 2, Opacity = 0.6 }
            };
        }

        /// <summary>
        /// Title row: gold title with an optional grey subtitle after it, and an optional element
        /// (icons, a close mark) on the right.
        /// </summary>
        public static FrameworkElement Tytul(string tytul, string podtytul = null, FrameworkElement prawy = null)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            if (prawy != null)
            {
                DockPanel.SetDock(prawy, Dock.Right);
                prawy.VerticalAlignment = VerticalAlignment.Top;
                dock.Children.Add(prawy);
            }
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            t.Inlines.Add(new Run(tytul) { Foreground = Zloty, FontFamily = Tytulowa, FontSize = 17 });
            if (!string.IsNullOrEmpty(podtytul))
                t.Inlines.Add(new Run("   " + podtytul) { Foreground = Szary, FontFamily = Tekstowa, FontSize = 11.5 });
            dock.Children.Add(t);
            return dock;
        }

        /// <summary>Section header in small gold capitals.</summary>
        public static FrameworkElement Sekcja(string tekst)
        {
            return new TextBlock { Text = tekst, Foreground = Zloty, FontFamily = Tekstowa, FontWeight = FontWeights.SemiBold,
                FontSize = 11.5, Margin = new Thickness(0, 6, 0, 3), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Labels over values in equal columns; a null colour leaves the value white.
        /// </summary>
        public static FrameworkElement Statystyki(string[] etykiety, string[] wartosci, Brush[] kolory)
        {
            int n = etykiety.Length;
            var g = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < n; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition());
                var et = new TextBlock { Text = etykiety[i], Foreground = Szary, FontFamily = Tekstowa, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center };
                var w = new TextBlock { Text = wartosci[i], Foreground = kolory[i] ?? Bialy, FontFamily = Tekstowa, FontSize = 17,
                    FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetColumn(et, i);
                Grid.SetColumn(w, i); Grid.SetRow(w, 1);
                g.Children.Add(et); g.Children.Add(w);
            }
            return g;
        }

        /// <summary>Rounded badge: text and outline in the given colour.</summary>
        public static FrameworkElement Plakietka(string tekst, Brush kolor)
        {
            return new Border
            {
                Child = new TextBlock { Text = tekst, Foreground = kolor, FontFamily = Tekstowa, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
                Background = TloKafelka, BorderBrush = kolor, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(0, 0, 4, 4)
            };
        }

        /// <summary>Wrapping row of badges; null entries are skipped.</summary>
        public static FrameworkElement RzadPlakietek(params FrameworkElement[] plakietki)
        {
            var r = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var p in plakietki.Where(x => x != null)) r.Children.Add(p);
            return r;
        }

        /// <summary>
        /// Win / tie / loss bar with segment widths in proportion to the three chances (0..1),
        /// and the percentages under it.
        /// </summary>
        public static FrameworkElement PasekWalki(double wygrana, double remis, double przegrana)
        {
            var s = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            var pasek = new Grid { Height = 10, Margin = new Thickness(0, 0, 0, 3) };
            var czesci = new[] { Tuple.Create(wygrana, Zielony), Tuple.Create(remis, Szary), Tuple.Create(przegrana, Czerwony) };
            for (int i = 0; i < 3; i++)
            {
                pasek.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, czesci[i].Item1), GridUnitType.Star) });
                var b = new Border { Background = czesci[i].Item2, CornerRadius = new CornerRadius(i == 0 ? 5 : 0, i == 2 ? 5 : 0, i == 2 ? 5 : 0, i == 0 ? 5 : 0) };
                Grid.SetColumn(b, i);
                pasek.Children.Add(b);
            }
            s.Children.Add(pasek);
            var opisy = new Grid();
            string[] nazwy = { J.T("Wygrana ", "Win "), J.T("Remis ", "Tie "), J.T("Porażka ", "Loss ") };
            HorizontalAlignment[] strony = { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right };
            for (int i = 0; i < 3; i++)
            {
                opisy.ColumnDefinitions.Add(new ColumnDefinition());
                var t = new TextBlock { Text = nazwy[i] + Math.Round(czesci[i].Item1 * 100) + "%", Foreground = czesci[i].Item2,
                    FontFamily = Tekstowa, FontSize = 12.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = strony[i] };
                Grid.SetColumn(t, i);
                opisy.Children.Add(t);
            }
            s.Children.Add(opisy);
            return s;
        }

        /// <summary>
        /// Icon row for a title: the given icons, then the gear that opens the menu.
        /// </summary>
        public static FrameworkElement Ikony(params FrameworkElement[] ikony)
        {
            var r = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var i in ikony.Where(x => x != null)) r.Children.Add(i);
            r.Children.Add(Ikona("\uE713", J.T("Menu Trenera", "Trener Ustawki menu"), () => { if (OtworzMenu != null) OtworzMenu(); }));
            return r;
        }

        /// <summary>Lock icon showing the layout lock; a click toggles it.</summary>
        public static FrameworkElement Klodka()
        {
            bool z = Uklad.Zablokowane;
            return Ikona(z ? "\uE72E" : "\uE785",
                z ? J.T("Okienka zablokowane – kliknij, żeby odblokować", "Windows locked – click to unlock")
                  : J.T("Kliknij, żeby zablokować okienka", "Click to lock the windows"),
                () => Uklad.UstawBlokade(!Uklad.Zablokowane));
        }

        // Clickable glyph; the click is marked handled so it does not start a window drag.
        static TextBlock Ikona(string znak, string podpowiedz, Action akcja)
        {
            var t = new TextBlock { Text = znak, FontFamily = Symbole, FontSize = 13, Foreground = Szary, Margin = new Thickness(8, 3, 0, 0),
                Cursor = Cursors.Hand, ToolTip = podpowiedz, Background = Brushes.Transparent };
            t.MouseEnter += (s, e) => t.Foreground = Zloty;
            t.MouseLeave += (s, e) => t.Foreground = Szary;
            t.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                try { akcja(); } catch (Exception ex) { Pliki.Loguj("Ikona: " + ex.Message); }
            };
            return t;
        }
    }

    /// <summary>
    /// One row of a side panel: text, colour and weight, plus an optional click action, card id for
    /// the preview and a custom element. The text also serves as the row's content key.
    /// </summary>
    public class Wiersz
    {
        public string Tekst;
        public Brush Kolor;
        public bool Gruby;
        public double Rozmiar = 13;
        public Action Klik;
        public string KartaId;
        public Func<FrameworkElement> Element;

        public Wiersz(string tekst, Brush kolor, bool gruby)
        {
            Tekst = tekst; Kolor = kolor; Gruby = gruby;
        }
    }

    /// <summary>Tiles for builds, build cards, deck cards and minions.</summary>
    public static class Kafelki
    {
        // Rounded tile; a coloured edge marks it.
        static Border Kafel(UIElement tresc, Brush krawedz)
        {
            return new Border
            {
                Child = tresc, Background = Styl.TloKafelka, CornerRadius = new CornerRadius(6),
                BorderBrush = krawedz ?? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 1, 0, 2)
            };
        }

        static TextBlock Tekst(string t, Brush kolor, double rozmiar, bool gruby = false)
        {
            return new TextBlock { Text = t, Foreground = kolor, FontFamily = Styl.Tekstowa, FontSize = rozmiar,
                FontWeight = gruby ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
        }

        // Round marker with a number or letter, e.g. a grade, a tier or a mana cost.
        static FrameworkElement Znak(string t, Brush tlo, Brush kolor)
        {
            return new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = tlo, Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = t, Foreground = kolor, FontFamily = Styl.Tekstowa, FontSize = 12, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        }

        /// <summary>
        /// Build tile: grade (S/A/B/C) in a circle, name and a grey description; "wyrozniony"
        /// draws a gold edge.
        /// </summary>
        public static FrameworkElement Build(string ocena, string nazwa, string opis, bool wyrozniony)
        {
            Brush kolor = ocena == "S" ? Styl.Zloty : ocena == "A" ? Styl.Zielony : ocena == "B" ? Styl.Niebieski : Styl.Szary;
            var dock = new DockPanel();
            var z = Znak(string.IsNullOrEmpty(ocena) ? "?" : ocena, kolor, Brushes.Black);
            DockPanel.SetDock(z, Dock.Left);
            dock.Children.Add(z);
            var s = new StackPanel();
            s.Children.Add(Tekst(nazwa, Styl.Bialy, 13, true));
            if (!string.IsNullOrEmpty(opis)) s.Children.Add(new TextBlock { Text = opis, Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            dock.Children.Add(s);
            var k = Kafel(dock, wyrozniony ? Styl.Zloty : null);
            k.Cursor = Cursors.Hand;
            return k;
        }

        /// <summary>
        /// Card of a build: tier, name, and marks for owned (green ✓), in the tavern (gold) and a
        /// pair waiting for its third copy; key cards get a gold edge.
        /// </summary>
        public static FrameworkElement Karta(string id, string nazwa, int poziom, bool ma, bool wKarczmie, bool kluczowa, bool para)
        {
            var dock = new DockPanel();
            var z = Znak(poziom > 0 ? poziom.ToString() : "?", Pedzel(0x3C, 0x40, 0x56), Styl.Bialy);
            DockPanel.SetDock(z, Dock.Left);
            dock.Children.Add(z);
            var prawe = new StackPanel { Orientation = Orientation.Horizontal };
            if (para) prawe.Children.Add(Tekst(J.T(" para", " pair"), Styl.Niebieski, 11, true));
            if (wKarczmie) prawe.Children.Add(Tekst(J.T(" w karczmie", " in tavern"), Styl.Zloty, 11, true));
            if (ma) prawe.Children.Add(Tekst(" ✓", Styl.Zielony, 13, true));
            DockPanel.SetDock(prawe, Dock.Right);
            dock.Children.Add(prawe);
            dock.Children.Add(Tekst(nazwa ?? id, ma ? Styl.Zielony : Styl.Bialy, 12.5, kluczowa));
            return Kafel(dock, kluczowa ? Styl.Zloty : null);
        }

        /// <summary>
        /// Deck card: mana cost, name with a rarity stripe, right-hand text (chance or turn); a
        /// card added during the game is marked "+", a used-up card is dimmed.
        /// </summary>
        public static FrameworkElement KartaTalii(string id, string nazwa, int koszt, string prawy, bool przygas, bool dodana, string rzadkosc)
        {
            string r = (rzadkosc ?? "").ToUpperInvariant();
            Brush pasek = r == "LEGENDARY" ? Styl.Pomaranczowy : r == "EPIC" ? Pedzel(180, 110, 230) : r == "RARE" ? Styl.Niebieski : Styl.Szary;
            var dock = new DockPanel();
            var z = Znak(koszt.ToString(), Pedzel(0x2A, 0x5C, 0xB0), Brushes.White);
            DockPanel.SetDock(z, Dock.Left);
            dock.Children.Add(z);
            var kreska = new Border { Width = 3, Background = pasek, Margin = new Thickness(0, 2, 6, 2), CornerRadius = new CornerRadius(1.5) };
            DockPanel.SetDock(kreska, Dock.Left);
            dock.Children.Add(kreska);
            if (!string.IsNullOrEmpty(prawy))
            {
                var p = Tekst(prawy, Styl.Zloty, 12, true);
                p.Margin = new Thickness(6, 0, 0, 0);
                DockPanel.SetDock(p, Dock.Right);
                dock.Children.Add(p);
            }
            dock.Children.Add(Tekst((dodana ? "+ " : "") + (nazwa ?? id ?? "?"), dodana ? Styl.Zielony : Styl.Bialy, 12.5));
            var k = Kafel(dock, null);
            k.Padding = new Thickness(4, 2, 7, 2);
            if (przygas) k.Opacity = 0.4;
            return k;
        }

        /// <summary>
        /// Minion of a board: attack/health, name and its keywords in grey.
        /// </summary>
        public static FrameworkElement Stronnik(string id, string nazwa, int atak, int zdrowie, bool tarcza, bool prowokacja, bool odrodzenie, bool jad, bool szal)
        {
            var dock = new DockPanel();
            var st = Tekst(atak + "/" + zdrowie, Styl.Zloty, 12.5, true);
            st.Width = 44;
            DockPanel.SetDock(st, Dock.Left);
            dock.Children.Add(st);
            var cechy = new[] {
                tarcza ? J.T("tarcza", "shield") : null, prowokacja ? J.T("prowokacja", "taunt") : null,
                odrodzenie ? J.T("odrodzenie", "reborn") : null, jad ? J.T("jad", "venomous") : null, szal ? J.T("szał", "windfury") : null
            }.Where(x => x != null).ToArray();
            var s = new StackPanel();
            s.Children.Add(Tekst(nazwa ?? id ?? "?", Styl.Bialy, 12.5));
            if (cechy.Length > 0) s.Children.Add(Tekst(string.Join(" · ", cechy), Styl.Szary, 10.5));
            dock.Children.Add(s);
            return Kafel(dock, null);
        }

        static Brush Pedzel(byte r, byte g, byte b)
        {
            var p = new SolidColorBrush(Color.FromRgb(r, g, b));
            p.Freeze();
            return p;
        }
    }
}
