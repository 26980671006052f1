/*
 * Estimates, on a background thread, how each shop offer and each of our minions changes the
 * simulated chance of winning the next fight, then turns the results into a sell suggestion; it
 * also opens the single menu window. The game state becomes a fight snapshot, and its text key is
 * stored in _kluczDoradcy. A worker thread fills the gain and loss tables and publishes them with
 * that key in _doradcaDla. Readers use the tables only while both keys match, so results for an
 * older board are ignored. A change of key also makes a running worker stop at its next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TrenerUstawki
{
    public partial class OknoTrenera : Window
    {
        public const string NazwaSygnalu = "TrenerUstawki_pokaz_menu";

        private const double TempoX = 1652, TempoY = 216;
        // znak na początku wiersza tabeli poziomu (normalny tekst go nie zawiera)
        private const string ZnakStat = "\u0001";

        /// <summary>
        /// The single menu window, or null when none is open; the Closed handler in PokazMenu
        /// resets it.
        /// </summary>
        private Window _menu;
        private readonly CzytnikLogu _czytnik;
        private readonly DispatcherTimer _timer;
        private readonly StackPanel _tresc;
        private readonly ScaleTransform _skala;
        private Notatki _notatki;
        private DateTime _notatkiMtime;
        private StanGry _stan;
        private StanGry _widok;
        private StanGry _stanPrzedWalka;
        private int _wersja;
        private string _ostatniWidok;
        private double _dodatkowaSkala;
        private readonly DateTime _start;
        private DateTime _pokazDo;
        private bool _zawszeZMenu;
        private System.Windows.Forms.NotifyIcon _ikona;
        private System.Windows.Forms.ToolStripMenuItem _ikonaAutostart;
        private System.Windows.Forms.ToolStripMenuItem _ikonaZawsze;
        private System.Windows.Forms.ToolStripMenuItem _ikonaBlokada;
        private System.Windows.Forms.ToolStripMenuItem _ikonaAktualizacja;
        private readonly bool _autostart;
        private readonly OknoStrzalki _strzalka;
        private readonly OknoEtykiet _etykiety;
        private readonly OknoZnacznikow _znaczniki;
        private readonly PanelOkno _panelWalka;
        private readonly PanelOkno _panelBuildy;
        private readonly PanelOkno _panelLobby;
        private readonly PanelOkno _panelWybor;
        private readonly OknoPodgladu _podglad;
        private DispatcherTimer _timerPodgladu;
        private bool _tempoZapisane;
        private string _wybranyBuild;
        private string _graWyboru;
        private int _symWalka;
        private double[] _symWynik;
        private int _powiadomionoOWersji;
        private readonly bool _zaktualizowano;
        private DateTime _ostatniaMinuta;
        private string _kluczOpcji;
        private List<Tuple<string, Brush, bool>> _liniePanelu;
        private string _koniecObsluzony;
        private string _powodZakupu;
        private string _nazwaNajlepszegoZakupu;
        private readonly OknoIntro _intro;
        private string _kluczIntro;
        private MigawkaWalki _partner;
        private string _partnerGra;
        private string _mojBohater;
        private int _rundaBitew;
        private DateTime _bitwyOd;
        private int _zlotoPrzyBitwie;
        private List<double[]> _wynikiBitew;
        private DateTime _walkaDo;
        private DateTime _zakonczonaOd;
        private string _kluczPrzed;
        private double[] _wynikPrzed;
        private string _kluczUstawienia;
        private volatile string _podpowiedzUstawienia;
        private volatile int[] _celUstawienia;
        private volatile string _ustawienieDla;
        // Guards the placement key and the three hint fields above against the search thread.
        private readonly object _blokUstawienia = new object();
        private Window _oknoPostepu;
        private TextBlock _tekstPostepu;
        private ProgressBar _pasekPostepu;
        private readonly PanelOkno _panelTalia;
        private readonly PanelOkno _panelRywal;

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint proces);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out PUNKT p);

        private static List<StronnikSym> TypowaPlansza(int tura)
        {
            int[][] szablon;
            // The turn is clamped to 1..4, so turn 0 uses the one-minion 2/2 template and turn 7
            // uses the four-minion turn-4 template; positions are numbered from 1 in template
            // order.
            switch (Math.Max(1, Math.Min(4, tura)))
            {
                case 1: szablon = new[] { new[] {2,2} }; break;
                case 2: szablon = new[] { new[] {2,2}, new[] {3,2} }; break;
                case 3: szablon = new[] { new[] {2,3}, new[] {3,2}, new[] {3,4} }; break;
                default: szablon = new[] { new[] {3,3}, new[] {3,4}, new[] {4,3}, new[] {2,5} }; break;
            }
            return szablon.Select((x, i) => new StronnikSym { Atak = x[0], Zdrowie = x[1], Pozycja = i + 1 }).ToList();
        }

        // Migawka tury do symulacji
        private MigawkaWalki MigawkaDoradcy(StanGry s, out bool typowa)
        {
            typowa = false;
            // No snapshot during a fight, before turn 1, or when our board is empty.
            if (s == null || s.Walka || s.Tura < 1 || s.NaszaPlansza.Count == 0) return null;
            var m = new MigawkaWalki { Tura = s.Tura };
            // The recorded opponent board is preferred; its minions are copied so the simulation
            // cannot change the stored state.
            if (s.PrzedWalka != null && s.PrzedWalka.Ich.Count > 0)
            {
                var p = s.PrzedWalka;
                m.Rywal = p.Rywal; m.NaszPoziom = p.NaszPoziom; m.IchPoziom = p.IchPoziom;
                m.NaszeZycie = p.NaszeZycie; m.IchZycie = p.IchZycie; m.LimitObrazen = p.LimitObrazen;
                m.Ich = p.Ich.Select(x => x.Kopia()).ToList();
            }
            else if (s.Tura <= 4)
            {
                // Marks the result as an estimate against a template rather than the real
                // opponent.
                typowa = true;
                m.Rywal = J.T("typowa plansza z tej tury", "a typical board for this turn");
                m.Ich = TypowaPlansza(s.Tura);
            }
            else return null;
            m.Nasi = s.NaszaPlansza.OrderBy(x => x.Pozycja).Select(x => x.Kopia()).ToList();
            // Renumbers our minions 1..n after sorting, so positions 2, 5 and 6 become 1, 2 and 3
            // with no gaps.
            for (int i = 0; i < m.Nasi.Count; i++) m.Nasi[i].Pozycja = i + 1;
            return m;
        }

        /// <summary>
        /// Builds a text key from the rival name, the turn, and each minion's card, attack, health,
        /// position and flags (t, p, o, j). Any change gives a new key, and a new key starts a new
        /// computation. Null extras count as none. Levels, life and the damage limit are not part
        /// of the key.
        /// </summary>
        private static string KluczMigawki(MigawkaWalki m, IEnumerable<StronnikSym> dodatkowe)
        {
            var sb = new StringBuilder();
            sb.Append(m.Rywal).Append('|').Append(m.Tura).Append('|');
            foreach (var st in m.Nasi.Concat(m.Ich).Concat(dodatkowe ?? new StronnikSym[0]))
                sb.Append(st.Karta).Append(':').Append(st.Atak).Append(',').Append(st.Zdrowie).Append(',')
                  .Append(st.Pozycja).Append(st.Tarcza ? "t" : "").Append(st.Prowokacja ? "p" : "")
                  .Append(st.Odrodzenie ? "o" : "").Append(st.Jad ? "j" : "").Append(';');
            return sb.ToString();
        }

        private string _kluczDoradcy; // migawka, dla której liczymy wartości
        private volatile Dictionary<int, double> _zyskZakupu; // pozycja w karczmie -> ile warta
        private volatile Dictionary<int, double> _strataSprzedazy; // pozycja na naszej planszy -> strata po sprzedaży
        private volatile string _doradcaDla;

        // Liczy w tle, ile szans daje każda kupna i co można bezstratnie sprzedać
        private void AktualizujDoradce(StanGry s)
        {
            bool typowa;
            var m = MigawkaDoradcy(s, out typowa);
            // Clearing the key makes readers reject old tables and makes a running worker quit.
            if (m == null) { _kluczDoradcy = null; return; }
            // oferta jest na kopii: liczenie nie może mutować stanu gry
            var oferta = s.KarczmaStronniki.Select(x => x.Kopia()).ToList();
            string klucz = KluczMigawki(m, oferta);
            // The same board and offers are already computed or being computed.
            if (klucz == _kluczDoradcy) return;
            // The old tables are dropped before the new thread starts, so stale numbers are never
            // shown against the new key.
            _kluczDoradcy = klucz; _zyskZakupu = null; _strataSprzedazy = null; _doradcaDla = null;
            var t = new System.Threading.Thread(() => { LiczDoradce(m, oferta, klucz); });
            // Below-normal priority keeps the simulation from competing with the overlay's UI
            // thread.
            t.IsBackground = true; t.Priority = System.Threading.ThreadPriority.BelowNormal; t.Start();
        }

        private void LiczDoradce(MigawkaWalki m, List<StronnikSym> oferta, string klucz)
        {
            try
            {
                // The baseline for both tables is the first value returned for the unchanged
                // snapshot. DodajSprzedaz treats differences of this value as fractions and shows
                // them times 100 as points.
                double baza = Symulator.Licz(m, 600)[0];
                var zyski = new Dictionary<int, double>();
                // Gains are computed only while there is room for another minion, i.e. fewer than
                // 7.
                if (m.Nasi.Count < 7)
                    foreach (var o in oferta)
                    {
                        // Stops the work if a newer snapshot has replaced this one.
                        if (klucz != _kluczDoradcy) return;
                        var m2 = new MigawkaWalki { Tura = m.Tura, NaszPoziom = m.NaszPoziom, IchPoziom = m.IchPoziom,
                            NaszeZycie = m.NaszeZycie, IchZycie = m.IchZycie, LimitObrazen = m.LimitObrazen,
                            Ich = m.Ich, Nasi = m.Nasi.Select(x => x.Kopia()).ToList() };
                        // Each offer is tried as a copy appended at the last position.
                        var kopiaOferty = o.Kopia(); kopiaOferty.Pozycja = m2.Nasi.Count + 1;
                        m2.Nasi.Add(kopiaOferty);
                        // The gain is keyed by shop position; for example, baseline 0.40 and 0.52
                        // with the offer gives 0.12.
                        zyski[o.Pozycja] = Symulator.Licz(m2, 600)[0] - baza;
                    }

                var straty = new Dictionary<int, double>();
                // Losses are computed only from 3 minions up.
                if (m.Nasi.Count >= 3)
                    for (int i = 0; i < m.Nasi.Count; i++)
                    {
                        if (klucz != _kluczDoradcy) return;
                        var m2 = new MigawkaWalki { Tura = m.Tura, NaszPoziom = m.NaszPoziom, IchPoziom = m.IchPoziom,
                            NaszeZycie = m.NaszeZycie, IchZycie = m.IchZycie, LimitObrazen = m.LimitObrazen,
                            Ich = m.Ich, Nasi = m.Nasi.Where((x, j) => j != i).Select(x => x.Kopia()).ToList() };
                        for (int j = 0; j < m2.Nasi.Count; j++) m2.Nasi[j].Pozycja = j + 1;
                        // The loss is keyed by the 0-based index in position order, not by
                        // Pozycja; for example, 0.55 falls to 0.53 without it, a loss of 0.02. It
                        // can be negative if removing the minion helps.
                        straty[i] = baza - Symulator.Licz(m2, 600)[0];
                    }

                // Results are published only if this snapshot is still the current one;
                // _doradcaDla is set last and tags the tables with their key.
                if (klucz != _kluczDoradcy) return;
                _zyskZakupu = zyski; _strataSprzedazy = straty; _doradcaDla = klucz;
            }
            catch (Exception ex) { Pliki.Loguj("Doradca: " + ex.Message); }
        }

        /// <summary>
        /// Returns 0 both when no result exists for the current key and when the shop position is
        /// missing, so 0 does not tell "no gain" apart from "not computed".
        /// </summary>
        private double ZyskZakupu(int pozycjaWKarczmie)
        {
            var z = _zyskZakupu;
            double v;
            return _doradcaDla != null && _doradcaDla == _kluczDoradcy && z != null && z.TryGetValue(pozycjaWKarczmie, out v) ? v : 0;
        }

        // podpowiedź, którego stronnika sprzedać przy małej stracie szans
        private void DodajSprzedaz(List<Wiersz> w, StanGry s, Build wybrany)
        {
            var strat = _strataSprzedazy;
            // Uses the loss table only when it belongs to the current snapshot.
            if (strat == null || _doradcaDla == null || _doradcaDla != _kluczDoradcy) return;
            // No sell suggestion during a fight or with fewer than 5 minions.
            if (s.Walka || s.NaszaPlansza.Count < 5) return;
            var moi = s.NaszaPlansza.OrderBy(x => x.Pozycja).ToList();
            // nie oferujemy sprzedaży kluczowych kart wybranego buildu
            var kluczowe = wybrany != null ? new HashSet<string>(wybrany.Kluczowe.Select(k => k.Id)) : new HashSet<string>();
            int poz = -1; double najmniejsza = double.MaxValue;
            foreach (var kp in strat)
            {
                // Skips indexes that no longer exist on the current board.
                if (kp.Key >= moi.Count) continue;
                var id = moi[kp.Key].Karta ?? "";
                // A card id ending in _G is compared without those two characters, so that variant
                // of a key card is protected too.
                var baz = id.EndsWith("_G", StringComparison.Ordinal) ? id.Substring(0, id.Length - 2) : id;
                if (kluczowe.Contains(baz)) continue;
                if (kp.Value < najmniejsza) { najmniejsza = kp.Value; poz = kp.Key; }
            }
            // For example, a smallest loss of 0.04 is shown and 0.08 is not.
            if (poz < 0 || najmniejsza > 0.06) return; // wszyscy kluczowi, albo strata widoczna
            var st = moi[poz];
            var co = (Karty.Nazwa(st.Karta) ?? st.Karta) + " (" + st.Atak + "/" + st.Zdrowie + ")";
            // A negative loss is shown as 0; for example, -0.03 rounds to -3 and is clamped to
            // "0".
            var strataT = Math.Max(0, Math.Round(najmniejsza * 100)).ToString("0");
            w.Add(new Wiersz("", Bialy, false));
            w.Add(new Wiersz(J.T("CO SPRZEDAĆ", "WHAT TO SELL"), Zloty, true) { Rozmiar = 12 });
            string opis;
            // The make-room wording is used only with a full board of 7 and a known best purchase
            // name.
            if (s.NaszaPlansza.Count >= 7 && _nazwaNajlepszegoZakupu != null)
                opis = J.T("Sprzedaj ", "Sell ") + co + J.T(", żeby zrobić miejsce na ", " to make room for ") + _nazwaNajlepszegoZakupu
                     + J.T(" – bez niego szanse w następnej walce spadają tylko o ", " – without it your odds in the next fight drop by only ") + strataT + J.T(" pkt.", " pts.");
            else
                opis = J.T("Najsłabszy stronnik: ", "Weakest minion: ") + co + J.T(" – bez niego szanse w następnej walce spadają tylko o ", " – without it your odds in the next fight drop by only ") + strataT + J.T(" pkt. Sprzedaj go, gdy potrzebujesz miejsca.", " pts. Sell it when you need board space.");
            w.Add(new Wiersz(opis, Bialy, false) { Rozmiar = 12 });
        }

        public void PokazMenu()
        {
            try
            {
                // An existing menu is restored and brought forward instead of opening a second
                // one.
                if (_menu != null)
                {
                    if (_menu.WindowState == WindowState.Minimized) _menu.WindowState = WindowState.Normal;
                    _menu.Activate();
                    return;
                }
                _menu = new Window { Title = "Trener Ustawki", WindowStyle = WindowStyle.None,
                    AllowsTransparency = true, Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true,
                    ResizeMode = ResizeMode.NoResize, ShowInTaskbar = true };
                // A failure to convert the icon is ignored; the menu works without it.
                try { _menu.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    IkonaProgramu().Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()); }
                catch (Exception) { }
                _menu.Closed += (s, e) => { _menu = null; };
                bool bylaPelna = Licencja.Aktywna;
                // On each activation, the menu content is rebuilt if the license state changed
                // since it was last built.
                _menu.Activated += (s, e) => { if (Licencja.Aktywna != bylaPelna) { bylaPelna = Licencja.Aktywna; ZbudujMenu(); } };
                _menu.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) _menu.Close(); };
                // The content is built before Show so the window can size itself to it.
                ZbudujMenu();
                _menu.Show();
                _menu.Activate();
            }
            catch (Exception ex) { Pliki.Loguj("Menu: " + ex); }
        }
    }
}
