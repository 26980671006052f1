/*
 * Keeps an in-memory list of team compositions parsed from a JSON feed, then scores them against a
 * game state and renders them as an HTML guide. Odswiez first fills the list from the cached file
 * if nothing is loaded. When that file is missing or older than twelve hours, it starts a
 * background thread that downloads, parses and re-saves the feed. Wczytaj builds a new list and
 * swaps it in under Blokada, and Wszystkie and MamDane read it under the same lock. Dopasuj
 * filters and ranks builds for a StanGry, and Html uses its results to frame matching builds and
 * mark owned cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrenerUstawki
{
    /// <summary>
    /// Poradnik stron (buildów) Firestone – dane pobrane z Firestone (bgs-comps-strategies).
    /// </summary>
    public static class Buildy
    {
        private const string Adres = "https://static.zerotoheroes.com/hearthstone/data/battlegrounds-strategies/bgs-comps-strategies.gz.json";
        /// <summary>
        /// Guards only the _buildy reference; list contents are never changed after Wczytaj
        /// publishes them.
        /// </summary>
        private static readonly object Blokada = new object();
        private static List<Build> _buildy;
        /// <summary>
        /// Set before the download thread starts and cleared in its finally block, so Odswiez
        /// returns immediately while a download is running.
        /// </summary>
        private static volatile bool _pobieranie;
        /// <summary>
        /// Starts at MinValue so the first download is not held back by the 30-minute limit in
        /// Odswiez.
        /// </summary>
        private static DateTime _ostatniePobranie = DateTime.MinValue;

        /// <summary>
        /// Keys have the same form as compId values: a tribe prefix before the first underscore,
        /// then the theme. Two different keys may share one Polish label.
        /// </summary>
        public static readonly Dictionary<string, string> PolskieNazwy = new Dictionary<string, string>
        {
            { "demon_self_damage", "Demony – samozranienie" },
            { "demon_shop_buff", "Demony – wzmacnianie karczmy" },
            { "demon_boost_shop", "Demony – wzmacnianie karczmy" },
            { "pirate_bounty", "Piraci – nagrody" },
            { "pirate_discover", "Piraci – odkrywanie" },
            { "aberration_ooze", "Aberracje – szlamy" },
            { "aberration_discard", "Aberracje – odrzucanie" },
            { "aberration_deathrattle", "Aberracje – agonia" },
            { "beast_goldrinn's_blessing", "Bestie – Błogosławieństwo Goldrinna" },
            { "beast_goldrinn", "Bestie – Goldrinn" },
            { "beast_lobster", "Bestie – homary" },
            { "beast_leviathan", "Bestie – lewiatan" },
            { "beast_beetle", "Bestie – żuki" },
            { "dragon_end_of_turn", "Smoki – koniec tury" },
            { "dragon_evoker", "Smoki – przywoływacz" },
            { "dragon_shield", "Smoki – tarcze" },
            { "dragon_spell_power", "Smoki – moc zaklęć" },
            { "dragon_kalecgos", "Smoki – Kalecgos" },
            { "elemental_bonus_keyword", "Żywiołaki – dodatkowe słowa kluczowe" },
            { "elemental_deathrattle", "Żywiołaki – agonia" },
            { "elemental_azerite", "Żywiołaki – azeryt" },
            { "elemental_tempest", "Żywiołaki – burza" },
            { "mech_divine_shield", "Mechy – boska tarcza" },
            { "mech_automaton", "Mechy – automaton" },
            { "mech_volumizer", "Mechy – wzmacniacz" },
            { "mech_apm", "Mechy – szybkie zagrania" },
            { "mech_glambot", "Mechy – Glambot" },
            { "murloc_spell", "Murloki – zaklęcia" },
            { "murloc_scam", "Murloki – oszustwo" },
            { "murloc_end_of_turn", "Murloki – koniec tury" },
            { "murloc_handbuff", "Murloki – wzmacnianie ręki" },
            { "quilboar_bonus_keyword", "Kolczozwierze – dodatkowe słowa kluczowe" },
            { "quilboar_choose_one", "Kolczozwierze – wybierz jedno" },
            { "quilboar_felboar_spam", "Kolczozwierze – spaczone dziki" },
            { "quilboar_gem_spam", "Kolczozwierze – klejnoty" },
            { "undead_attack", "Nieumarli – atak" },
            { "undead_overflow", "Nieumarli – przepełnienie" },
            { "undead_apm", "Nieumarli – szybkie zagrania" },
            { "undead_eternal_knight", "Nieumarli – wieczni rycerze" },
            { "undead_butcher", "Nieumarli – rzeźnik" },
            { "neutral_tea_set", "Neutralny – serwis do herbaty" }
        };

        /// <summary>
        /// Recomputed on every access from Pliki.Folder, so it follows that folder if it changes.
        /// </summary>
        private static string Plik { get { return Path.Combine(Pliki.Folder, "buildy.json"); } }

        public static List<Build> Wszystkie
        {
            // Returns the stored list itself, or a fresh empty list when nothing is loaded.
            // Because Wczytaj replaces the reference instead of mutating it, a caller can
            // enumerate the result while a reload happens.
            get { lock (Blokada) return _buildy ?? new List<Build>(); }
        }

        public static bool MamDane { get { lock (Blokada) return _buildy != null && _buildy.Count > 0; } }

        /// <summary>Wczytuje buildy z pliku (jeśli jest) i w tle pobiera aktualną listę (raz na 12 godzin).</summary>
        public static void Odswiez()
        {
            // A running download will replace the list anyway, so the file is not re-read
            // meanwhile.
            if (_pobieranie) return;
            // The cache is parsed only while no builds are held. A read or parse error is logged,
            // and the method still goes on to decide whether to download.
            if (!MamDane && File.Exists(Plik))
            {
                try { Wczytaj(File.ReadAllText(Plik, Encoding.UTF8)); }
                catch (Exception ex) { Pliki.Loguj("Buildy (plik): " + ex.Message); }
            }
            // For example, a file last written 13 hours ago gives TotalHours 13 > 12, so a
            // download is wanted. A missing file always wants one.
            bool pobrac = !File.Exists(Plik) || (DateTime.Now - File.GetLastWriteTime(Plik)).TotalHours > 12;
            // The 30-minute window is measured from the start of the last attempt, successful or
            // not, so a failed download is retried at most every half hour.
            if (!pobrac || (DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
            _pobieranie = true;
            _ostatniePobranie = DateTime.Now;
            new Thread(() =>
            {
                try
                {
                    string json = Bohaterowie.Pobierz(Adres, null);
                    // Parsing comes before saving, so a response that makes Wczytaj throw is
                    // logged and not written to the cache.
                    Wczytaj(json);
                    Directory.CreateDirectory(Pliki.Folder);
                    // Writing refreshes the file's last-write time, which restarts the twelve-hour
                    // check in Odswiez.
                    File.WriteAllText(Plik, json, Encoding.UTF8);
                }
                catch (Exception ex) { Pliki.Loguj("Buildy (pobieranie): " + ex.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns the value's ToString form, so numeric JSON values become text. Returns null when
        /// the dictionary is null, the key is absent or the value is null.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        private static void Wczytaj(string json)
        {
            // Raising MaxJsonLength lets a large feed deserialize instead of hitting the
            // serializer's default length limit.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // A top-level value that is not a JSON array leaves the current list untouched and
            // throws, so a download of it is logged and not written to the cache.
            var lista = js.DeserializeObject(json) as object[];
            if (lista == null) throw new FormatException("buildy: to nie lista");
            var wynik = new List<Build>();
            foreach (object rz in lista)
            {
                var d = rz as Dictionary<string, object>;
                // S tolerates a null d, so an array element that is not an object gets a null id
                // and is skipped before d is dereferenced.
                string id = S(d, "compId");
                string nazwa = S(d, "name");
                // Names that are blank after trimming, or exactly "#N/A", drop the whole entry.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(nazwa) || nazwa.Trim().Length == 0 || nazwa == "#N/A") continue;
                // Ocena is trimmed and upper-cased because Html uses it directly as a CSS class
                // (.S/.A/.B/.C). The tribe is looked up from the text before the first underscore,
                // e.g. "beast_lobster" passes "beast".
                var b = new Build { Id = id, NazwaAng = nazwa.Trim(), Ocena = (S(d, "powerLevel") ?? "").Trim().ToUpperInvariant(), Trudnosc = S(d, "difficulty"), Plemie = LogParser.Plemie(id.Split('_')[0]) };
                // Neutral comps become tribe-less, so Dopasuj never filters them by tribe and Html
                // groups them under the empty key.
                if (b.Plemie == "NEUTRAL") b.Plemie = null;
                object o;
                // karty: pomijamy duplikaty (ta sama karta w tej samej roli)
                if (d.TryGetValue("cards", out o) && o is object[])
                    foreach (object ko in (object[])o)
                    {
                        var k = ko as Dictionary<string, object>;
                        string kid = S(k, "cardId");
                        // A duplicate needs the same cardId and the same status, so one card
                        // listed under two roles is kept twice.
                        if (!string.IsNullOrEmpty(kid) && !b.Karty.Any(x => x.Id == kid && x.Rola == S(k, "status")))
                            b.Karty.Add(new KartaBuildu { Id = kid, NazwaAng = S(k, "name") ?? kid, Rola = S(k, "status") ?? "" });
                    }
                object ot;
                if (d.TryGetValue("tips", out ot) && ot is object[])
                {
                    // Tip dates are compared as strings, not parsed. Tips with no date sort as ""
                    // and lose to any dated tip.
                    var najn = ((object[])ot).OfType<Dictionary<string, object>>().OrderByDescending(x => S(x, "date") ?? "").FirstOrDefault();
                    if (najn != null) { b.KiedyWejsc = S(najn, "whenToCommit"); b.Porada = S(najn, "tip"); }
                }
                // Builds whose Kluczowe is empty are not stored at all.
                if (b.Kluczowe.Any()) wynik.Add(b);
            }
            lock (Blokada) _buildy = wynik;
        }

        /// <summary>Buildy pasujące do stanu gry (plemię + karty).</summary>
        public static List<Podpowiedz> Dopasuj(StanGry s)
        {
            var wyniki = new List<Podpowiedz>();
            if (s == null) return wyniki;
            var plemiona = new HashSet<string>(s.PlemionaWGrze);
            // Once five or more tribes are known, the extra foreign-card filter below is applied.
            // With fewer, only the tribe check limits results.
            bool znamGre = plemiona.Count >= 5;   // mamy już sensowny obraz gry – odrzucamy buildy "na nie pasuje"
            foreach (Build b in Wszystkie)
            {
                // Tribe builds need their tribe in the game; tribe-less builds always pass.
                if (b.Plemie != null && !plemiona.Contains(b.Plemie)) continue;
                var kluczowe = b.Kluczowe.ToList();
                // build, w którym ponad połowa kluczowych kart należy tylko do plemion spoza gry – pomijamy
                if (znamGre)
                {
                    int obce = 0;
                    foreach (var k in kluczowe)
                    {
                        // A key card already seen in the pool never counts as foreign.
                        if (s.KartyWPuli.Contains(k.Id)) continue;
                        var tagi = Karty.Plemiona(k.Id);
                        // A card counts as foreign only if it has tribe tags and none of them is
                        // in the game. Untagged cards never count.
                        if (tagi != null && tagi.Length > 0 && !tagi.Any(pl => plemiona.Contains(pl))) obce++;
                    }
                    // With 5 key cards, 3 foreign gives 6 > 5 and the build is skipped, while 2
                    // foreign gives 4 > 5, false, and it is kept. Exactly half foreign, such as 2
                    // of 4, is kept.
                    if (obce * 2 > kluczowe.Count) continue;
                }
                var p = new Podpowiedz { Build = b, Wszystkich = kluczowe.Count };
                foreach (KartaBuildu k in kluczowe)
                    if (s.MojeKarty.Contains(k.Id)) { p.Mam++; p.Posiadane.Add(k.Nazwa); }
                    else p.Brakujace.Add(k.Nazwa);
                if (b.Plemie != null)
                {
                    // Counts owned cards of the build's tribe via MaPlemie, so "_G" ids and
                    // "ALL"-tagged cards count too.
                    p.MojePlemie = s.MojeKarty.Count(id => MaPlemie(id, b.Plemie));
                    if (s.PlanszeRywali != null)
                        p.Rywale = s.PlanszeRywali.Values.Count(m => m != null && m.Ich != null && m.Ich.Count(st => MaPlemie(st.Karta, b.Plemie)) >= 3);
                }
                // For example, Mam 3, MojePlemie 6 (capped to 4) and Rywale 1 give 3 + 1.6 − 0.6 =
                // 4.0. Owned key cards dominate, and tribe bonus and rival penalty are capped.
                p.Wynik = p.Mam + 0.4 * Math.Min(4, p.MojePlemie) - 0.6 * Math.Min(3, p.Rywale);
                wyniki.Add(p);
            }
            // Ties fall to more owned key cards, then lower WagaOceny, then the display name in
            // current-culture order.
            return wyniki.OrderByDescending(p => p.Wynik).ThenByDescending(p => p.Mam).ThenBy(p => p.Build.WagaOceny).ThenBy(p => p.Build.Nazwa, StringComparer.CurrentCulture).ToList();
        }

        private static bool MaPlemie(string karta, string plemie)
        {
            if (string.IsNullOrEmpty(karta)) return false;
            // Ids ending in "_G" are looked up by their base id, e.g. "X_G" becomes "X".
            if (karta.EndsWith("_G", StringComparison.Ordinal)) karta = karta.Substring(0, karta.Length - 2);
            string[] tagi = Karty.Plemiona(karta);
            // An "ALL" tag matches every tribe.
            return tagi != null && (tagi.Contains(plemie) || tagi.Contains("ALL"));
        }

        /// <summary>Pełny poradnik jako strona HTML (wszystkie buildy + porady Firestone).</summary>
        public static string Html(StanGry s)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang='pl'><head><meta charset='utf-8'><title>Trener Ustawki – buildy</title>\r\n");
            sb.Append("<style>\r\nbody{background:#14141c;color:#eee;font-family:Segoe UI,Arial,sans-serif;margin:0;padding:28px 36px;max-width:1100px}\r\n");
            sb.Append("h1{color:#e8c04a;margin:0 0 4px} h2{color:#e8c04a;margin:30px 0 8px;font-size:20px}\r\n");
            sb.Append(".pod{color:#aab;margin-bottom:18px}\r\n.build{background:#1f1f2b;border:1px solid #3a3a4a;border-radius:8px;padding:12px 16px;margin:10px 0}\r\n.build.gra{border-color:#5fbf6f}\r\n");
            sb.Append(".tytul{font-size:17px;font-weight:bold}\r\n.ocena{display:inline-block;min-width:22px;text-align:center;border-radius:4px;padding:1px 6px;margin-right:8px;color:#111;font-weight:bold}\r\n");
            sb.Append(".S{background:#ff8f5a}.A{background:#e8c04a}.B{background:#8fd18f}.C{background:#8fb6d1}\r\n");
            sb.Append(".karty{margin-top:6px;line-height:1.7}\r\n.k{display:inline-block;position:relative;background:#2a2a38;border-radius:4px;padding:0 7px;margin:0 4px 4px 0;font-size:14px;cursor:help}\r\n");
            sb.Append(".k img{display:none;position:absolute;left:0;top:24px;width:200px;z-index:10;filter:drop-shadow(0 4px 10px #000)}\r\n.k:hover img{display:block}\r\n");
            sb.Append(".k.core{background:#4a3d15;border:1px solid #e8c04a}\r\n.k.mam{background:#1e4a26;border:1px solid #5fbf6f}\r\n");
            sb.Append(".rola{color:#aab;font-size:13px;margin-right:6px}\r\n.porada{color:#ccd;margin-top:8px;font-size:14px}\r\n.uwaga{color:#aab;font-size:13px}\r\n</style></head><body>");
            sb.Append("<h1>Buildy – poradnik</h1>");
            sb.Append("<div class='pod'>Ocena S/A/B/C i lista kart: Firestone (aktualny patch). Złote ramki to karty kluczowe, zielone – te, które masz teraz w grze. Najedź na kartę, żeby zobaczyć, jak wygląda.</div>");
            // Builds are framed only once at least four tribes are known, and only those that
            // survive Dopasuj's filters.
            var pasujace = s != null && s.PlemionaWGrze.Count >= 4 ? Dopasuj(s).Select(p => p.Build.Id).ToList() : new List<string>();
            if (pasujace.Count > 0) sb.Append("<p>Zielona ramka buildu = pasuje do plemion w Twojej obecnej grze: " + WebUtility.HtmlEncode(string.Join(", ", s.PlemionaWGrze.Select(x => OknoTrenera.Nazwa(x)).ToArray())) + ".</p>");
            // Neutral builds use the empty key. Groups are ordered by their display name, with
            // null passed for the neutral group.
            foreach (var g in Wszystkie.GroupBy(b => b.Plemie ?? "").OrderBy(g => OknoTrenera.Nazwa(g.Key == "" ? null : g.Key), StringComparer.CurrentCulture))
            {
                sb.Append("<h2>" + WebUtility.HtmlEncode(g.Key == "" ? "Neutralne" : OknoTrenera.Nazwa(g.Key)) + "</h2>");
                // Within a tribe, builds go in WagaOceny order, the same tie-breaker Dopasuj uses.
                foreach (Build b in g.OrderBy(b => b.WagaOceny))
                {
                    bool gra = pasujace.Contains(b.Id);
                    sb.Append("<div class='build" + (gra ? " gra" : "") + "'>");
                    sb.Append("<div class='tytul'><span class='ocena " + WebUtility.HtmlEncode(b.Ocena) + "'>" + WebUtility.HtmlEncode(b.Ocena) + "</span>" + WebUtility.HtmlEncode(b.Nazwa) + " <span class='uwaga'>(" + WebUtility.HtmlEncode(b.TrudnoscPl) + ")</span></div>");
                    foreach (string rola in new[] { "CORE", "ADDON", "CYCLE", "TIMEWARP" })
                    {
                        // REWARD cards are listed with ADDON. Cards with any role other than these
                        // five are not shown.
                        var lista = b.Karty.Where(k => k.Rola == rola || (rola == "ADDON" && k.Rola == "REWARD")).ToList();
                        if (lista.Count == 0) continue;
                        // The headings are Polish because the page is served as lang='pl'.
                        string tytRola = rola == "CORE" ? "Kluczowe:" : rola == "ADDON" ? "Dodatki:" : rola == "CYCLE" ? "Do przewijania:" : "Timewarped:";
                        sb.Append("<div class='karty'><span class='rola'>" + tytRola + "</span>");
                        foreach (KartaBuildu k in lista)
                        {
                            bool mam = s != null && s.MojeKarty.Contains(k.Id);
                            // Ownership is an exact id match here, unlike MaPlemie, so a card held
                            // only under a "_G" id is not marked. Core cards get the gold frame,
                            // and owned ones the green one.
                            sb.Append("<span class='k" + (rola == "CORE" ? " core" : "") + (mam ? " mam" : "") + "' title='" + WebUtility.HtmlEncode(k.NazwaAng) + "'>" + WebUtility.HtmlEncode(k.Nazwa) +
                                      "<img loading='lazy' src='https://art.hearthstonejson.com/v1/bgs/latest/plPL/256x/" + WebUtility.HtmlEncode(k.Id) + ".png' alt=''></span>");
                        }
                        sb.Append("</div>");
                    }
                    // Tip texts from the feed are inserted as-is but encoded, and are labelled as
                    // English.
                    if (!string.IsNullOrEmpty(b.KiedyWejsc)) sb.Append("<div class='porada'><b>Kiedy wejść (ang.):</b> " + WebUtility.HtmlEncode(b.KiedyWejsc) + "</div>");
                    if (!string.IsNullOrEmpty(b.Porada)) sb.Append("<div class='porada'><b>Porada (ang.):</b> " + WebUtility.HtmlEncode(b.Porada) + "</div>");
                    sb.Append("</div>");
                }
            }
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
