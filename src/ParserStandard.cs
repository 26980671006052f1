/*
 * Rebuilds the current match from log lines passed one at a time to Linia. Linia splits each line
 * at its "GameState." stamp. It sends DebugPrintPower content to Power, and handles game type,
 * player names and mulligan choices itself. Power stores every entity's tags in _e, and _biezaca
 * names the entity that the following indented "tag=" lines belong to. A FULL_ENTITY block is
 * finished by ZakonczTworzenie only when the next non-tag line arrives. Rozwiaz turns bracketed
 * references, numbers, "GameEntity" or player names into entity ids, and UstawTag records zone
 * moves and guesses the local player. CREATE_GAME clears everything, and Stan builds a
 * StanStandard snapshot from the gathered state whenever it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TrenerUstawki
{
    /// <summary>
    /// Czyta Power.log i składa z niego obecny stan gry.
    /// </summary>
    public class ParserStandard
    {
        /// <summary>
        /// Captures the numeric id and a card id that may be empty; only "Creating" lines match, so
        /// "FULL_ENTITY - Updating" falls through to ReUpdate.
        /// </summary>
        static readonly Regex ReFull = new Regex(@"^FULL_ENTITY - Creating ID=(\d+) CardID=(\S*)", RegexOptions.Compiled);
        /// <summary>
        /// The entity part is matched lazily up to " CardID=" and the "Entity=" prefix is optional,
        /// so both bracketed references and bare ids reach Rozwiaz.
        /// </summary>
        static readonly Regex ReUpdate = new Regex(@"^(?:FULL_ENTITY|SHOW_ENTITY|CHANGE_ENTITY) - Updating (?:Entity=)?(.*?) CardID=(\S*)", RegexOptions.Compiled);
        /// <summary>
        /// The entity group is greedy, so it runs to the last " tag=" in the line.
        /// </summary>
        static readonly Regex ReHide = new Regex(@"^HIDE_ENTITY - Entity=(.*) tag=(\S+) value=(\S*)", RegexOptions.Compiled);
        static readonly Regex ReTagChange = new Regex(@"^TAG_CHANGE Entity=(.*) tag=(\S+) value=(\S*)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the indented tag lines after an entity header; Linia has already trimmed the
        /// leading spaces.
        /// </summary>
        static readonly Regex ReTag = new Regex(@"^tag=(\S+) value=(\S*)", RegexOptions.Compiled);
        static readonly Regex ReGameEntity = new Regex(@"^GameEntity EntityID=(\d+)", RegexOptions.Compiled);
        static readonly Regex RePlayer = new Regex(@"^Player EntityID=(\d+) PlayerID=(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// The name runs to the end of the line, so spaces and a "#" suffix stay part of it.
        /// </summary>
        static readonly Regex RePlayerName = new Regex(@"^PlayerID=(\d+), PlayerName=(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// The word boundary together with the lowercase "id" keeps "cardId=" and "entityId=" from
        /// matching.
        /// </summary>
        static readonly Regex ReId = new Regex(@"\bid=(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Takes the name lazily, up to the first " id=digits".
        /// </summary>
        static readonly Regex ReNazwa = new Regex(@"entityName=(.*?) id=\d+", RegexOptions.Compiled);
        /// <summary>
        /// The card id stops at whitespace or "]", so a reference ending in "cardId=X]" yields just
        /// X.
        /// </summary>
        static readonly Regex ReKarta = new Regex(@"\bcardId=([^\s\]]+)", RegexOptions.Compiled);
        static readonly Regex ReGracz = new Regex(@"\bplayer=(\d+)", RegexOptions.Compiled);
        // mulligan: EntityChoices z ChoiceType=MULLIGAN zapisuje, czyj jest wybór o danym id,
        // a SendChoices z tym id pokazuje, kto odesłał listę
        static readonly Regex ReWyborId = new Regex(@"^id=(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// The player name is taken lazily, up to " TaskList=".
        /// </summary>
        static readonly Regex ReWyborGracz = new Regex(@"^id=(\d+) Player=(.*?) TaskList=", RegexOptions.Compiled);

        /// <summary>
        /// One log entity (card, player or game), with raw string tag values and flags that
        /// UstawTag and ZakonczTworzenie set when its zone changes.
        /// </summary>
        private class Encja
        {
            public int Id;
            public string Karta = "";
            public Dictionary<string, string> Tagi = new Dictionary<string, string>();
            /// <summary>
            /// Set only in ZakonczTworzenie; Stan counts these cards as taken from the deck once
            /// they leave DECK.
            /// </summary>
            public bool Oryginalna;
            // karta trafiła do ręki przed końcem mulliganu, nie dobrana
            public bool Startowa;
            /// <summary>
            /// The raw game TURN when the card entered the hand, 0 for starting cards and -1 if it
            /// was never in a hand.
            /// </summary>
            public int TuraWRece = -1;
            /// <summary>
            /// True when the card entered the hand while its controller's mulligan state was
            /// DEALING.
            /// </summary>
            public bool Wymiana;
            // karta była już w grze
            public bool BylaWGrze;
            /// <summary>
            /// True when the card id is known and the card came back from PLAY, GRAVEYARD or
            /// SETASIDE or had been in play before; Stan then shows the opponent's card by name.
            /// </summary>
            public bool ZnanaWRece;
        }

        /// <summary>
        /// Every entity by id, created on first touch by E, including player and game entities.
        /// </summary>
        private readonly Dictionary<int, Encja> _e = new Dictionary<int, Encja>();
        /// <summary>
        /// Card names learned from bracketed references; Nazwa uses them when BazaKart has no
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _nazwyKart = new Dictionary<string, string>(); // id → nazwa PL
        private readonly Dictionary<int, int> _graczEncja = new Dictionary<int, int>();   // playerId → entityId
        private readonly Dictionary<int, string> _imiona = new Dictionary<int, string>(); // playerId → imię
        /// <summary>
        /// Filled from EntityChoices headers and read by the SendChoices branch to find the local
        /// player.
        /// </summary>
        private readonly Dictionary<string, string> _wybory = new Dictionary<string, string>(); // id wyboru → nazwa gracza
        /// <summary>
        /// One entry per PLAY block, holding the raw TURN at that moment; Stan and Liczniki convert
        /// or compare it.
        /// </summary>
        private readonly List<int[]> _zagrane = new List<int[]>();                        // [entityId, tura]
        /// <summary>
        /// Stays 1 until a "GameEntity EntityID=" line sets it.
        /// </summary>
        private int _gameId = 1;
        /// <summary>
        /// Player id of the local player, -1 while unknown; the first of three detections to
        /// succeed sets it, and Stan returns an empty state until then.
        /// </summary>
        private int _lokalny = -1;
        private bool _jestGra;
        private string _typ, _format, _start;
        /// <summary>
        /// The entity that receives indented tag lines; at -1 those lines are dropped.
        /// </summary>
        private int _biezaca = -1;
        /// <summary>
        /// True between a FULL_ENTITY header and the next non-tag line.
        /// </summary>
        private bool _tworzenie;
        /// <summary>
        /// Set by each EntityChoices header, so only the Entities lines of a mulligan choice are
        /// examined.
        /// </summary>
        private bool _zbieramMulligan;

        public ParserStandard() { Reset(); }

        /// <summary>
        /// Also clears the deck fields declared further down; a null _poMulliganie lets the hand be
        /// captured again in the next match.
        /// </summary>
        private void Reset()
        {
            _e.Clear(); _nazwyKart.Clear(); _graczEncja.Clear(); _imiona.Clear(); _wybory.Clear(); _zagrane.Clear();
            _gameId = 1; _lokalny = -1; _typ = null; _format = null; _start = null; _biezaca = -1; _tworzenie = false; _zbieramMulligan = false;
            _nazwaTalii = null; _kodTalii = null; _poMulliganie = null;
            _jestGra = false;
        }

        public void Linia(string linia)
        {
            // Lines without the stamp, or without " - " after it, are ignored; e.g. "X
            // GameState.DebugPrintPower() -     tag=ZONE value=HAND" gives stempel
            // "GameState.DebugPrintPower()" and tresc "tag=ZONE value=HAND".
            int i = linia.IndexOf("GameState.", StringComparison.Ordinal);
            if (i < 0) return;
            int j = linia.IndexOf(" - ", i, StringComparison.Ordinal);
            if (j < 0) return;
            string stempel = linia.Substring(i, j - i);
            string tresc = linia.Substring(j + 3).Trim();

            if (stempel == "GameState.DebugPrintPower()")
            {
                if (tresc == "CREATE_GAME")
                {
                    Reset();
                    _jestGra = true;
                    // The text before the stamp becomes StartGry in Stan.
                    _start = linia.Substring(0, i).Trim();
                    if (TaliaZLogu != null)
                    {
                        // The callback is expected to return the deck name at index 0 and the code
                        // at index 1; if it throws, the message goes to Pliki.Loguj and parsing
                        // continues without a log deck.
                        try { var t = TaliaZLogu(); if (t != null) { _nazwaTalii = t[0]; _kodTalii = t[1]; } }
                        catch (Exception e) { Pliki.Loguj("Talia z logu: " + e.Message); }
                    }
                    return;
                }
                // Power content before the first CREATE_GAME is skipped.
                if (_jestGra) Power(tresc);
                return;
            }
            if (!_jestGra) return;

            if (stempel == "GameState.DebugPrintGame()")
            {
                // 9 and 11 are the lengths of "GameType=" and "FormatType=".
                if (tresc.StartsWith("GameType=", StringComparison.Ordinal)) _typ = tresc.Substring(9).Trim();
                else if (tresc.StartsWith("FormatType=", StringComparison.Ordinal)) _format = tresc.Substring(11).Trim();
                else
                {
                    var mp = RePlayerName.Match(tresc);
                    if (mp.Success) _imiona[int.Parse(mp.Groups[1].Value)] = mp.Groups[2].Value.Trim();
                }
                return;
            }
            if (stempel == "GameState.SendChoices()")
            {
                // kto odesłał mulligan, ten gracz jest lokalny
                var msw = ReWyborId.Match(tresc);
                // Runs only until the local player is known, and only for a mulligan choice whose
                // id an EntityChoices header recorded; names are compared both as they are and
                // with the "#" suffix cut, and the last matching player wins.
                if (_lokalny < 0 && msw.Success && tresc.Contains("ChoiceType=MULLIGAN") && _wybory.TryGetValue(msw.Groups[1].Value, out string nazwa))
                    foreach (var kv in _imiona) if (kv.Value == nazwa || BezNumeru(kv.Value) == BezNumeru(nazwa)) _lokalny = kv.Key;
                return;
            }
            if (stempel == "GameState.DebugPrintEntityChoices()")
            {
                if (tresc.StartsWith("id=", StringComparison.Ordinal))
                {
                    // Every header resets the flag, so Entities lines of later non-mulligan
                    // choices are not used.
                    _zbieramMulligan = tresc.Contains("ChoiceType=MULLIGAN");
                    var mw = ReWyborGracz.Match(tresc);
                    if (mw.Success) _wybory[mw.Groups[1].Value] = mw.Groups[2].Value;
                }
                else if (_zbieramMulligan && _lokalny < 0 && tresc.StartsWith("Entities[", StringComparison.Ordinal))
                {
                    // na liście mulliganu z jawnym cardId są tylko karty lokalnego gracza
                    var mg = ReGracz.Match(tresc);
                    // A mulligan entry carrying both player= and cardId= fixes the local player to
                    // that player id.
                    if (mg.Success && ReKarta.IsMatch(tresc)) _lokalny = int.Parse(mg.Groups[1].Value);
                }
                return;
            }
        }

        private Encja E(int id)
        {
            // Creates the entity when it is missing, so lookups through E, even those in Stan, add
            // empty entities to _e.
            if (!_e.TryGetValue(id, out var e)) _e[id] = e = new Encja { Id = id };
            return e;
        }

        /// <summary>
        /// T is null-safe for both the entity and the tag; N gives 0 for a missing or non-numeric
        /// value.
        /// </summary>
        private static string T(Encja e, string tag) { return e != null && e.Tagi.TryGetValue(tag, out var v) ? v : null; }
        private static int N(Encja e, string tag) { return int.TryParse(T(e, tag), out int v) ? v : 0; }
        /// <summary>
        /// The raw TURN counts each player's turn separately; Stan turns it into a round with
        /// (t+1)/2, so raw 3 becomes round 2.
        /// </summary>
        private int TurnGry => _e.TryGetValue(_gameId, out var g) ? N(g, "TURN") : 0;

        /// <summary>
        /// The order of checks matters: tag lines come first, because any other line ends the
        /// current entity block.
        /// </summary>
        private void Power(string tresc)
        {
            Match m;
            if (tresc.StartsWith("tag=", StringComparison.Ordinal))
            {
                if (_biezaca < 0) return;
                m = ReTag.Match(tresc);
                if (m.Success) UstawTag(_biezaca, m.Groups[1].Value, m.Groups[2].Value);
                return;
            }

            // Finishing the pending creation here makes sure all of its tag lines are applied
            // before ZakonczTworzenie reads them.
            ZakonczTworzenie();
            _biezaca = -1;

            m = ReTagChange.Match(tresc);
            if (m.Success)
            {
                int id = Rozwiaz(m.Groups[1].Value);
                if (id >= 0) UstawTag(id, m.Groups[2].Value, m.Groups[3].Value);
                return;
            }
            if (tresc.StartsWith("BLOCK_START", StringComparison.Ordinal))
            {
                // Only PLAY blocks are recorded; other block types just end the current entity.
                if (tresc.StartsWith("BLOCK_START BlockType=PLAY Entity=", StringComparison.Ordinal))
                {
                    string a = tresc.Substring("BLOCK_START BlockType=PLAY Entity=".Length);
                    // Cuts the " EffectCardId=" suffix so Rozwiaz sees only the entity reference.
                    int j = a.IndexOf(" EffectCardId=", StringComparison.Ordinal);
                    if (j > 0) a = a.Substring(0, j);
                    int id = Rozwiaz(a);
                    // Plays attributed to the game entity are skipped.
                    if (id >= 0 && id != _gameId) _zagrane.Add(new[] { id, TurnGry });
                }
                return;
            }
            m = ReFull.Match(tresc);
            if (m.Success)
            {
                _biezaca = int.Parse(m.Groups[1].Value);
                var e = E(_biezaca);
                // An empty CardID keeps a card id that is already known.
                if (m.Groups[2].Value.Length > 0) e.Karta = m.Groups[2].Value;
                _tworzenie = true;
                return;
            }
            m = ReUpdate.Match(tresc);
            if (m.Success)
            {
                _biezaca = Rozwiaz(m.Groups[1].Value);
                // SHOW and CHANGE lines reveal or replace the card id, and the tag lines that
                // follow apply to this entity.
                if (_biezaca >= 0 && m.Groups[2].Value.Length > 0) E(_biezaca).Karta = m.Groups[2].Value;
                return;
            }
            m = ReHide.Match(tresc);
            if (m.Success)
            {
                int id = Rozwiaz(m.Groups[1].Value);
                // A hide is stored like any other tag change.
                if (id >= 0) UstawTag(id, m.Groups[2].Value, m.Groups[3].Value);
                return;
            }
            m = RePlayer.Match(tresc);
            if (m.Success)
            {
                _biezaca = int.Parse(m.Groups[1].Value);
                // Maps the player id to its entity id; later tag lines go to the player entity.
                _graczEncja[int.Parse(m.Groups[2].Value)] = _biezaca;
                return;
            }
            m = ReGameEntity.Match(tresc);
            if (m.Success)
            {
                // The tag lines that follow apply to the game entity.
                _gameId = int.Parse(m.Groups[1].Value);
                _biezaca = _gameId;
            }
        }

        private void ZakonczTworzenie()
        {
            // Runs once per FULL_ENTITY, after its tag lines, so the final CONTROLLER is known
            // here even if it came after ZONE in the block.
            if (!_tworzenie) return;
            _tworzenie = false;
            // Mulligan returns null for an unknown player or a missing tag, and null counts as
            // "not DONE" here, so cards created before the player entity exists can still be
            // original.
            if (!_e.TryGetValue(_biezaca, out var e)) return;
            // karta z oryginalnej talii: w talii przed końcem mulliganu i bez twórcy
            if (T(e, "ZONE") == "DECK" && Mulligan(N(e, "CONTROLLER")) != "DONE"
                && T(e, "CREATOR") == null && T(e, "DISPLAYED_CREATOR") == null)
                e.Oryginalna = true;
            // karta w ręce przed końcem mulliganu to karta startowa, po nim zwykły dobór
            if (T(e, "ZONE") == "HAND")
            {
                // Recomputes the hand flags that UstawTag set while the block was being read, this
                // time with the block's final controller.
                string mul = Mulligan(N(e, "CONTROLLER"));
                e.Startowa = mul != "DONE";
                e.TuraWRece = e.Startowa ? 0 : TurnGry;
                e.Wymiana = mul == "DEALING";
            }
        }

        private string _nazwaTalii, _kodTalii; // talia podana przez TaliaZLogu
        /// <summary>
        /// Optional callback invoked at each CREATE_GAME.
        /// </summary>
        public Func<string[]> TaliaZLogu;
        private List<string> _poMulliganie;    // ręka lokalnego gracza zapisana po zakończeniu mulliganu

        /// <summary>
        /// Index 0 is null so that the two digits after "HERO_" index the array directly; used only
        /// when BazaKart gives no class.
        /// </summary>
        static readonly string[] KlasyBohaterow = { null, "WARRIOR", "SHAMAN", "ROGUE", "PALADIN", "HUNTER", "DRUID", "WARLOCK", "MAGE", "PRIEST", "DEMONHUNTER", "DEATHKNIGHT" };

        private void UstawTag(int id, string tag, string wartosc)
        {
            var e = E(id);
            // The old value is kept so the ZONE check below sees the actual move.
            string stara = T(e, tag);
            e.Tagi[tag] = wartosc;
            // po zakończeniu mulliganu lokalnego gracza zapamiętaj jego rękę (bez monety)
            if (tag == "MULLIGAN_STATE" && wartosc == "DONE" && _poMulliganie == null && _lokalny > 0 && _graczEncja.ContainsKey(_lokalny) && _graczEncja[_lokalny] == id)
                _poMulliganie = _e.Values.Where(x => N(x, "CONTROLLER") == _lokalny && T(x, "ZONE") == "HAND" && x.Karta.Length > 0 && !x.Karta.StartsWith("GAME_005", StringComparison.Ordinal) && !x.Karta.Contains("_COIN")).Select(x => x.Karta).ToList();
            // Only a real ZONE change counts, so repeating the same zone does not reset TuraWRece.
            if (tag == "ZONE" && stara != wartosc)
            {
                if (wartosc == "PLAY") e.BylaWGrze = true;
                if (wartosc == "HAND")
                {
                    string mul = Mulligan(N(e, "CONTROLLER"));
                    e.Startowa = mul != "DONE";
                    e.TuraWRece = e.Startowa ? 0 : TurnGry;
                    e.Wymiana = mul == "DEALING";
                    // E.g. a card moved from PLAY back to HAND keeps its id, so Stan lists it by
                    // name in the opponent's hand.
                    e.ZnanaWRece = e.Karta.Length > 0 && (stara == "PLAY" || stara == "GRAVEYARD" || stara == "SETASIDE" || e.BylaWGrze);
                }
            }
            // znana karta w ręce na początku gry, przed końcem mulliganu, należy do lokalnego gracza
            if (_lokalny < 0 && tag == "ZONE" && wartosc == "HAND" && e.Karta.Length > 0 && !e.Karta.StartsWith("GAME_005", StringComparison.Ordinal)
                && !e.Karta.Contains("_COIN") && TurnGry <= 1 && Mulligan(N(e, "CONTROLLER")) != "DONE")
            {
                // Fallback detection: a known, non-coin card with no CREATOR reaching the hand by
                // raw turn 1, before mulligan is DONE, marks its controller as local.
                int p = N(e, "CONTROLLER");
                // tylko karta bez twórcy
                if (p > 0 && T(e, "CREATOR") == null) _lokalny = p;
            }
        }

        private string Mulligan(int pid)
        {
            // Gives null when the player has no entity yet, the entity is missing or the tag is
            // unset.
            return _graczEncja.TryGetValue(pid, out int encjaGracza) && _e.TryGetValue(encjaGracza, out var gracz) ? T(gracz, "MULLIGAN_STATE") : null;
        }

        /// <summary>
        /// Cuts at the first "#" unless it is at position 0, then trims: "Abc#1234" gives "Abc",
        /// while "#12" stays as is.
        /// </summary>
        private static string BezNumeru(string n) { int i = n.IndexOf('#'); return (i > 0 ? n.Substring(0, i) : n).Trim(); }

        private int Rozwiaz(string odw)
        {
            // Returns an entity id or -1, and the callers drop the change on -1.
            odw = odw.Trim();
            if (odw.StartsWith("[", StringComparison.Ordinal))
            {
                // E.g. "[entityName=Foo id=42 cardId=AB_1 player=2]" gives 42, remembers "Foo" for
                // AB_1, and sets the card id and CONTROLLER of entity 42 if they are missing.
                var m = ReId.Match(odw);
                if (!m.Success) return -1;
                int id = int.Parse(m.Groups[1].Value);

                // nazwa i karta z referencji w nawiasie
                var zaNazwa = ReNazwa.Match(odw);
                var zaKarta = ReKarta.Match(odw);
                // Names starting with UNKNOWN are not stored.
                if (zaNazwa.Success && zaKarta.Success && !zaNazwa.Groups[1].Value.StartsWith("UNKNOWN", StringComparison.Ordinal))
                    _nazwyKart[zaKarta.Groups[1].Value] = zaNazwa.Groups[1].Value;
                var encja = E(id);
                // Only fills an empty card id, so an id already known is not overwritten.
                if (zaKarta.Success && encja.Karta.Length == 0) encja.Karta = zaKarta.Groups[1].Value;
                // kontroler z referencji, jeśli encja go jeszcze nie ma
                if (!encja.Tagi.ContainsKey("CONTROLLER"))
                {
                    var gw = ReGracz.Match(odw);
                    if (gw.Success) encja.Tagi["CONTROLLER"] = gw.Groups[1].Value;
                }

                return id;
            }
            // A bare number is taken as the entity id.
            if (int.TryParse(odw, out int p)) return p;
            if (odw == "GameEntity") return _gameId;
            // An exact name match is tried first, then a match without the "#" suffix.
            foreach (var kv in _imiona) if (kv.Value == odw && _graczEncja.ContainsKey(kv.Key)) return _graczEncja[kv.Key];
            // ta sama nazwa bez numeru po „#”, z pominięciem „UNKNOWN HUMAN PLAYER”
            foreach (var kv in _imiona) if (BezNumeru(kv.Value) == BezNumeru(odw) && kv.Value != "UNKNOWN HUMAN PLAYER" && _graczEncja.ContainsKey(kv.Key)) return _graczEncja[kv.Key];
            // nieznana nazwa gracza należy do rywala; zapamiętaj ją jako jego imię
            int rywal = Rywal();
            // Needs the local player to be known; before that, an unmatched name returns -1.
            if (rywal > 0 && _graczEncja.ContainsKey(rywal))
            {
                _imiona[rywal] = odw;
                return _graczEncja[rywal];
            }
            return -1;
        }

        private int Rywal()
        {
            // Returns the first player id other than the local one, or -1 while the local player
            // is unknown or no other player is mapped.
            if (_lokalny < 0) return -1;
            foreach (int pid in _graczEncja.Keys) if (pid != _lokalny) return pid;
            return -1;
        }

        private string Nazwa(string karta)
        {
            // Lookup order is BazaKart, then the coin label, then names from the log, then the raw
            // id; callers spot a missing name by comparing the result with the id.
            if (string.IsNullOrEmpty(karta)) return null;
            var k = BazaKart.PoId(karta);
            if (k != null) return k.Nazwa;
            if (karta.StartsWith("GAME_005", StringComparison.Ordinal) || karta.Contains("_COIN")) return J.T("Moneta", "The Coin");
            if (_nazwyKart.TryGetValue(karta, out string n)) return n;
            return karta;
        }

        private int Koszt(Encja e)
        {
            // The cost from BazaKart is preferred; otherwise the entity's COST tag is used, or 0
            // when it is absent.
            var k = BazaKart.PoId(e.Karta);
            return k != null ? k.Koszt : N(e, "COST");
        }

        // czy tryb gry jest obsługiwany (bez Battlegrounds i Mercenaries)
        private static bool TrybObslugiwany(string typ)
        {
            // A null type, before any GameType line, counts as unsupported, so Stan returns an
            // empty state.
            if (typ == null) return false;
            if (typ.StartsWith("GT_BATTLEGROUNDS", StringComparison.Ordinal)) return false;
            if (typ.StartsWith("GT_MERCENARIES", StringComparison.Ordinal)) return false;
            return typ != "GT_UNKNOWN" && typ != "GT_LETTUCE";
        }

        public StanStandard Stan(string recznaNazwa, string recznyKod)
        {
            var s = new StanStandard();
            // An empty StanStandard is returned while there is no match, for an unsupported mode
            // or while the local player is unknown.
            if (!_jestGra || !TrybObslugiwany(_typ) || _lokalny < 0) return s;
            int o = Rywal();
            var ja = _graczEncja.TryGetValue(_lokalny, out int a) ? E(a) : null;
            var on = o > 0 && _graczEncja.TryGetValue(o, out int od) ? E(od) : null;
            Encja g = E(_gameId);

            s.WGrze = true;
            s.StartGry = _start;
            s.Tryb = _typ;
            s.Format = _format;
            // Raw TURN 0 or 1 gives round 1, 2 gives 1, 3 gives 2 and 4 gives 2.
            s.Tura = Math.Max(1, (N(g, "TURN") + 1) / 2);
            s.MojaTura = ja != null && T(ja, "CURRENT_PLAYER") == "1";
            s.Pierwszy = ja != null && T(ja, "FIRST_PLAYER") == "1";
            s.Zakonczona = T(g, "STATE") == "COMPLETE";
            // T tolerates a null ja, so a missing player entity leaves Wynik null.
            string stan = T(ja, "PLAYSTATE");
            if (stan == "WON") s.Wynik = "W";
            else if (stan == "LOST" || stan == "CONCEDED") s.Wynik = "L";
            else if (stan == "TIED") s.Wynik = "R";
            // A known result marks the match finished even when the game STATE is not COMPLETE
            // yet.
            if (s.Wynik != null) s.Zakonczona = true;
            s.NazwaRywala = o > 0 && _imiona.ContainsKey(o) ? _imiona[o] : null;
            s.MojaKlasa = KlasaGracza(ja);
            s.KlasaRywala = KlasaGracza(on);

            // The player entity itself is excluded; entities without CONTROLLER have 0 and fall
            // into neither list.
            var moje = _e.Values.Where(x => N(x, "CONTROLLER") == _lokalny && x.Id != (ja != null ? ja.Id : -1)).ToList();
            var jego = _e.Values.Where(x => N(x, "CONTROLLER") == o && x.Id != (on != null ? on.Id : -1)).ToList();
            s.WTalii = moje.Count(x => T(x, "ZONE") == "DECK");
            s.WRece = moje.Count(x => T(x, "ZONE") == "HAND");
            s.TaliaRywala = jego.Count(x => T(x, "ZONE") == "DECK");
            s.RekaRywala = jego.Count(x => T(x, "ZONE") == "HAND");

            // talia: z logu albo podana ręcznie (nazwa i kod)
            string kod = _kodTalii; string nazwa = _nazwaTalii;
            // The deck from the log wins; the manual code and name are used together only when the
            // log gave no code.
            if (kod == null && recznyKod != null) { kod = recznyKod; nazwa = recznaNazwa; }
            var zKodu = kod != null ? KodTalii.Dekoduj(kod) : null;
            // Original cards that left the deck, counted per card id; e.g. 2 copies with one drawn
            // gives w=1, so the entry shows Zostalo 1.
            var wykorzystane = moje.Where(x => x.Oryginalna && x.Karta.Length > 0 && T(x, "ZONE") != "DECK")
                .GroupBy(x => x.Karta).ToDictionary(gr => gr.Key, gr => gr.Count());

            // The full list needs both a decoded code and loaded card data; the decoded entries
            // are looked up by dbf key, each with its copy count.
            if (zKodu != null && BazaKart.MamDane)
            {
                s.ZnamTalie = true; s.NazwaTalii = nazwa; s.KodTalii = kod;
                int nieznane = 0;
                foreach (var kv in zKodu)
                {
                    var k = BazaKart.PoDbf(kv.Key);
                    // Copies whose dbf key is not in BazaKart are only counted here.
                    if (k == null) { nieznane += kv.Value; continue; }
                    wykorzystane.TryGetValue(k.Id, out int w);
                    s.Talia.Add(new KartaTalii { Id = k.Id, Nazwa = k.Nazwa, Koszt = k.Koszt, Wszystkie = kv.Value, Zostalo = Math.Max(0, kv.Value - w), Rzadkosc = k.Rzadkosc });
                }
                // karty z kodu, których nie ma w bazie: zużyte karty spoza listy i wspólna pozycja na resztę
                if (nieznane > 0)
                {
                    // Used cards outside the known entries get their own rows with Zostalo 0, and
                    // their copies come off the shared row; e.g. 3 unknown copies with 1 used
                    // gives the shared row Wszystkie 3 and Zostalo 2.
                    var znane = new HashSet<string>(s.Talia.Select(k => k.Id)); int zuzyteNieznane = 0;
                    foreach (var kv in wykorzystane.Where(p => !znane.Contains(p.Key)))
                    {
                        zuzyteNieznane += kv.Value;
                        // First always finds a match, because every key of wykorzystane came from
                        // moje.
                        var e = moje.First(x => x.Karta == kv.Key);
                        s.Talia.Add(new KartaTalii { Id = kv.Key, Nazwa = Nazwa(kv.Key), Koszt = N(e, "COST"), Wszystkie = kv.Value, Zostalo = 0 });
                    }
                    s.Talia.Add(new KartaTalii { Nazwa = J.T("Nowe karty (jeszcze bez nazwy)", "New cards (name not known yet)"), Koszt = -1, Wszystkie = nieznane, Zostalo = Math.Max(0, nieznane - zuzyteNieznane) });
                }
            }
            else
            {
                // Without a decodable code, only the original cards already used are listed, each
                // with Zostalo 0.
                s.NazwaTalii = nazwa;
                foreach (var kv in wykorzystane)
                {
                    var k = BazaKart.PoId(kv.Key);
                    s.Talia.Add(new KartaTalii { Id = kv.Key, Nazwa = Nazwa(kv.Key), Koszt = k != null ? k.Koszt : 0, Wszystkie = kv.Value, Zostalo = 0, Rzadkosc = k != null ? k.Rzadkosc : null });
                }
            }
            // Cards now in the deck that were not original are listed as added, all of them
            // counted as remaining.
            foreach (var gr in moje.Where(x => !x.Oryginalna && x.Karta.Length > 0 && T(x, "ZONE") == "DECK").GroupBy(x => x.Karta))
            {
                var k = BazaKart.PoId(gr.Key);
                string nazwaKarty = Nazwa(gr.Key);
                // When Nazwa returns the raw id, a generic label takes its place.
                if (nazwaKarty == gr.Key) nazwaKarty = J.T("karta dodana do talii", "card added to deck");
                s.Talia.Add(new KartaTalii { Id = gr.Key, Nazwa = nazwaKarty, Koszt = k != null ? k.Koszt : N(gr.First(), "COST"), Wszystkie = gr.Count(), Zostalo = gr.Count(), Dodana = true, Rzadkosc = k != null ? k.Rzadkosc : null });
            }
            // Entries with an Id come first, then they are ordered by cost and by name in the
            // current culture, so the shared unknown row ends up last.
            s.Talia = s.Talia.OrderBy(k => k.Id == null).ThenBy(k => k.Koszt).ThenBy(k => k.Nazwa, StringComparer.CurrentCulture).ToList();

            // ręka rywala
            foreach (var r in jego.Where(x => T(x, "ZONE") == "HAND").OrderBy(x => N(x, "ZONE_POSITION")))
            {
                // Tura converts the raw turn to a round, and starting cards or cards with no turn
                // give 0; e.g. TuraWRece 5 gives 3.
                var w = new KartaWRece { Pozycja = N(r, "ZONE_POSITION"), Tura = r.TuraWRece <= 0 ? 0 : (r.TuraWRece + 1) / 2 };
                // The card is shown by id only when the id is known and the card is coin-like,
                // came back to the hand, or has a creator tag.
                bool znana = r.Karta.Length > 0 && (r.ZnanaWRece || r.Karta.StartsWith("GAME_005", StringComparison.Ordinal) || r.Karta.Contains("_COIN") || T(r, "CREATOR") != null || T(r, "DISPLAYED_CREATOR") != null);
                if (znana) { w.Id = r.Karta; w.Nazwa = Nazwa(r.Karta); }
                // DISPLAYED_CREATOR is preferred over CREATOR; the first matching case below sets
                // the note, and a creator equal to the opponent's player entity or missing from _e
                // gives no "created" note.
                int tworca = N(r, "DISPLAYED_CREATOR");
                if (tworca == 0) tworca = N(r, "CREATOR");
                if (r.Karta.StartsWith("GAME_005", StringComparison.Ordinal) || r.Karta.Contains("_COIN"))
                    w.Opis = null;
                else if (tworca > 0 && tworca != (on != null ? on.Id : -1) && _e.ContainsKey(tworca))
                {
                    string kartaTworcy = E(tworca).Karta;
                    string n = Nazwa(kartaTworcy);
                    w.Opis = n != null && n != kartaTworcy ? J.T("stworzona: ", "created by: ") + n : J.T("stworzona", "created");
                }
                else if (r.BylaWGrze) w.Opis = J.T("wróciła na rękę", "returned to hand");
                else if (r.Wymiana) w.Opis = J.T("wymieniona", "replaced");
                else if (r.Startowa) w.Opis = J.T("zostawiona", "kept");
                s.RekaRywalaKarty.Add(w);
            }

            // karty zagrane przez rywala (moce bohatera i zaklęcia-wzmocnienia pomijane)
            foreach (var z in _zagrane)
            {
                // Entries keep log order; plays whose entity is unknown or belongs to another
                // controller are skipped.
                if (!_e.TryGetValue(z[0], out var e) || N(e, "CONTROLLER") != o) continue;
                string typ = T(e, "CARDTYPE");
                if (typ == "HERO_POWER" || typ == "ENCHANTMENT") continue;
                s.ZagraneRywala.Add(new ZagranaKarta
                {
                    Id = e.Karta.Length > 0 ? e.Karta : null,
                    Nazwa = e.Karta.Length > 0 ? (Nazwa(e.Karta) != e.Karta ? Nazwa(e.Karta) : J.T("(karta specjalna)", "(special card)")) : J.T("(nieznana)", "(unknown)"),
                    Tura = Math.Max(1, (z[1] + 1) / 2),
                    Koszt = e.Karta.Length > 0 ? Koszt(e) : 0
                });
            }

            // mulligan (własny, jawnie) i bieżące liczniki
            s.Mulligan = ja != null && T(ja, "MULLIGAN_STATE") == "INPUT";
            // The starting hand is listed only while the local MULLIGAN_STATE is INPUT, ordered by
            // hand position and without coin-like cards.
            if (s.Mulligan) foreach (var e in moje.Where(x => T(x, "ZONE") == "HAND" && x.Karta.Length > 0 && !x.Karta.StartsWith("GAME_005", StringComparison.Ordinal) && !x.Karta.Contains("_COIN")).OrderBy(x => N(x, "ZONE_POSITION")))
                s.MojaRekaStart.Add(new KartaWRece { Pozycja = N(e, "ZONE_POSITION"), Id = e.Karta, Nazwa = Nazwa(e.Karta) });
            // The mulligan snapshot stays available for the rest of the match once captured.
            if (_poMulliganie != null) s.RekaPoMulliganie = _poMulliganie;
            s.MojeLiczniki = Liczniki(_lokalny, ja, moje);
            s.LicznikiRywala = Liczniki(o, on, jego);
            return s;
        }

        // klasa z karty bohatera gracza: z bazy kart, z numeru w id „HERO_NN” albo z tagu CLASS
        private string KlasaGracza(Encja gracz)
        {
            // The player's HERO_ENTITY tag points to the hero entity; null when it is missing or
            // has no card id.
            if (gracz == null) return null;
            int id = N(gracz, "HERO_ENTITY");
            if (!_e.TryGetValue(id, out var bohater) || bohater.Karta.Length == 0) return null;
            var k = BazaKart.PoId(bohater.Karta);
            // A class from BazaKart other than NEUTRAL is used first.
            if (k != null && k.Klasa != null && k.Klasa != "NEUTRAL") return k.Klasa;
            // 2 cyfry po „HERO_” to indeks w KlasyBohaterow; działa bez danych BazaKart
            if (bohater.Karta.StartsWith("HERO_", StringComparison.Ordinal) && bohater.Karta.Length >= 7 && int.TryParse(bohater.Karta.Substring(5, 2), out int kod) && kod > 0 && kod < KlasyBohaterow.Length)
                return KlasyBohaterow[kod];
            // The hero's CLASS tag is the last resort and may be null; e.g. "HERO_05x" would
            // already have returned KlasyBohaterow[5] above.
            return T(bohater, "CLASS");
        }

        private static string Szkola(string v)
        {
            // Accepts either the numeric or the named form of the tag; any other value gives null,
            // and Liczniki drops it.
            switch (v)
            {
                case "1": case "ARCANE": return J.T("Arkany", "Arcane");
                case "2": case "FIRE": return J.T("Ogień", "Fire");
                case "3": case "FROST": return J.T("Mróz", "Frost");
                case "4": case "NATURE": return J.T("Natura", "Nature");
                case "5": case "HOLY": return J.T("Światło", "Holy");
                case "6": case "SHADOW": return J.T("Cień", "Shadow");
                case "7": case "FEL": return "Fel";
                default: return null;
            }
        }

        private List<string> Liczniki(int pid, Encja gracz, List<Encja> karty)
        {
            // Builds display lines from scratch on each call; a player id of 0 or less, such as an
            // unknown opponent, gives an empty list.
            var wyniki = new List<string>();
            if (pid <= 0) return wyniki;

            int tura = TurnGry;
            // Uses the current CONTROLLER, so a card that changed sides counts for its present
            // owner.
            var zagrane = _zagrane.Where(z => _e.ContainsKey(z[0]) && N(_e[z[0]], "CONTROLLER") == pid).ToList();
            var zaklecia = zagrane.Where(z => T(_e[z[0]], "CARDTYPE") == "SPELL").ToList();
            // Compares raw turns, so only plays in the current player turn count, hero powers
            // excluded.
            int wTejTurze = zagrane.Count(z => z[1] == tura && T(_e[z[0]], "CARDTYPE") != "HERO_POWER");
            if (wTejTurze > 0) wyniki.Add(J.T("Karty zagrane w tej turze: ", "Cards played this turn: ") + wTejTurze);
            if (zaklecia.Count > 0)
            {
                // Spell schools are grouped and ordered by count, and spells with no matching
                // school still count in the total but are left out of the breakdown.
                var szkoly = zaklecia.Select(z => Szkola(T(_e[z[0]], "SPELL_SCHOOL"))).Where(x => x != null)
                    .GroupBy(x => x).OrderByDescending(gr => gr.Count()).Select(gr => gr.Key + " " + gr.Count()).ToArray();
                wyniki.Add(J.T("Zaklęcia: ", "Spells: ") + zaklecia.Count + (szkoly.Length > 0 ? " (" + string.Join(", ", szkoly) + ")" : ""));
            }
            // Only minions that had been in play count, so minions destroyed or discarded from
            // hand or deck are left out.
            int zmarle = karty.Count(x => T(x, "CARDTYPE") == "MINION" && x.BylaWGrze && T(x, "ZONE") == "GRAVEYARD");
            if (zmarle > 0) wyniki.Add(J.T("Zmarłe stronniki: ", "Minions died: ") + zmarle);
            int zwloki = N(gracz, "CORPSES");
            // Corpses are shown only when the player's class resolves to DEATHKNIGHT.
            if (zwloki > 0 && KlasaGracza(gracz) == "DEATHKNIGHT") wyniki.Add(J.T("Zwłoki: ", "Corpses: ") + zwloki);
            foreach (var zadanie in karty.Where(x => T(x, "ZONE") == "SECRET" && N(x, "QUEST_PROGRESS_TOTAL") > 0))
                wyniki.Add(J.T("Zadanie", "Quest") + (zadanie.Karta.Length > 0 ? " (" + Nazwa(zadanie.Karta) + ")" : "") + ": " + N(zadanie, "QUEST_PROGRESS") + "/" + N(zadanie, "QUEST_PROGRESS_TOTAL"));

            // sekrety w grze (bez postępu zadania)
            int sekrety = karty.Count(x => T(x, "ZONE") == "SECRET" && N(x, "QUEST_PROGRESS_TOTAL") == 0 && T(x, "SECRET") == "1");
            // Quests use the SECRET zone too, so entries with a quest total are excluded here.
            if (sekrety > 0) wyniki.Add(J.T("Sekrety w grze: ", "Secrets in play: ") + sekrety);

            // wykopaliska: bieżący poziom
            int wykopaliska = N(gracz, "CURRENT_EXCAVATE_TIER");
            // Shown only when the player's excavate tier is above 0.
            if (wykopaliska > 0) wyniki.Add(J.T("Wykopaliska: poziom ", "Excavate: tier ") + wykopaliska);
            return wyniki;
        }
    }
}
