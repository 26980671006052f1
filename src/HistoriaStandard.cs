/*
 * Appends one semicolon-separated line per finished game to a CSV file in Pliki.Folder and parses
 * those lines back into GraStandard objects. Zapisz blocks duplicates twice: first an in-memory
 * set of log-file-plus-game-start ids, then a text search of the existing file for the cleaned id.
 * Wczytaj caches the parsed list in _cache, and Zapisz clears it after each append so the next
 * read reloads the file. Bilans filters the loaded games and formats wins, losses and a rounded
 * win percentage.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace TrenerUstawki
{
    /// <summary>Jedna zapisana gra na standardzie.</summary>
    public class GraStandard
    {
        public DateTime Data;
        public string Tryb;
        public string Format;
        public string MojaKlasa;
        public string KlasaRywala;
        public string Talia;
        public string Wynik;
        public bool Pierwszy;
        public int Tury;
        public string[] Start = new string[0];
    }

    /// <summary>Zapis / odczyt historii gier na standardzie (plik CSV).</summary>
    public static class HistoriaStandard
    {
        private static string Plik { get { return Path.Combine(Pliki.Folder, "historia_standard.csv"); } }

        // Identyfikatory gier już zapisane — żeby ta sama gra nie generowała tego samego wpisu wiele razy.
        private static readonly HashSet<string> _zapisane = new HashSet<string>();

        /// <summary>Zapisuje wynik gry (uwzględnia już ewentualny pomocny mulligan).</summary>
        public static void Zapisz(string plikLogu, StanStandard s)
        {
            if (s == null || !s.WGrze || s.Wynik == null || s.StartGry == null) return;       // brak wyniku, nie ma co zapisywać
            // The id joins the log path and the game start, with a null log path becoming an empty
            // string, so one game in one log maps to one id.
            string id = (plikLogu ?? "") + "|" + s.StartGry;
            lock (_zapisane)                                   // ochrona przed równoczesnym zapisem
            {
                if (!_zapisane.Add(id)) return;                // już zapisane — nie dopisuj drugi raz
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    // Drugi filtr — wczytaj plik i sprawdź czy identyczny wpis żyje
                    if (File.Exists(Plik))
                    {
                        string zawartosc = File.ReadAllText(Plik, Encoding.UTF8);
                        // Column 9 stores the id after Czysc, so the search applies the same
                        // cleaning; it matches anywhere in the file text, not only in that column.
                        if (zawartosc.Contains(Czysc(id))) return;
                    }
                    // Column order: 0 save time (not game time), 1 mode, 2 format, 3 own class, 4
                    // rival class, 5 deck, 6 result, 7 first player flag, 8 turns, 9 id, 10
                    // comma-joined starting hand.
                    string linia = string.Join(";", new string[] {
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        s.Tryb ?? "", s.Format ?? "", s.MojaKlasa ?? "", s.KlasaRywala ?? "",
                        Czysc(s.NazwaTalii ?? ""),
                        s.Wynik, s.Pierwszy ? "1" : "0", s.Tura.ToString(CultureInfo.InvariantCulture),
                    Czysc(id),
                        string.Join(",", s.RekaPoMulliganie.ToArray()) // start gry (reka po ewentualnym pomocnym mulliganie, jak wylosowana)
                    });
                    File.AppendAllText(Plik, linia + "\r\n", Encoding.UTF8);
                    _cache = null;
                }
                catch (Exception ex) { _zapisane.Remove(id); Pliki.Loguj("HistoriaStandard: " + ex.Message); }
            }
        }

        /// <summary>
        /// Replaces the field separator and line breaks so free text cannot add columns or rows;
        /// for example "A;B" becomes "A,B".
        /// </summary>
        private static string Czysc(string t) { return t.Replace(";", ",").Replace("\r", " ").Replace("\n", " "); }

        private static List<GraStandard> _cache;

        /// <summary>Wczytuje wszystkie gry.</summary>
        public static List<GraStandard> Wczytaj()
        {
            List<GraStandard> c = _cache;
            if (c != null) return c;                           // cache — plik nie jest wciąż na nowo ładowany
            List<GraStandard> l = new List<GraStandard>();
            try
            {
                if (File.Exists(Plik))
                {
                    foreach (string linia in File.ReadAllLines(Plik, Encoding.UTF8))
                    {
                        string[] p = linia.Split(';');
                        // Field 8 is the last one read unconditionally, so lines with fewer than 9
                        // fields are skipped.
                        if (p.Length < 9) continue;
                        DateTime d;
                        if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                        // A turn count that fails to parse leaves tury at 0.
                        int tury; int.TryParse(p[8], out tury);
                        // The id in field 9 is not loaded; Start is filled only when field 10
                        // exists and is non-empty.
                        l.Add(new GraStandard
                        {
                            Data = d, Tryb = p[1], Format = p[2], MojaKlasa = p[3], KlasaRywala = p[4],
                            Talia = p[5], Wynik = p[6], Pierwszy = p[7] == "1", Tury = tury,
                            Start = p.Length > 10 && p[10].Length > 0 ? p[10].Split(',') : new string[0] });
                    }
                }
                _cache = l;
            }
            catch (Exception ex) { Pliki.Loguj("HistoriaStandard wczytanie: " + ex.Message); }
            // If reading throws, whatever was parsed so far is returned but not cached.
            return l;
        }

        /// <summary>Bilans zwycięstw/porażek dla danego filtra w formacie: "XW – YP (Z%)" lub null gdy brak gier.</summary>
        public static string Bilans(Func<GraStandard, bool> warunek)
        {
            List<GraStandard> lista = Wczytaj().Where(warunek).ToList();
            if (lista.Count == 0) return null;
            // Results other than "W" and "L" count toward the non-empty check but not toward the
            // percentage; for example, 2 W, 1 L and 1 other gives 100·2/3 = 66.7, which rounds to
            // 67%.
            int w = lista.Count(x => x.Wynik == "W"), p = lista.Count(x => x.Wynik == "L");
            return w + J.T("W – ", "W – ") + p + J.T("P", "L") + " (" + (w + p > 0 ? (int)Math.Round(100.0 * w / (w + p)) : 0) + "%)";
        }
    }
}
