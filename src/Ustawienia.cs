/*
 * Settings and the program's own files: language (J), file paths and log (Pliki), the notes/settings
 * file (Notatki), window layout (Uklad), game history (Historia), the statistics page (Statystyki),
 * session ranking (Ranking), start with Windows (Autostart) and updates (Aktualizacje).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrenerUstawki
{
    /// <summary>User texts in two languages; the choice is kept in Folder/jezyk.txt.</summary>
    public static class J
    {
        private static bool? _en;

        private static string Plik { get { return Path.Combine(Pliki.Folder, "jezyk.txt"); } }

        /// <summary>English chosen; when never set, follows the system language (Polish only for pl).</summary>
        public static bool EN
        {
            get
            {
                if (_en == null)
                {
                    try { _en = File.Exists(Plik) ? File.ReadAllText(Plik).Trim() == "en" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "pl"; }
                    catch { _en = false; }
                }
                return _en.Value;
            }
        }

        public static string T(string pl, string en) { return EN ? en : pl; }

        public static void Ustaw(bool en)
        {
            _en = en;
            try { Directory.CreateDirectory(Pliki.Folder); File.WriteAllText(Plik, en ? "en" : "pl"); }
            catch (Exception e) { Pliki.Loguj("Jezyk: " + e.Message); }
        }
    }

    /// <summary>The program's folder and the files inside it.</summary>
    public static class Pliki
    {
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrenerUstawki");

        public static string Notatki { get { return Path.Combine(Folder, "notatki.txt"); } }
        public static string Pozycja { get { return Path.Combine(Folder, "pozycja.txt"); } }
        public static string Statystyki { get { return Path.Combine(Folder, "statystyki.html"); } }

        private static readonly object _blokada = new object();

        /// <summary>Appends a timestamped line to Folder/log.txt; never throws.</summary>
        public static void Loguj(string tekst)
        {
            try
            {
                lock (_blokada)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + tekst + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Settings from Pliki.Notatki: "Klucz=wartosc" lines before the first [SEKCJA]; the sections
    /// hold the user's free-text notes and are not read here.
    /// </summary>
    public class Notatki
    {
        public bool Animacja = true;
        public string FolderLogow = "";
        public int KosztStronnika = 3;
        public int ProgNiskiegoZycia = 10;
        public int ProgWysokiegoZycia = 25;
        public double Skala = 1.0;
        public bool Standard = true;
        public bool Strzalka = true;
        public bool SymulatorWalki = true;
        public bool ZawszeWidoczny = false;
        public string AdresDanych = "";
        public string AdresSerwera = "";

        private const string Domyslny =
            "# Ustawienia / Settings (Klucz=wartosc)\r\n" +
            "Animacja=tak\r\nFolderLogow=\r\nKosztStronnika=3\r\nProgNiskiegoZycia=10\r\nProgWysokiegoZycia=25\r\n" +
            "Skala=1.0\r\nStandard=tak\r\nStrzalka=tak\r\nSymulatorWalki=tak\r\nZawszeWidoczny=nie\r\n" +
            "AdresDanych=\r\nAdresSerwera=\r\n\r\n[ZAWSZE]\r\nTu wpisz swoje notatki.\r\n";

        /// <summary>Reads the file; writes the default file when there is none. Bad values keep the default.</summary>
        public static Notatki Wczytaj()
        {
            var n = new Notatki();
            if (!File.Exists(Pliki.Notatki))
            {
                try { Directory.CreateDirectory(Pliki.Folder); File.WriteAllText(Pliki.Notatki, Domyslny, new UTF8Encoding(true)); }
                catch (Exception e) { Pliki.Loguj("Notatki (zapis): " + e.Message); }
                return n;
            }
            foreach (var linia in File.ReadAllLines(Pliki.Notatki, Encoding.UTF8))
            {
                var l = linia.Trim();
                if (l.StartsWith("[")) break;
                int i = l.IndexOf('=');
                if (l.StartsWith("#") || i <= 0) continue;
                string k = l.Substring(0, i).Trim().ToLowerInvariant(), w = l.Substring(i + 1).Trim();
                switch (k)
                {
                    case "animacja": Tak(w, ref n.Animacja); break;
                    case "folderlogow": n.FolderLogow = w; break;
                    case "kosztstronnika": { int v; if (int.TryParse(w, out v) && v > 0) n.KosztStronnika = v; } break;
                    case "progniskiegozycia": { int v; if (int.TryParse(w, out v)) n.ProgNiskiegoZycia = v; } break;
                    case "progwysokiegozycia": { int v; if (int.TryParse(w, out v)) n.ProgWysokiegoZycia = v; } break;
                    case "skala": { double v; if (double.TryParse(w.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) n.Skala = v; } break;
                    case "standard": Tak(w, ref n.Standard); break;
                    case "strzalka": Tak(w, ref n.Strzalka); break;
                    case "symulatorwalki": Tak(w, ref n.SymulatorWalki); break;
                    case "zawszewidoczny": Tak(w, ref n.ZawszeWidoczny); break;
                    case "adresdanych": n.AdresDanych = w.TrimEnd('/'); break;
                    case "adresserwera": n.AdresSerwera = w.TrimEnd('/'); break;
                }
            }
            return n;
        }

        private static void Tak(string w, ref bool pole)
        {
            w = w.ToLowerInvariant();
            if (w == "tak" || w == "yes" || w == "true" || w == "1") pole = true;
            else if (w == "nie" || w == "no" || w == "false" || w == "0") pole = false;
        }
    }

    /// <summary>
    /// Window layout: one position file per window (Plik), a lock against dragging and a restore
    /// to default places. No WPF types in signatures: Pozycja is generic over the caller's point.
    /// </summary>
    public static class Uklad
    {
        public static event Action ZmianaBlokady, Przywrocono;

        private static bool? _blokada;
        private static string PlikBlokady { get { return Path.Combine(Pliki.Folder, "blokada.txt"); } }

        /// <summary>Position file of window id ("tempo", panels, ...).</summary>
        public static string Plik(string id) { return Path.Combine(Pliki.Folder, "uklad_" + id + ".txt"); }

        public static bool Zablokowane
        {
            get
            {
                if (_blokada == null) { try { _blokada = File.Exists(PlikBlokady); } catch { _blokada = false; } }
                return _blokada.Value;
            }
        }

        public static void UstawBlokade(bool v)
        {
            _blokada = v;
            try
            {
                if (v) { Directory.CreateDirectory(Pliki.Folder); File.WriteAllText(PlikBlokady, "1"); }
                else if (File.Exists(PlikBlokady)) File.Delete(PlikBlokady);
            }
            catch (Exception e) { Pliki.Loguj("Blokada: " + e.Message); }
            if (ZmianaBlokady != null) ZmianaBlokady();
        }

        /// <summary>Forgets all saved window positions; windows return to their defaults.</summary>
        public static void Przywroc()
        {
            try
            {
                if (Directory.Exists(Pliki.Folder))
                    foreach (var f in Directory.GetFiles(Pliki.Folder, "uklad_*.txt")) File.Delete(f);
            }
            catch (Exception e) { Pliki.Loguj("Przywroc: " + e.Message); }
            if (Przywrocono != null) Przywrocono();
        }

        /// <summary>
        /// Default place of a window given in 1920×1080 units on the work area of the window's
        /// screen; prawo anchors x to the right edge (x = 1652 sits 268 units left of it).
        /// False while the window is not shown yet. T is System.Windows.Point.
        /// </summary>
        public static bool Pozycja<T>(object okno, double x, double y, bool prawo, out T p)
        {
            p = default(T);
            var w = (System.Windows.Window)okno;
            var zrodlo = System.Windows.PresentationSource.FromVisual(w);
            if (zrodlo == null || zrodlo.CompositionTarget == null) return false;
            var ekran = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(w).Handle).WorkingArea;
            var m = zrodlo.CompositionTarget.TransformFromDevice;
            var lg = m.Transform(new System.Windows.Point(ekran.Left, ekran.Top));
            var pd = m.Transform(new System.Windows.Point(ekran.Right, ekran.Bottom));
            double s = (pd.Y - lg.Y) / 1080.0;
            p = (T)(object)new System.Windows.Point(prawo ? pd.X - (1920 - x) * s : lg.X + x * s, lg.Y + y * s);
            return true;
        }
    }

    /// <summary>One finished Battlegrounds game.</summary>
    public class WpisHistorii
    {
        public DateTime Data;
        public string Tryb = "solo";        // "solo" or "duo"
        public string Bohater = "";
        public int Miejsce;
        public int Tury;
        public string Plemie = "";          // main tribe at the end, "" when none
        public int Mmr;                     // rating after the game, 0 = unknown
        public string Id = "";              // log file + game start; keeps a game from being saved twice
    }

    /// <summary>Finished Battlegrounds games in Folder/historia.csv, one line per game.</summary>
    public static class Historia
    {
        private static string Plik { get { return Path.Combine(Pliki.Folder, "historia.csv"); } }
        private static readonly object _blokada = new object();
        private static List<WpisHistorii> _cache;
        private static string _cachePlik;
        private static DateTime _cacheCzas;

        /// <summary>
        /// Appends a finished game (no place, no save; no date = now); a game whose Id is already
        /// in the file is skipped, so old logs can be read again.
        /// </summary>
        public static void Zapisz(WpisHistorii w)
        {
            if (w == null || w.Miejsce <= 0) return;
            if (w.Data == default(DateTime)) w.Data = DateTime.Now;
            lock (_blokada)
            {
                try
                {
                    if (!string.IsNullOrEmpty(w.Id) && Wczytaj().Any(h => h.Id == Czysc(w.Id))) return;
                    Directory.CreateDirectory(Pliki.Folder);
                    File.AppendAllText(Plik, string.Join(";", new[] {
                        w.Data.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), w.Tryb == "duo" ? "duo" : "solo",
                        Czysc(w.Bohater ?? ""), w.Miejsce.ToString(CultureInfo.InvariantCulture), w.Tury.ToString(CultureInfo.InvariantCulture),
                        Czysc(w.Plemie ?? ""), w.Mmr.ToString(CultureInfo.InvariantCulture), Czysc(w.Id ?? "") }) + "\r\n", Encoding.UTF8);
                    _cache = null;
                }
                catch (Exception e) { Pliki.Loguj("Historia: " + e.Message); }
            }
        }

        private static string Czysc(string t) { return t.Replace(";", ",").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>All saved games, oldest first; bad lines are skipped. Cached until the file changes; a failed read is not.</summary>
        public static List<WpisHistorii> Wczytaj()
        {
            lock (_blokada)
            {
                string plik = Plik;
                var czas = File.Exists(plik) ? File.GetLastWriteTimeUtc(plik) : DateTime.MinValue;
                if (_cache != null && _cachePlik == plik && _cacheCzas == czas) return _cache;
                var l = new List<WpisHistorii>();
                try
                {
                    if (File.Exists(plik))
                        foreach (var linia in File.ReadAllLines(plik, Encoding.UTF8))
                        {
                            var p = linia.Split(';');
                            DateTime d; int m, t, r;
                            if (p.Length < 8 || !DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                                || !int.TryParse(p[3], out m)) continue;
                            int.TryParse(p[4], out t); int.TryParse(p[6], out r);
                            l.Add(new WpisHistorii { Data = d, Tryb = p[1], Bohater = p[2], Miejsce = m, Tury = t, Plemie = p[5], Mmr = r, Id = p[7] });
                        }
                    _cache = l; _cachePlik = plik; _cacheCzas = czas;
                }
                catch (Exception e) { Pliki.Loguj("Historia wczytanie: " + e.Message); }
                return l;
            }
        }
    }

    /// <summary>Rating change in this run of the program.</summary>
    public static class Ranking
    {
        // Program start cut to the minute, as history keeps game times to the minute.
        private static readonly DateTime Start = new DateTime(System.Diagnostics.Process.GetCurrentProcess().StartTime.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute);

        /// <summary>
        /// {MMR gained, MMR lost, games} over the games of the mode finished since the program
        /// started (null when none). A change is the difference to the previous game of the mode
        /// with a known rating.
        /// </summary>
        public static int[] Sesja(bool duo)
        {
            int zysk = 0, strata = 0, gry = 0, poprzedni = 0;
            foreach (var g in Historia.Wczytaj().Where(h => (h.Tryb == "duo") == duo).OrderBy(h => h.Data))
            {
                if (g.Data >= Start)
                {
                    gry++;
                    if (g.Mmr > 0 && poprzedni > 0) { if (g.Mmr > poprzedni) zysk += g.Mmr - poprzedni; else strata += poprzedni - g.Mmr; }
                }
                if (g.Mmr > 0) poprzedni = g.Mmr;
            }
            return gry == 0 ? null : new[] { zysk, strata, gry };
        }
    }

    /// <summary>The statistics page made from saved games.</summary>
    public static class Statystyki
    {
        /// <summary>Whole HTML page: summary, heroes, tribes and the last games. link is raw HTML or null.</summary>
        public static string Html(List<WpisHistorii> gry, string tytul, string link)
        {
            bool duo = gry.Count > 0 && gry.All(g => g.Tryb == "duo");
            int gora = duo ? 2 : 4;
            var b = new StringBuilder();
            b.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>").Append(H(tytul)).Append("</title><style>")
             .Append("body{background:#1b1e2b;color:#e8e8f0;font-family:Segoe UI,sans-serif;margin:24px}h1,h2{color:#e8c04a}")
             .Append("table{border-collapse:collapse;margin-bottom:18px}td,th{padding:4px 12px;border-bottom:1px solid #333a52;text-align:left}</style></head><body>")
             .Append("<h1>").Append(H(tytul)).Append("</h1>");
            if (link != null) b.Append(link);
            if (gry.Count == 0) return b.Append("<p>").Append(J.T("Brak gier.", "No games.")).Append("</p></body></html>").ToString();
            var mmr = gry.Where(g => g.Mmr > 0).OrderBy(g => g.Data).ToList();
            b.Append("<p>").Append(J.T("Gier: ", "Games: ")).Append(gry.Count)
             .Append(J.T(" · śr. miejsce ", " · avg. place ")).Append(Sr(gry))
             .Append(" · top ").Append(gora).Append(": ").Append(Proc(gry, g => g.Miejsce <= gora))
             .Append(J.T(" · wygrane: ", " · wins: ")).Append(Proc(gry, g => g.Miejsce == 1));
            if (mmr.Count > 0) b.Append(" · MMR ").Append(mmr.Last().Mmr).Append(J.T(" (najwyżej ", " (best ")).Append(mmr.Max(g => g.Mmr)).Append(")");
            b.Append("</p>");
            Tabela(b, J.T("Bohaterowie", "Heroes"), J.T("Bohater", "Hero"), gry, g => g.Bohater, gora);
            Tabela(b, J.T("Plemiona", "Tribes"), J.T("Plemię", "Tribe"), gry.Where(g => g.Plemie != "").ToList(), g => g.Plemie, gora);
            b.Append("<h2>").Append(J.T("Ostatnie gry", "Recent games")).Append("</h2><table><tr><th>")
             .Append(J.T("Data", "Date")).Append("</th><th>").Append(J.T("Bohater", "Hero")).Append("</th><th>").Append(J.T("Miejsce", "Place"))
             .Append("</th><th>").Append(J.T("Plemię", "Tribe")).Append("</th><th>MMR</th></tr>");
            foreach (var g in gry.OrderByDescending(g => g.Data).Take(30))
                b.Append("<tr><td>").Append(g.Data.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</td><td>").Append(H(g.Bohater))
                 .Append("</td><td>").Append(g.Miejsce).Append("</td><td>").Append(H(g.Plemie)).Append("</td><td>").Append(g.Mmr > 0 ? g.Mmr.ToString() : "").Append("</td></tr>");
            return b.Append("</table></body></html>").ToString();
        }

        // One table of games grouped by klucz, most played first.
        private static void Tabela(StringBuilder b, string naglowek, string kolumna, List<WpisHistorii> gry, Func<WpisHistorii, string> klucz, int gora)
        {
            if (gry.Count == 0) return;
            b.Append("<h2>").Append(naglowek).Append("</h2><table><tr><th>").Append(kolumna).Append("</th><th>").Append(J.T("Gier", "Games"))
             .Append("</th><th>").Append(J.T("Śr. miejsce", "Avg. place")).Append("</th><th>Top ").Append(gora).Append("</th></tr>");
            foreach (var grupa in gry.GroupBy(klucz).OrderByDescending(x => x.Count()).ThenBy(x => x.Average(g => g.Miejsce)))
            {
                var l = grupa.ToList();
                b.Append("<tr><td>").Append(H(grupa.Key)).Append("</td><td>").Append(l.Count).Append("</td><td>").Append(Sr(l))
                 .Append("</td><td>").Append(Proc(l, g => g.Miejsce <= gora)).Append("</td></tr>");
            }
            b.Append("</table>");
        }

        private static string Sr(List<WpisHistorii> l) { return l.Average(g => g.Miejsce).ToString("0.00", CultureInfo.InvariantCulture); }
        private static string Proc(List<WpisHistorii> l, Func<WpisHistorii, bool> w) { return (int)Math.Round(100.0 * l.Count(w) / l.Count) + "%"; }
        private static string H(string t) { return WebUtility.HtmlEncode(t ?? ""); }
    }

    /// <summary>
    /// Start with Windows through the Startup-folder shortcut (Instalator.SkrotAutostart), the
    /// one that the installer writes and the uninstaller removes.
    /// </summary>
    public static class Autostart
    {
        public static bool Wlaczony
        {
            get { try { return File.Exists(Instalator.SkrotAutostart); } catch (Exception) { return false; } }
        }

        /// <summary>Throws when the shortcut cannot be deleted (the menu switch logs it).</summary>
        public static void Ustaw(bool wlacz)
        {
            if (wlacz) Instalator.UtworzSkrot(Instalator.SkrotAutostart, "/autostart");
            else if (File.Exists(Instalator.SkrotAutostart)) File.Delete(Instalator.SkrotAutostart);
        }
    }

    /// <summary>
    /// Updates from AdresSerwera/wersja.json: {"wersja": n, "plik": "exe path or address",
    /// "zmiany": {"n": ["...", ...], ...}}. The last answer is kept in Folder/wersja.json for
    /// the change notes.
    /// </summary>
    public static class Aktualizacje
    {
        public const int Wersja = 51;

        public static int DostepnaWersja;
        /// <summary>Set by the window while a game runs; an automatic update waits for its end.</summary>
        public static bool TrwaGra;
        /// <summary>Progress (text, fraction 0..1, negative = unknown); a null text closes it.</summary>
        public static Action<string, double> Postep;
        /// <summary>Result text of a manual check that did not update.</summary>
        public static Action<string> PoRecznymSprawdzeniu;

        private static DateTime _ostatnio = DateTime.MinValue;
        private static int _trwa;
        private static string _poprzednia;
        private static string PlikZmian { get { return Path.Combine(Pliki.Folder, "wersja.json"); } }

        /// <summary>
        /// Version recorded by the previous run (null on the first); the first read records this
        /// version in wersja_uruchomiona.txt, which the installer also reads.
        /// </summary>
        public static string PoprzedniaWersja
        {
            get
            {
                if (_poprzednia != null) return _poprzednia == "" ? null : _poprzednia;
                string plik = Path.Combine(Pliki.Folder, "wersja_uruchomiona.txt");
                try
                {
                    _poprzednia = File.Exists(plik) ? File.ReadAllText(plik).Trim() : "";
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllText(plik, Wersja.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception e) { Pliki.Loguj("Wersja: " + e.Message); _poprzednia = _poprzednia ?? ""; }
                return _poprzednia == "" ? null : _poprzednia;
            }
        }

        /// <summary>Notes of the running version from the last saved answer; empty when unknown.</summary>
        public static string[] CoNowego
        {
            get
            {
                string[] n;
                return Zmiany().TryGetValue(Wersja, out n) ? n : new string[0];
            }
        }

        /// <summary>All known versions' notes as text, newest first.</summary>
        public static string HistoriaZmian()
        {
            var z = Zmiany();
            if (z.Count == 0) return J.T("Brak historii zmian – sprawdź aktualizacje (menu Trenera).", "No change history – check for updates (Trener Ustawki menu).");
            var b = new StringBuilder();
            foreach (var v in z.Keys.OrderByDescending(k => k))
            {
                b.Append(J.T("Wersja ", "Version ")).Append(v).Append(v == Wersja ? J.T(" (ta)", " (this one)") : "").Append("\r\n");
                foreach (var n in z[v]) b.Append("  • ").Append(n).Append("\r\n");
                b.Append("\r\n");
            }
            return b.ToString();
        }

        private static Dictionary<int, string[]> Zmiany()
        {
            var w = new Dictionary<int, string[]>();
            try
            {
                if (!File.Exists(PlikZmian)) return w;
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PlikZmian, Encoding.UTF8)) as Dictionary<string, object>;
                object z; int v;
                if (d != null && d.TryGetValue("zmiany", out z) && z is Dictionary<string, object>)
                    foreach (var p in (Dictionary<string, object>)z)
                        if (int.TryParse(p.Key, out v) && p.Value is object[]) w[v] = ((object[])p.Value).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception e) { Pliki.Loguj("Zmiany: " + e.Message); }
            return w;
        }

        /// <summary>
        /// Checks in the background. Manual (reczne): always checks and updates at once when a newer
        /// version exists. Automatic (every minute from the window): asks the server at most every
        /// 30 minutes, and once a newer version is known installs it when no game is running.
        /// </summary>
        public static void Sprawdz(bool reczne)
        {
            if (!reczne)
            {
                if (DostepnaWersja > Wersja) { if (TrwaGra) return; }
                else if ((DateTime.Now - _ostatnio).TotalMinutes < 30) return;
            }
            if (Interlocked.Exchange(ref _trwa, 1) == 1) return;
            _ostatnio = DateTime.Now;
            new Thread(() =>
            {
                try { Sprawdzaj(reczne); }
                catch (Exception e)
                {
                    Pliki.Loguj("Aktualizacje: " + e.Message);
                    if (Postep != null) Postep(null, 0);
                    if (reczne && PoRecznymSprawdzeniu != null) PoRecznymSprawdzeniu(J.T("Nie udało się sprawdzić aktualizacji: ", "Could not check for updates: ") + e.Message);
                }
                finally { _trwa = 0; }
            }) { IsBackground = true }.Start();
        }

        private static void Sprawdzaj(bool reczne)
        {
            string baza = Notatki.Wczytaj().AdresSerwera;
            if (string.IsNullOrEmpty(baza)) throw new InvalidOperationException(J.T("brak adresu serwera (AdresSerwera)", "no server address (AdresSerwera)"));
            string json;
            using (var wc = new WebClient()) json = Encoding.UTF8.GetString(wc.DownloadData(baza + "/wersja.json"));
            var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            Directory.CreateDirectory(Pliki.Folder);
            File.WriteAllText(PlikZmian, json, Encoding.UTF8);
            DostepnaWersja = Convert.ToInt32(d["wersja"], CultureInfo.InvariantCulture);
            if (DostepnaWersja > Wersja && (reczne || !TrwaGra))
            {
                object plik;
                string adres = d.TryGetValue("plik", out plik) ? Convert.ToString(plik) : "TrenerUstawki.exe";
                Zainstaluj(adres.Contains("://") ? adres : baza + "/" + adres.TrimStart('/'));
            }
            else if (reczne && PoRecznymSprawdzeniu != null)
                PoRecznymSprawdzeniu(DostepnaWersja > Wersja
                    ? J.T("Nowa wersja ", "New version ") + DostepnaWersja + J.T(" zainstaluje się po tej grze.", " will install after this game.")
                    : J.T("Masz najnowszą wersję (", "You have the latest version (") + Wersja + ").");
        }

        /// <summary>
        /// Downloads the new exe next to the running one, then a cmd waits for this copy to end,
        /// replaces the exe and starts it with /zaktualizowano; this copy shuts down.
        /// </summary>
        private static void Zainstaluj(string adres)
        {
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location, nowy = exe + ".nowy";
            string tekst = J.T("Pobieram wersję ", "Downloading version ") + DostepnaWersja + "…";
            if (Postep != null) Postep(tekst, -1);
            using (var wc = new WebClient())
            {
                wc.DownloadProgressChanged += (s, e) => { if (Postep != null && e.TotalBytesToReceive > 0) Postep(tekst, (double)e.BytesReceived / e.TotalBytesToReceive); };
                wc.DownloadFileTaskAsync(new Uri(adres), nowy).Wait();
            }
            var naglowek = new byte[2];
            using (var f = File.OpenRead(nowy)) f.Read(naglowek, 0, 2);
            if (naglowek[0] != 'M' || naglowek[1] != 'Z')
            {
                File.Delete(nowy);
                throw new InvalidDataException(J.T("pobrany plik nie jest programem", "the downloaded file is not a program"));
            }
            Pliki.Loguj("Aktualizacja do wersji " + DostepnaWersja);
            if (Postep != null) Postep(J.T("Restartuję Trenera…", "Restarting Trener Ustawki…"), 1);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & move /y \"" + nowy + "\" \"" + exe + "\" & start \"\" \"" + exe + "\" /zaktualizowano")
                { CreateNoWindow = true, UseShellExecute = false });
            var app = System.Windows.Application.Current;
            if (app != null) app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
        }
    }
}
