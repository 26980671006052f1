/*
 * Data the coach reads from the network or learns during play: build entries filled by Buildy,
 * card names/tribes/tiers seen in Battlegrounds (Karty), the Standard card database (BazaKart),
 * hero statistics for the hero pick (Bohaterowie, which also holds the shared downloader) and the
 * game's deck code format (KodTalii). Downloads go to the data server from Notatki.AdresDanych when
 * that setting is filled, keeping the path of the original address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrenerUstawki
{
    // jeden build z poradnika (bgs-comps-strategies)
    public class Build
    {
        public string Id, NazwaAng, Ocena, Trudnosc, Plemie, KiedyWejsc, Porada;
        public List<KartaBuildu> Karty = new List<KartaBuildu>();

        /// <summary>Cards with the CORE role; Buildy drops builds without any.</summary>
        public IEnumerable<KartaBuildu> Kluczowe { get { return Karty.Where(k => k.Rola == "CORE"); } }

        /// <summary>Polish label from Buildy.PolskieNazwy when there is one, else the feed's name.</summary>
        public string Nazwa
        {
            get { string n; return !J.EN && Id != null && Buildy.PolskieNazwy.TryGetValue(Id, out n) ? n : NazwaAng; }
        }

        public string TrudnoscPl
        {
            get
            {
                switch ((Trudnosc ?? "").Trim().ToLowerInvariant())
                {
                    case "easy": return J.T("łatwa", "easy");
                    case "medium": return J.T("średnia", "medium");
                    case "hard": return J.T("trudna", "hard");
                    case "": return "?";
                    default: return Trudnosc;
                }
            }
        }

        /// <summary>Sort weight of the grade: S 0, A 1, B 2, C 3, anything else 4.</summary>
        public int WagaOceny
        {
            get { int i = Ocena != null && Ocena.Length == 1 ? "SABC".IndexOf(Ocena[0]) : -1; return i < 0 ? 4 : i; }
        }
    }

    public class KartaBuildu
    {
        public string Id, NazwaAng, Rola;
        // nazwa z gry (Karty), gdy ją już widzieliśmy
        public string Nazwa { get { return Karty.Nazwa(Id) ?? NazwaAng; } }
    }

    // wynik Buildy.Dopasuj dla jednego buildu
    public class Podpowiedz
    {
        public Build Build;
        public int Mam, Wszystkich, MojePlemie, Rywale;
        public double Wynik;
        public List<string> Posiadane = new List<string>();
        public List<string> Brakujace = new List<string>();
    }

    /// <summary>
    /// Battlegrounds cards seen during play: name, tribe codes and tavern tier, kept in
    /// Pliki.Folder/karty.txt (one tab-separated line per card). The log reader teaches it
    /// through Ucz; the file is read on first use and written by Zapisz when something changed.
    /// </summary>
    public static class Karty
    {
        class Wpis { public string Nazwa; public string[] Plemiona; public int Poziom; }

        static readonly object Blokada = new object();
        static Dictionary<string, Wpis> _karty;
        static bool _zmiany;

        static string Plik { get { return Path.Combine(Pliki.Folder, "karty.txt"); } }

        // wywoływać pod Blokada
        static Dictionary<string, Wpis> Dane()
        {
            if (_karty != null) return _karty;
            _karty = new Dictionary<string, Wpis>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(Plik))
                    foreach (string l in File.ReadAllLines(Plik, Encoding.UTF8))
                    {
                        var c = l.Split('\t');
                        if (c.Length < 4 || c[0].Length == 0) continue;
                        int p; int.TryParse(c[3], out p);
                        _karty[c[0]] = new Wpis { Nazwa = c[1].Length > 0 ? c[1] : null, Plemiona = c[2].Length > 0 ? c[2].Split(',') : null, Poziom = p };
                    }
            }
            catch (Exception ex) { Pliki.Loguj("Karty (plik): " + ex.Message); }
            return _karty;
        }

        static Wpis Znajdz(string id)
        {
            Wpis w;
            return id != null && Dane().TryGetValue(id, out w) ? w : null;
        }

        public static string Nazwa(string id) { lock (Blokada) { var w = Znajdz(id); return w != null ? w.Nazwa : null; } }

        /// <summary>Tribe codes such as "BEAST" or "ALL"; null when not known.</summary>
        public static string[] Plemiona(string id) { lock (Blokada) { var w = Znajdz(id); return w != null ? w.Plemiona : null; } }

        /// <summary>Tavern tier, 0 when not known.</summary>
        public static int Poziom(string id) { lock (Blokada) { var w = Znajdz(id); return w != null ? w.Poziom : 0; } }

        /// <summary>
        /// Stores what the log told about a card; a null name or tribes and a tier of 0 keep what
        /// was known before.
        /// </summary>
        public static void Ucz(string id, string nazwa, string[] plemiona, int poziom)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Blokada)
            {
                var w = Znajdz(id);
                if (w == null) _karty[id] = w = new Wpis();
                if (!string.IsNullOrEmpty(nazwa) && nazwa != w.Nazwa) { w.Nazwa = nazwa; _zmiany = true; }
                if (plemiona != null && (w.Plemiona == null || !plemiona.SequenceEqual(w.Plemiona))) { w.Plemiona = plemiona; _zmiany = true; }
                if (poziom > 0 && poziom != w.Poziom) { w.Poziom = poziom; _zmiany = true; }
            }
        }

        public static void Zapisz()
        {
            lock (Blokada)
            {
                if (!_zmiany) return;
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllLines(Plik, _karty.Select(k => k.Key + "\t" + (k.Value.Nazwa ?? "") + "\t" +
                        string.Join(",", k.Value.Plemiona ?? new string[0]) + "\t" + k.Value.Poziom), Encoding.UTF8);
                    _zmiany = false;
                }
                catch (Exception ex) { Pliki.Loguj("Karty (zapis): " + ex.Message); }
            }
        }
    }

    public class KartaBazy
    {
        public string Id, Nazwa, Rzadkosc, Klasa;
        public int Dbf, Koszt;
    }

    /// <summary>
    /// Card database for the Standard parts, in the interface language. Loaded on first use from
    /// the cached file; a missing file or one older than 24 hours is downloaded in the background.
    /// The check runs at most every 30 minutes, so lookups stay cheap; a language switch checks at once.
    /// </summary>
    public static class BazaKart
    {
        private const string Adres = "https://static.zerotoheroes.com/hearthstone/jsoncards/cards_{0}.gz.json";

        static readonly object Blokada = new object();
        static Dictionary<string, KartaBazy> _poId;
        static Dictionary<int, KartaBazy> _poDbf;
        static volatile bool _pobieranie;
        static DateTime _sprawdzone = DateTime.MinValue;
        static string _jezyk;   // language of the last check

        static string Jezyk { get { return J.EN ? "enUS" : "plPL"; } }
        static string Plik { get { return Path.Combine(Pliki.Folder, "baza_kart_" + Jezyk + ".json"); } }

        public static bool MamDane { get { Sprawdz(); lock (Blokada) return _poId != null && _poId.Count > 0; } }

        public static KartaBazy PoId(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Sprawdz();
            KartaBazy k;
            lock (Blokada) return _poId != null && _poId.TryGetValue(id, out k) ? k : null;
        }

        public static KartaBazy PoDbf(int dbf)
        {
            Sprawdz();
            KartaBazy k;
            lock (Blokada) return _poDbf != null && _poDbf.TryGetValue(dbf, out k) ? k : null;
        }

        static void Sprawdz()
        {
            string plik = Plik, jezyk = Jezyk;
            bool zmiana;
            lock (Blokada)
            {
                zmiana = jezyk != _jezyk;
                if (_pobieranie || (!zmiana && (DateTime.Now - _sprawdzone).TotalMinutes < 30)) return;
                _sprawdzone = DateTime.Now; _jezyk = jezyk;
            }
            if ((_poId == null || zmiana) && File.Exists(plik))
            {
                try { Wczytaj(File.ReadAllText(plik, Encoding.UTF8)); }
                catch (Exception ex) { Pliki.Loguj("BazaKart (plik): " + ex.Message); }
            }
            if (File.Exists(plik) && (DateTime.Now - File.GetLastWriteTime(plik)).TotalHours <= 24) return;
            _pobieranie = true;
            new Thread(() =>
            {
                try
                {
                    string json = Bohaterowie.Pobierz(string.Format(Adres, jezyk));
                    Wczytaj(json);
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllText(plik, json, Encoding.UTF8);
                }
                catch (Exception ex) { Pliki.Loguj("BazaKart (pobieranie): " + ex.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        // tablica kart: id, dbfId, name, cost, rarity, cardClass
        static void Wczytaj(string json)
        {
            var lista = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as object[];
            if (lista == null) throw new FormatException("baza kart nie jest tablicą");
            var poId = new Dictionary<string, KartaBazy>(StringComparer.Ordinal);
            var poDbf = new Dictionary<int, KartaBazy>();
            foreach (var d in lista.OfType<Dictionary<string, object>>())
            {
                string id = Bohaterowie.S(d, "id");
                if (id == null) continue;
                var k = new KartaBazy { Id = id, Dbf = (int)Bohaterowie.D(d, "dbfId"), Nazwa = Bohaterowie.S(d, "name") ?? id, Koszt = (int)Bohaterowie.D(d, "cost"), Rzadkosc = Bohaterowie.S(d, "rarity"), Klasa = Bohaterowie.S(d, "cardClass") };
                poId[id] = k;
                if (k.Dbf > 0) poDbf[k.Dbf] = k;
            }
            lock (Blokada) { _poId = poId; _poDbf = poDbf; }
        }
    }

    public class StatBohatera
    {
        public double SrednieMiejsce;
        // plemię → zmiana średniego miejsca, gdy jest w grze (ujemna = lepiej)
        public Dictionary<string, double> WplywPlemion = new Dictionary<string, double>();
    }

    /// <summary>
    /// Hero statistics (solo and duo) for the hero pick, cached like Buildy: files in Pliki.Folder,
    /// refreshed in the background when older than 12 hours, at most one attempt per 30 minutes.
    /// Also holds the downloader every data feed uses.
    /// </summary>
    public static class Bohaterowie
    {
        private const string Adres = "https://static.zerotoheroes.com/api/bgs/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json";
        private const string AdresDuo = "https://static.zerotoheroes.com/api/bgs/duos/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json";

        class Zestaw { public Dictionary<string, StatBohatera> Staty = new Dictionary<string, StatBohatera>(StringComparer.Ordinal); public string Aktualnosc; }

        static readonly object Blokada = new object();
        static readonly Zestaw[] _dane = new Zestaw[2];   // [0] solo, [1] duo
        static volatile bool _pobieranie;
        static DateTime _ostatniePobranie = DateTime.MinValue;

        /// <summary>Picks the duo statistics for Znajdz, MamDane and Aktualnosc.</summary>
        public static volatile bool TrybDuo;

        static string Plik(int i) { return Path.Combine(Pliki.Folder, i == 1 ? "bohaterowie_duo.json" : "bohaterowie.json"); }

        static Zestaw Biezacy { get { lock (Blokada) return _dane[TrybDuo ? 1 : 0]; } }

        public static bool MamDane { get { var z = Biezacy; return z != null && z.Staty.Count > 0; } }

        /// <summary>Date of the statistics in the current mode, null without data.</summary>
        public static string Aktualnosc { get { var z = Biezacy; return z != null ? z.Aktualnosc : null; } }

        public static StatBohatera Znajdz(string bohater)
        {
            var z = Biezacy;
            StatBohatera s;
            return z != null && bohater != null && z.Staty.TryGetValue(bohater, out s) ? s : null;
        }

        public static void Odswiez()
        {
            if (_pobieranie) return;
            for (int i = 0; i < 2; i++)
                if (_dane[i] == null && File.Exists(Plik(i)))
                {
                    try { var z = Wczytaj(File.ReadAllText(Plik(i), Encoding.UTF8)); lock (Blokada) _dane[i] = z; }
                    catch (Exception ex) { Pliki.Loguj("Bohaterowie (plik): " + ex.Message); }
                }
            bool pobrac = Enumerable.Range(0, 2).Any(i => !File.Exists(Plik(i)) || (DateTime.Now - File.GetLastWriteTime(Plik(i))).TotalHours > 12);
            if (!pobrac || (DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
            _pobieranie = true;
            _ostatniePobranie = DateTime.Now;
            new Thread(() =>
            {
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    for (int i = 0; i < 2; i++)
                    {
                        string json = Pobierz(i == 1 ? AdresDuo : Adres);
                        var z = Wczytaj(json);
                        if (z == null) throw new FormatException("brak heroStats");
                        lock (Blokada) _dane[i] = z;
                        File.WriteAllText(Plik(i), json, Encoding.UTF8);
                    }
                }
                catch (Exception ex) { Pliki.Loguj("Bohaterowie (pobieranie): " + ex.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        // {"lastUpdateDate": "...", "heroStats": [{"heroCardId", "averagePlacement", "tribeStats": [{"tribe", "impactAveragePlacement"}]}]}
        static Zestaw Wczytaj(string json)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            object lista;
            if (root == null || !root.TryGetValue("heroStats", out lista) || !(lista is object[])) return null;
            var z = new Zestaw();
            DateTime data;
            string akt = S(root, "lastUpdateDate");
            z.Aktualnosc = akt != null && DateTime.TryParse(akt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out data) ? data.ToString("yyyy-MM-dd") : akt;
            foreach (var d in ((object[])lista).OfType<Dictionary<string, object>>())
            {
                string id = S(d, "heroCardId");
                double sr = D(d, "averagePlacement");
                if (id == null || sr <= 0) continue;
                var st = new StatBohatera { SrednieMiejsce = sr };
                object pl;
                if (d.TryGetValue("tribeStats", out pl) && pl is object[])
                    foreach (var t in ((object[])pl).OfType<Dictionary<string, object>>())
                        if (S(t, "tribe") != null) st.WplywPlemion[S(t, "tribe").ToUpperInvariant()] = D(t, "impactAveragePlacement");
                z.Staty[id] = st;
            }
            return z;
        }

        internal static string S(Dictionary<string, object> d, string k)
        {
            object o;
            return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : null;
        }

        internal static double D(Dictionary<string, object> d, string k)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return 0;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Downloads a data file as text. The base address (baza, or Notatki.AdresDanych when null)
        /// replaces scheme and host of url, keeping its path and query; empty keeps url as it is.
        /// Gzip bodies are unpacked. Errors are thrown to the caller.
        /// </summary>
        public static string Pobierz(string url, string baza = null)
        {
            if (baza == null) baza = Notatki.Wczytaj().AdresDanych;
            if (!string.IsNullOrEmpty(baza)) url = baza.TrimEnd('/') + new Uri(url).PathAndQuery;
            byte[] dane;
            using (var wc = new WebClient()) dane = wc.DownloadData(url);
            Stream s = new MemoryStream(dane);
            if (dane.Length > 1 && dane[0] == 0x1f && dane[1] == 0x8b) s = new GZipStream(s, CompressionMode.Decompress);
            using (var r = new StreamReader(s, Encoding.UTF8, true)) return r.ReadToEnd();
        }
    }

    /// <summary>Deck codes as the game copies them: base64 of varints.</summary>
    public static class KodTalii
    {
        static int V(byte[] b, ref int i)
        {
            int w = 0, przes = 0;
            while (true)
            {
                if (i >= b.Length || przes > 28) throw new FormatException("kod talii urwany");
                byte c = b[i++];
                w |= (c & 0x7f) << przes;
                if ((c & 0x80) == 0) return w;
                przes += 7;
            }
        }

        /// <summary>
        /// Cards of the deck as dbfId → copies (heroes left out); null for text that is not a deck
        /// code.
        /// </summary>
        public static Dictionary<int, int> Dekoduj(string kod)
        {
            if (string.IsNullOrWhiteSpace(kod)) return null;
            try
            {
                byte[] b = Convert.FromBase64String(kod.Trim());
                int i = 1;
                // bajt zastrzeżony 0, wersja 1, format
                if (b.Length < 3 || b[0] != 0 || V(b, ref i) != 1) return null;
                V(b, ref i);
                int n = V(b, ref i);
                for (int h = 0; h < n; h++) V(b, ref i);
                var wynik = new Dictionary<int, int>();
                // karty pojedyncze, podwójne, potem pary (dbfId, liczba)
                for (int kopie = 1; kopie <= 3; kopie++)
                {
                    n = V(b, ref i);
                    for (int j = 0; j < n; j++)
                    {
                        int dbf = V(b, ref i);
                        int ile = kopie < 3 ? kopie : V(b, ref i);
                        int bylo; wynik.TryGetValue(dbf, out bylo);
                        wynik[dbf] = bylo + ile;
                    }
                }
                return wynik;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Finds the deck code in pasted text (the first line that decodes) and the deck name from
        /// a "### Name" line; false when there is no code.
        /// </summary>
        public static bool ZTekstu(string tekst, out string nazwa, out string kod)
        {
            nazwa = null; kod = null;
            if (string.IsNullOrEmpty(tekst)) return false;
            foreach (string l in tekst.Split('\n').Select(x => x.Trim()))
            {
                if (l.StartsWith("###", StringComparison.Ordinal)) { if (nazwa == null && l.Substring(3).Trim().Length > 0) nazwa = l.Substring(3).Trim(); }
                else if (kod == null && l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal) && Dekoduj(l) != null) kod = l;
            }
            return kod != null;
        }
    }
}
