/*
 * Holds crash reporting and the current match state. A crash is appended to a file next to the
 * app's other files. On the next start, the user is asked whether to send it with the tail of the
 * log. The file is deleted before asking, so each saved crash is offered only once. StanStandard
 * keeps mode, format, classes, deck, opponent's hand and played cards in public fields. It builds
 * display labels from Polish/English pairs passed to J.T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace TrenerUstawki
{
    /// <summary>Raportowanie awarii do pliku.</summary>
    public static class RaportyBledow
    {
        /// <summary>
        /// Recomputed on every access from Pliki.Folder, so both methods use the same location.
        /// </summary>
        private static string Plik { get { return System.IO.Path.Combine(Pliki.Folder, "awaria.txt"); } }
        /// <summary>
        /// Shared by all threads and never reset, so the limit below applies to the whole run of
        /// the process.
        /// </summary>
        private static int _zapisane;
        public static void Zapisz(Exception ex, string skad)
        {
            try
            {
                // Interlocked gives each concurrent call its own count: calls 1 to 3 write, and
                // call 4 and later return without touching the file.
                if (System.Threading.Interlocked.Increment(ref _zapisane) > 3) return;
                // The folder is created first because appending to a path in a missing folder
                // throws. Any failure is swallowed so that reporting a crash can never throw a new
                // one.
                System.IO.Directory.CreateDirectory(Pliki.Folder);
                // Exception.ToString includes type, message and stack trace, and a blank line
                // separates entries.
                System.IO.File.AppendAllText(Plik, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + skad + "] " + ex + "\r\n\r\n", System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }
        /// <summary>Po starcie sprawdza, czy zapisano awarie (plik awaria.txt) i
        /// pyta czy wyslac raport z opisem bledu i ostatnimi wpisami z dziennika.</summary>
        public static void ZapytajOWyslanie()
        {
            try
            {
                if (!File.Exists(Plik)) return;
                string blad = File.ReadAllText(Plik, Encoding.UTF8);
                // Deleted before the question, so declining or a failed send still means the
                // report is not offered again.
                File.Delete(Plik);
                // A whitespace-only file counts as no crash.
                if (blad.Trim().Length == 0) return;
                MessageBoxResult odpowiedz = MessageBox.Show(J.T("Podczas ostatniego uruchomienia Trener napotkał błąd.\n\nCzy wysłać raport do autora? Zawiera tylko opis błędu, numer wersji i ostatnie wpisy z dziennika Trenera. Dzięki temu poprawię błąd szybciej.", "Trener Ustawki ran into an error last time.\n\nSend a report to the author? It only contains the error description, the version number and the last entries from the app's log. It helps me fix it faster."), "Trener Ustawki", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (odpowiedz != MessageBoxResult.Yes) return;
                string log = "";
                // Keeps at most the last 120 lines: 300 lines skip 180, while 50 lines skip
                // Math.Max(0, -70) = 0. A read failure leaves the log empty and the report is
                // still sent.
                try { string plikLogu = System.IO.Path.Combine(Pliki.Folder, "log.txt"); if (File.Exists(plikLogu)) { var linie = File.ReadAllLines(plikLogu, Encoding.UTF8); log = string.Join("\n", linie.Skip(Math.Max(0, linie.Length - 120))); } } catch (Exception) { }
                // The error keeps its first 19000 characters, where the exception starts. The log
                // keeps its last 39000, which are the newest entries.
                Dictionary<string, object> dane = new Dictionary<string, object> { { "blad", blad.Length > 19000 ? blad.Substring(0, 19000) : blad }, { "log", log.Length > 39000 ? log.Substring(log.Length - 39000) : log }, { "wersja", Aktualizacje.Wersja }, { "system", Environment.OSVersion.VersionString }, { "jezyk", J.EN ? "en" : "pl" } };
                // Sending runs off the UI thread so the 15000 timeout cannot freeze the window.
                // Exceptions are caught inside the thread because an unhandled one there would end
                // the process.
                var t = new System.Threading.Thread(delegate() { try { var odp = Serwer.Wyslij("/raport", dane, 15000); Pliki.Loguj("Raport bledu wyslany: " + (Serwer.Ok(odp) ? "ok" : Serwer.Powod(odp))); } catch (Exception ex) { Pliki.Loguj("Raport bledu (wysylka): " + ex.Message); } });
                // A background thread does not keep the process alive when the app closes, so a
                // pending send may be dropped.
                t.IsBackground = true; t.Start();
            }
            catch (Exception ex) { Pliki.Loguj("Raport bledu: " + ex.Message); }
        }
    }

    public class KartaTalii
    {
        public string Id;
        public string Nazwa;
        public int Koszt;
        public int Wszystkie;      // ile sztuk tej karty w talii
        public int Zostalo;        // ile jeszcze zostało
        public bool Dodana;
        public string Rzadkosc;
    }

    public class ZagranaKarta
    {
        public string Id;
        public string Nazwa;
        public int Tura;
        public int Koszt;
    }

    /// <summary>
    /// Used both for the opponent's known hand cards and for the player's starting hand.
    /// </summary>
    public class KartaWRece
    {
        public int Pozycja;
        public string Id;
        public string Nazwa;
        public int Tura;
        public string Opis;
    }

    /// <summary>
    /// Lists are created with the object, so they are empty rather than null until reassigned.
    /// </summary>
    public class StanStandard
    {
        public bool WGrze;
        public bool Zakonczona;
        public string StartGry;
        public string Tryb;               // GameType: GT_RANKED, GT_CASUAL, GT_ARENA, GT_VS_FRIEND, GT_VS_AI, GT_TAVERNBRAWL…
        public string Format;             // FormatType: FT_STANDARD / FT_WILD / FT_CLASSIC / FT_TWIST
        public int Tura;
        public bool MojaTura;
        public bool Pierwszy;
        public string MojaKlasa;
        public string KlasaRywala;
        public string NazwaRywala;
        public string NazwaTalii;
        public string KodTalii;
        public bool ZnamTalie;
        public int WTalii;
        public int WRece;
        public int TaliaRywala;
        public int RekaRywala;            // ile kart przeciwnik ma na ręce
        public string Wynik;
        public System.Collections.Generic.List<KartaTalii> Talia = new System.Collections.Generic.List<KartaTalii>();
        public System.Collections.Generic.List<KartaWRece> RekaRywalaKarty = new System.Collections.Generic.List<KartaWRece>();
        public System.Collections.Generic.List<ZagranaKarta> ZagraneRywala = new System.Collections.Generic.List<ZagranaKarta>();
        public System.Collections.Generic.List<string> MojeLiczniki = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> LicznikiRywala = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<KartaWRece> MojaRekaStart = new System.Collections.Generic.List<KartaWRece>();
        public System.Collections.Generic.List<string> RekaPoMulliganie = new System.Collections.Generic.List<string>();
        public bool Mulligan;             // czy podmiana startu jest jeszcze możliwa

        /// <summary>
        /// Only ranked and casual show the format. For example, FT_WILD with GT_RANKED gives "Wild
        /// · ranked" in English. Arena, practice and brawl modes ignore the format. An unknown Tryb
        /// returns the format alone, and an unknown or null Format reads as "Standard".
        /// </summary>
        public string NazwaTrybu
        {
            get
            {
                string format = Format == "FT_WILD" ? J.T("Dzicz", "Wild") : Format == "FT_TWIST" ? "Twist" : Format == "FT_CLASSIC" ? J.T("Klasyczny", "Classic") : "Standard";
                switch (Tryb)
                {
                    case "GT_RANKED": return format + J.T(" · rankingowa", " · ranked");
                    case "GT_CASUAL": return format + J.T(" · zwykła", " · casual");
                    case "GT_ARENA":
                    case "GT_UNDERGROUND_ARENA": return J.T("Arena", "Arena");
                    case "GT_VS_AI": return J.T("Trening", "Practice");
                    case "GT_VS_FRIEND": return J.T("Gra ze znajomym", "Friendly");
                    case "GT_TAVERNBRAWL":
                    case "GT_FSG_BRAWL":
                    case "GT_FSG_BRAWL_VS_FRIEND": return J.T("Karczemna bójka", "Tavern Brawl");
                    default: return format;
                }
            }
        }

        /// <summary>
        /// Null is turned into an empty string, so it falls to the default "?" like any unlisted
        /// class.
        /// </summary>
        public static string Klasa(string k)
        {
            switch (k ?? "")
            {
                case "DEATHKNIGHT": return J.T("Rycerz Śmierci", "Death Knight");
                case "DEMONHUNTER": return J.T("Łowca Demonów", "Demon Hunter");
                case "DRUID": return "Druid";
                case "HUNTER": return J.T("Łowca", "Hunter");
                case "MAGE": return J.T("Mag", "Mage");
                case "PALADIN": return J.T("Paladyn", "Paladin");
                case "PRIEST": return J.T("Kapłan", "Priest");
                case "ROGUE": return J.T("Łotr", "Rogue");
                case "SHAMAN": return J.T("Szaman", "Shaman");
                case "WARLOCK": return J.T("Czarnoksiężnik", "Warlock");
                case "WARRIOR": return J.T("Wojownik", "Warrior");
                default: return "?";
            }
        }
    }
}
