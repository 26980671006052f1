/*
 * Follows the game's Power.log on a background thread. Every line goes to ParserStandard and to
 * the auto-battler parser below, which keeps the entities' tags and, after each batch of lines,
 * builds a fresh StanGry that Pobierz hands over once. A new CREATE_GAME starts a new Gra; a
 * finished game is written to the history. LogParser maps tribe words, LogiHearthstone turns the
 * game's file logging on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TrenerUstawki
{
    /// <summary>
    /// Maps tribe words from log tags and buff tag names onto the ids in Plemiona, returning null
    /// for any word it does not know.
    /// </summary>
    public static class LogParser
    {
        /// <summary>
        /// A plural is matched by adding S, so "Murlocs" becomes "MURLOCS" and matches MURLOC; ALL
        /// and NEUTRAL are returned like tribes, and callers drop ALL themselves.
        /// </summary>
        static readonly string[] Plemiona = { "BEAST", "DEMON", "DRAGON", "ELEMENTAL", "MECH", "MURLOC", "NAGA", "PIRATE", "QUILBOAR", "UNDEAD", "ALL", "NEUTRAL" };

        /// <summary>
        /// Tribe id from a tribe word as the log or a build id writes it: "beast", "Beasts",
        /// "MECHANICAL" give "BEAST", "BEAST", "MECH"; anything else gives null.
        /// </summary>
        public static string Plemie(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Trimming and invariant upper-casing make the match ignore case and surrounding
            // spaces, so " beasts " is compared as "BEASTS".
            string p = s.Trim().ToUpperInvariant();
            // This prefix test turns MECHANICAL, which the plural rule below cannot reach, into
            // MECH; any word beginning with MECH returns here.
            if (p.StartsWith("MECH", StringComparison.Ordinal)) return "MECH";
            // A word matches only exactly or with one S added: "DRAGONS" gives DRAGON, while
            // "DRAGONSS" gives null.
            foreach (var t in Plemiona) if (p == t || p == t + "S") return t;
            return null;
        }
    }

    public static class LogiHearthstone
    {
        /// <summary>
        /// Makes the game write Power.log and Decks.log through its log.config. Returns true when
        /// the file had to be changed, so the game needs a restart to start logging.
        /// </summary>
        public static bool Wlacz()
        {
            try
            {
                // The config lives under the user's local application data, in the game's folder.
                string plik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blizzard", "Hearthstone", "log.config");
                // A missing file counts as empty text, so both sections are appended and the file
                // is created.
                string tekst = File.Exists(plik) ? File.ReadAllText(plik) : "";
                bool zmiana = false;
                foreach (var sekcja in new[] { "Power", "Decks" })
                {
                    // The exact block a section is set to, with CRLF line ends and a trailing
                    // newline so that whatever follows starts on its own line.
                    string wzor = "[" + sekcja + "]\r\nLogLevel=1\r\nFilePrinting=true\r\nConsolePrinting=false\r\nScreenPrinting=false\r\nVerbose=true\r\n";
                    // Multiline makes ^ match at the start of each line; the match runs from the
                    // section header up to the next [ character, which is where the following
                    // header begins.
                    var m = Regex.Match(tekst, @"^\[" + sekcja + @"\][^\[]*", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    // A section that already has both FilePrinting and Verbose set to true is left
                    // untouched, whatever its other keys are; only those two keys are checked.
                    if (m.Success && Regex.IsMatch(m.Value, @"FilePrinting\s*=\s*true", RegexOptions.IgnoreCase)
                        && Regex.IsMatch(m.Value, @"Verbose\s*=\s*true", RegexOptions.IgnoreCase)) continue;
                    // An existing section is replaced where it stands, so the other sections keep
                    // their text and order; a missing one is appended, with a CRLF added first
                    // when the text does not already end in a newline.
                    if (m.Success) tekst = tekst.Remove(m.Index, m.Length).Insert(m.Index, wzor);
                    else tekst += (tekst.Length > 0 && !tekst.EndsWith("\n", StringComparison.Ordinal) ? "\r\n" : "") + wzor;
                    zmiana = true;
                }
                // Nothing needed changing, so nothing is written and no restart is asked for.
                if (!zmiana) return false;
                // CreateDirectory does nothing when the folder exists, and it lets a first-time
                // config be written into a folder that is not there yet.
                Directory.CreateDirectory(Path.GetDirectoryName(plik));
                File.WriteAllText(plik, tekst);
                return true;
            }
            catch (Exception e) { Pliki.Loguj("log.config: " + e.Message); return false; }
        }
    }

    /// <summary>
    /// One background thread does all the reading and parsing; only _stan and _wersjaStanu are
    /// shared under _blok, and the volatile fields are published whole for other threads to read.
    /// </summary>
    public class CzytnikLogu
    {
        /// <summary>
        /// Set from outside and read by the reader on each pass: a folder here replaces the default
        /// search list, and a change to either manual deck field makes the next pass rebuild
        /// Standard.
        /// </summary>
        public string FolderZUstawien, RecznaTaliaNazwa, RecznaTaliaKod;
        /// <summary>
        /// Written by the reader thread and read by the UI; volatile so each read sees the latest
        /// reference.
        /// </summary>
        private volatile string _komunikat;
        /// <summary>Status line for the waiting screen; null while the log is found.</summary>
        public string Komunikat { get { return _komunikat; } }
        /// <summary>
        /// Replaced with a new object from ParserStandard.Stan; readers take the reference without
        /// locking.
        /// </summary>
        private volatile StanStandard _standard;
        public StanStandard Standard { get { return _standard; } }

        /// <summary>
        /// Guards only _stan and _wersjaStanu, so Pobierz sees a state together with its matching
        /// version.
        /// </summary>
        private readonly object _blok = new object();
        private StanGry _stan;
        /// <summary>
        /// Starts at 0 and is raised by one on each publish, so a caller holding 0 gets nothing
        /// until the first state exists.
        /// </summary>
        private int _wersjaStanu;
        private Thread _watek;
        private volatile bool _stop;
        private ParserStandard _std;
        private Gra _g;
        private string _plik;
        /// <summary>
        /// Byte offset just past the last complete line handed to Linia; reset to 0 for a new or
        /// shrunken file.
        /// </summary>
        private long _pozycja;
        /// <summary>
        /// The manual deck values Standard was last built with, compared on each pass to detect a
        /// change.
        /// </summary>
        private string _recznaNazwa, _recznyKod;
        /// <summary>
        /// Last seen value of BazaKart.MamDane; a change also triggers a Standard rebuild.
        /// </summary>
        private bool _bazaKart;
        /// <summary>
        /// StartGry of the last game written to Historia, so that repeated calls on the same
        /// finished game write it only once.
        /// </summary>
        private string _zapisanaGra;

        public void Start()
        {
            // A second Start while the thread exists does nothing.
            if (_watek != null) return;
            _stop = false;
            _watek = new Thread(Petla) { IsBackground = true, Name = "CzytnikLogu" };
            _watek.Start();
        }

        public void Stop()
        {
            // The loop checks _stop between steps, so the thread ends after its current pass.
            _stop = true;
            var w = _watek;
            _watek = null;
            // Stop called from the reader thread itself skips the join, which would otherwise
            // block on itself for the full 2 seconds; from other threads the wait is capped at 2
            // seconds, and the thread is a background thread in any case.
            if (w != null && w != Thread.CurrentThread) w.Join(2000);
        }

        /// <summary>The newest state, or null when nothing changed since the version passed in.</summary>
        public StanGry Pobierz(ref int wersja)
        {
            // The reader builds a new StanGry for each publish and does not touch it afterwards,
            // so the returned object stays as it was published.
            lock (_blok)
            {
                // Example: a caller holding 3 while version 5 is published gets state 5 and its
                // variable becomes 5; calling again with 5 returns null until version 6 appears.
                if (_stan == null || wersja == _wersjaStanu) return null;
                wersja = _wersjaStanu;
                return _stan;
            }
        }

        /// <summary>
        /// Each pass searches for the log at most every 5 seconds, reads all complete new lines,
        /// refreshes Standard when needed and publishes a game state; an exception is only logged,
        /// and the loop goes on after its sleep.
        /// </summary>
        private void Petla()
        {
            // MinValue makes the very first pass search at once.
            DateTime szukano = DateTime.MinValue;
            while (!_stop)
            {
                try
                {
                    // A new session folder may appear while the game restarts, so the search repeats.
                    if ((DateTime.Now - szukano).TotalSeconds >= 5) { szukano = DateTime.Now; Znajdz(); }
                    // Czytaj takes at most 4 MB per call, so the loop calls it until no complete
                    // new line is left; nowe records whether any line was read.
                    bool nowe = false;
                    while (_plik != null && !_stop && Czytaj()) nowe = true;
                    // Read once so that the comparison and the stored value are the same.
                    bool baza = BazaKart.MamDane;
                    // Standard is rebuilt when lines arrived, when a manual deck field changed, or
                    // when card data became available or went away, even if no new line came in.
                    if (nowe || _recznaNazwa != RecznaTaliaNazwa || _recznyKod != RecznaTaliaKod || _bazaKart != baza)
                    {
                        _recznaNazwa = RecznaTaliaNazwa; _recznyKod = RecznaTaliaKod; _bazaKart = baza;
                        // _std stays null until Znajdz has found a log.
                        if (_std != null) _standard = _std.Stan(_recznaNazwa, _recznyKod);
                    }
                    if (nowe)
                    {
                        // Before any CREATE_GAME there is no Gra, and a fresh empty StanGry is
                        // published.
                        var s = _g != null ? _g.Stan() : new StanGry();
                        // Saved before it is handed on, so whoever sees the end finds it in the history.
                        KoniecGry(s);
                        // The version is raised only when lines were read, so Pobierz returns null
                        // after passes that only refreshed Standard.
                        lock (_blok) { _stan = s; _wersjaStanu++; }
                    }
                }
                catch (Exception e) { Pliki.Loguj("CzytnikLogu: " + e.Message); }
                // Poll interval: a new line is seen about a quarter of a second after it is
                // written.
                Thread.Sleep(250);
            }
        }

        /// <summary>The newest Power.log in the folder or one level below it (a folder per session).</summary>
        private void Znajdz()
        {
            // Read once, so a change made during the search cannot mix two folder settings.
            string ust = FolderZUstawien;
            // A set folder is the only place searched; otherwise three default locations under the
            // program files folders and local application data are tried.
            var foldery = !string.IsNullOrWhiteSpace(ust) ? new[] { ust.Trim() } : new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Hearthstone", "Logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Hearthstone", "Logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blizzard", "Hearthstone", "Logs") };
            string najnowszy = null; DateTime czas = DateTime.MinValue;
            // Each folder and its direct subfolders are checked, and the Power.log with the latest
            // write time across all of them wins; for example, a session folder written a minute
            // ago beats the parent folder's file from the day before.
            foreach (var f in foldery.Where(Directory.Exists))
                foreach (var d in new[] { f }.Concat(Directory.GetDirectories(f)))
                {
                    string p = Path.Combine(d, "Power.log");
                    if (File.Exists(p) && File.GetLastWriteTimeUtc(p) > czas) { czas = File.GetLastWriteTimeUtc(p); najnowszy = p; }
                }
            // The message names only foldery[0], which is either the set folder or the first
            // default location.
            if (najnowszy == null)
            {
                _komunikat = J.T("Nie widzę logu gry (Power.log) w " + foldery[0] + ". Uruchom grę ponownie albo ustaw FolderLogow w ustawieniach.",
                                 "Cannot find the game log (Power.log) in " + foldery[0] + ". Restart the game or set FolderLogow in the settings.");
                return;
            }
            // The status is cleared as soon as any log is found.
            _komunikat = null;
            // Same file as before: the offset and the current game are kept.
            if (najnowszy == _plik) return;
            Pliki.Loguj("Log gry: " + najnowszy);
            // A different file is read from byte 0 with no game, so its lines are replayed from
            // the start.
            _plik = najnowszy; _pozycja = 0; _g = null;
            // A fresh ParserStandard replaces the old one; TaliaZLogu reads Decks.log next to
            // whatever _plik is when it is called.
            _std = new ParserStandard { TaliaZLogu = TaliaZLogu };
        }

        /// <summary>Reads whole new lines, at most 4 MB at a time; true when it read any.</summary>
        private bool Czytaj()
        {
            byte[] buf; int n;
            // Opened for each call with ReadWrite and Delete sharing, so the game can keep
            // writing, or remove the file, while it is read.
            using (var fs = new FileStream(_plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A shorter file was started anew.
                if (fs.Length < _pozycja) { _pozycja = 0; _g = null; }
                // Nothing new since the last read.
                if (fs.Length == _pozycja) return false;
                fs.Seek(_pozycja, SeekOrigin.Begin);
                // A chunk is capped at 4 << 20 = 4,194,304 bytes; for example, 10 MB of unread log
                // takes three calls.
                buf = new byte[Math.Min(fs.Length - _pozycja, 4 << 20)];
                // Reads until the buffer is full or Read returns 0, so n can be smaller than
                // buf.Length.
                n = 0; int r;
                while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
            }
            // A line still being written waits for its end.
            int k = n > 0 ? Array.LastIndexOf(buf, (byte)'\n', n - 1) : -1;
            // With no newline in the chunk nothing is consumed and the offset stays put, so the
            // partial line is read again in full later.
            if (k < 0) return false;
            // The offset moves only past the last newline. Example: offset 100, 50 bytes read,
            // last newline at index 39, so the new offset is 140 and the 10 bytes after it are
            // read again next time.
            _pozycja += k + 1;
            // The cut falls on a newline byte, which never occurs inside a multi-byte UTF-8
            // character, so no character is split. The trailing newline leaves an empty last item,
            // which Linia ignores, and \r is trimmed for CRLF logs.
            foreach (var l in Encoding.UTF8.GetString(buf, 0, k + 1).Split('\n')) Linia(l.TrimEnd('\r'));
            return true;
        }

        private void Linia(string l)
        {
            // Skips the empty item left after the final newline.
            if (l.Length == 0) return;
            bool ekran = false;
            int i = l.IndexOf("GameState.", StringComparison.Ordinal);
            // Lines without a GameState stamp are tried as PowerTaskList lines; these are marked
            // ekran and reach Gra only through Ekran, though ParserStandard sees them too.
            if (i < 0) { i = l.IndexOf("PowerTaskList.", StringComparison.Ordinal); ekran = true; }
            if (i < 0) return;
            // Example: "D 10:00:00.0 GameState.DebugPrintPower() - CREATE_GAME" gives stempel
            // "GameState.DebugPrintPower()" and tresc "CREATE_GAME"; a line without " - " after
            // the stamp is dropped.
            int j = l.IndexOf(" - ", i, StringComparison.Ordinal);
            if (j < 0) return;
            string stempel = l.Substring(i, j - i), tresc = l.Substring(j + 3).Trim();
            // Only the GameState copy of CREATE_GAME starts a game, not its PowerTaskList echo.
            bool nowaGra = !ekran && stempel == "GameState.DebugPrintPower()" && tresc == "CREATE_GAME";
            // The previous game ends here even when its result came in the same batch.
            if (nowaGra && _g != null) { _standard = _std.Stan(_recznaNazwa, _recznyKod); KoniecGry(_g.Stan()); }
            // ParserStandard sees every stamped line, including those before the first
            // CREATE_GAME; at a new game it runs only after the old game has been closed above.
            _std.Linia(l);
            // The text before the stamp becomes the game's start key, later StanGry.StartGry and
            // part of the history Id.
            if (nowaGra) { _g = new Gra(l.Substring(0, i).Trim()); return; }
            // Lines before any CREATE_GAME go to ParserStandard only.
            if (_g == null) return;
            // Only the DebugPrintPower echoes of PowerTaskList feed the screen-side turn and end.
            if (ekran) { if (stempel == "PowerTaskList.DebugPrintPower()") _g.Ekran(tresc); }
            else _g.Linia(stempel, tresc);
        }

        /// <summary>
        /// Runs after every batch with new lines and again at each CREATE_GAME, so it is called
        /// many times for the same game.
        /// </summary>
        private void KoniecGry(StanGry s)
        {
            // Both history writers drop a game they already have.
            HistoriaStandard.Zapisz(_plik, _standard);
            // Only a finished auto-battler game with a place above 0 and a start key is written,
            // and only once: once _zapisanaGra holds that start key, later calls for the same game
            // return here.
            if (!s.WUstawce || !s.Zakonczona || s.Miejsce <= 0 || s.StartGry == null || s.StartGry == _zapisanaGra) return;
            _zapisanaGra = s.StartGry;
            // The Id joins the log file name with the start key, so the same start text in another
            // session's file counts as a different game.
            Historia.Zapisz(new WpisHistorii { Tryb = s.Duo ? "duo" : "solo", Bohater = s.Bohater ?? "", Miejsce = s.Miejsce, Tury = s.Tura,
                Plemie = s.GlownePlemie ?? "", Id = Path.GetFileName(_plik) + " " + s.StartGry });
        }

        /// <summary>Name and code of the deck the game was started with, from Decks.log next to Power.log.</summary>
        private string[] TaliaZLogu()
        {
            // Decks.log is looked for beside the Power.log being read when the call is made.
            string plik = Path.Combine(Path.GetDirectoryName(_plik), "Decks.log");
            if (!File.Exists(plik)) return null;
            string[] l;
            // ReadWrite sharing lets the game keep the file open for writing while it is read.
            using (var fs = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs, Encoding.UTF8)) l = r.ReadToEnd().Split('\n');
            // Scanned from the end, so the newest "Finding Game With Deck" marker is the one used.
            for (int i = l.Length - 1; i >= 0; i--)
            {
                if (!l[i].Contains("Finding Game With Deck:")) continue;
                string nazwa = null;
                // "I 10:00:00.0 ### Name", "I 10:00:00.0 # Deck ID: 1", then the code.
                for (int j = i + 1; j < l.Length && j < i + 6; j++)
                {
                    // Each line is split at spaces into at most three parts (level, time, rest);
                    // "I 10:00:00.0 ### Name" gives the rest "### Name".
                    var c = l[j].Trim().Split(new[] { ' ' }, 3);
                    // Lines with fewer than three parts give empty text, which matches neither
                    // case below.
                    string t = c.Length == 3 ? c[2].Trim() : "";
                    // "### " marks the deck name, and "# Deck ID: 1" starts with # and is passed
                    // over; the first rest longer than 10 characters that does not start with # is
                    // returned as the code, with the name, or with null when no ### line came
                    // before it.
                    if (t.StartsWith("### ", StringComparison.Ordinal)) nazwa = t.Substring(4).Trim();
                    else if (t.Length > 10 && !t.StartsWith("#", StringComparison.Ordinal)) return new[] { nazwa, t };
                }
                // Only the newest marker counts: when its next five lines hold no code, null is
                // returned without trying older markers.
                return null;
            }
            return null;
        }

        /// <summary>One auto-battler match rebuilt from GameState lines, plus what the screen shows (PowerTaskList).</summary>
        private class Gra
        {
            /// <summary>
            /// One log entity: its id, its card id (empty when unknown) and every tag value as the
            /// text the log wrote.
            /// </summary>
            class Encja { public int Id; public string Karta = ""; public readonly Dictionary<string, string> T = new Dictionary<string, string>(); }

            /// <summary>
            /// Creation lines carry a numeric id; the CardID text can be empty.
            /// </summary>
            static readonly Regex ReFull = new Regex(@"^FULL_ENTITY - Creating ID=(\d+) CardID=(\S*)", RegexOptions.Compiled);
            /// <summary>
            /// Update lines name the entity by a bracket description, a number or a name, which
            /// Rozwiaz turns into an id.
            /// </summary>
            static readonly Regex ReUpdate = new Regex(@"^(?:FULL_ENTITY|SHOW_ENTITY|CHANGE_ENTITY) - Updating (?:Entity=)?(.*?) CardID=(\S*)", RegexOptions.Compiled);
            /// <summary>
            /// TAG_CHANGE and HIDE_ENTITY lines share this form; the greedy Entity group ends at
            /// the last " tag=".
            /// </summary>
            static readonly Regex ReZmiana = new Regex(@"^(?:TAG_CHANGE|HIDE_ENTITY -) Entity=(.*) tag=(\S+) value=(\S*)", RegexOptions.Compiled);
            /// <summary>
            /// Indented tag lines that follow an entity, game or player line.
            /// </summary>
            static readonly Regex ReTag = new Regex(@"^tag=(\S+) value=(\S*)", RegexOptions.Compiled);
            static readonly Regex ReGracz = new Regex(@"^Player EntityID=(\d+) PlayerID=(\d+)", RegexOptions.Compiled);
            static readonly Regex ReImie = new Regex(@"^PlayerID=(\d+), PlayerName=(.*)$", RegexOptions.Compiled);
            /// <summary>
            /// For example, BACON_BEAST_BUFFATKVALUE gives tribe word BEAST and stat ATK.
            /// </summary>
            static readonly Regex ReWzm = new Regex(@"^BACON_([A-Z]+)_BUFF(ATK|HEALTH)VALUE$", RegexOptions.Compiled);

            /// <summary>
            /// Log text before the CREATE_GAME stamp, used as the game's start key.
            /// </summary>
            readonly string _start;
            /// <summary>
            /// GameType from DebugPrintGame; Stan gives an empty state unless it starts with
            /// GT_BATTLEGROUNDS.
            /// </summary>
            string _typ;
            readonly Dictionary<int, Encja> _e = new Dictionary<int, Encja>();
            readonly Dictionary<int, int> _gracze = new Dictionary<int, int>();        // playerId -> entityId
            /// <summary>
            /// playerId to player name, from DebugPrintGame lines.
            /// </summary>
            readonly Dictionary<int, string> _imiona = new Dictionary<int, string>();
            readonly Dictionary<string, string> _nazwy = new Dictionary<string, string>(); // cardId -> name from the log
            /// <summary>
            /// _gameId is 1 until a GameEntity line sets it; _ja is the local playerId, -1 until
            /// the first MULLIGAN option names a player; _biezaca is the entity whose tag lines are
            /// being read, -1 for none.
            /// </summary>
            int _gameId = 1, _ja = -1, _biezaca = -1;
            bool _blok;                 // tag lines of a FULL/SHOW_ENTITY block are pending
            string _wybor;              // ChoiceType of the choice being listed
            /// <summary>
            /// (name, card id) of the local player's options in the current GENERAL choice.
            /// </summary>
            readonly List<KeyValuePair<string, string>> _wyborKart = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Hero options as (name, card id, zone position); the position is 0 when unknown.
            /// </summary>
            readonly List<Tuple<string, string, int>> _opcje = new List<Tuple<string, string, int>>();
            /// <summary>
            /// Turn and end as the PowerTaskList lines show them, set only by Ekran.
            /// </summary>
            int _turaEkranu; bool _koniecEkranu;
            /// <summary>
            /// Ids of entities seen in the other side's play zone during a recruit turn, which make
            /// up the tavern pool.
            /// </summary>
            readonly HashSet<int> _zKarczmy = new HashSet<int>();
            /// <summary>
            /// Keys already passed to Karty.Ucz, so each distinct combination is sent only once.
            /// </summary>
            readonly HashSet<string> _nauczone = new HashSet<string>();
            /// <summary>
            /// Snapshots of the current round's battles; a new list is made at the first attack
            /// after an even TURN.
            /// </summary>
            List<MigawkaWalki> _bitwy = new List<MigawkaWalki>();
            /// <summary>
            /// The latest combat snapshot for each opponent hero card id.
            /// </summary>
            readonly Dictionary<string, MigawkaWalki> _planszeRywali = new Dictionary<string, MigawkaWalki>();
            /// <summary>
            /// _walka is the snapshot of the combat in progress and _kluczWalki its hero pair;
            /// _nowaRunda is set at an even TURN and used up at the next new snapshot.
            /// </summary>
            MigawkaWalki _walka; string _kluczWalki; bool _nowaRunda;
            /// <summary>
            /// Local hero card id, taken only outside combat.
            /// </summary>
            string _mojaKarta;

            public Gra(string start) { _start = start; }

            /// <summary>
            /// Creates entities on demand, so looking up an unknown id adds an empty entity.
            /// </summary>
            Encja E(int id) { if (!_e.TryGetValue(id, out var e)) _e[id] = e = new Encja { Id = id }; return e; }
            static string T(Encja e, string tag) { return e != null && e.T.TryGetValue(tag, out var v) ? v : null; }
            /// <summary>
            /// A missing or non-numeric tag reads as 0.
            /// </summary>
            static int N(Encja e, string tag) { return int.TryParse(T(e, tag), out int v) ? v : 0; }
            Encja Gracz(int pid) { return _gracze.TryGetValue(pid, out int id) ? E(id) : null; }
            /// <summary>
            /// The first playerId other than _ja, or -1 when there is none.
            /// </summary>
            int Rywal() { foreach (int p in _gracze.Keys) if (p != _ja) return p; return -1; }
            /// <summary>
            /// The TURN tag of the game entity, or 0 before it is set.
            /// </summary>
            int Tura => N(E(_gameId), "TURN");
            /// <summary>
            /// The name comes from the log first, then Karty, and finally the card id itself.
            /// </summary>
            string Nazwa(string karta) { return karta == null ? null : _nazwy.TryGetValue(karta, out var n) ? n : Karty.Nazwa(karta) ?? karta; }
            /// <summary>
            /// Strips a trailing _G: "X_G" becomes "X".
            /// </summary>
            static string Baza(string karta) { return karta.EndsWith("_G", StringComparison.Ordinal) ? karta.Substring(0, karta.Length - 2) : karta; }
            /// <summary>
            /// Example: HEALTH 30, ARMOR 5, DAMAGE 12 gives 23.
            /// </summary>
            static int Zycie(Encja h) { return N(h, "HEALTH") + N(h, "ARMOR") - N(h, "DAMAGE"); }
            /// <summary>
            /// 0 when the cap flag is "0"; otherwise the cap tag's value, which is 0 when missing.
            /// </summary>
            int Limit() { return T(E(_gameId), "BACON_COMBAT_DAMAGE_CAP_ENABLED") == "0" ? 0 : N(E(_gameId), "BACON_COMBAT_DAMAGE_CAP"); }
            /// <summary>
            /// The entity's own CARDRACE is used first, then Karty's tribes for its card.
            /// </summary>
            static string[] Rasy(Encja e) { var p = LogParser.Plemie(T(e, "CARDRACE")); return p != null ? new[] { p } : Karty.Plemiona(e.Karta); }

            /// <summary>"[entityName=X id=5 zone=HAND zonePos=1 cardId=Y player=2]", a number, GameEntity or a player name.</summary>
            int Rozwiaz(string odw, out Dictionary<string, string> pola)
            {
                // pola stays null for the forms without brackets.
                pola = null;
                odw = odw.Trim();
                if (odw.StartsWith("[", StringComparison.Ordinal))
                {
                    pola = new Dictionary<string, string>();
                    // Each value runs up to the next " word=" or the closing ], so values with
                    // spaces, such as entityName, stay whole.
                    foreach (Match m in Regex.Matches(odw, @"(\w+)=(.*?)(?= \w+=|\]$)")) pola[m.Groups[1].Value] = m.Groups[2].Value;
                    // A description without a numeric id resolves to -1.
                    if (!pola.TryGetValue("id", out var s) || !int.TryParse(s, out int id)) return -1;
                    if (pola.TryGetValue("cardId", out var k) && k.Length > 0)
                    {
                        // Only fills an empty card id here; the Updating and creation lines in
                        // Power overwrite it.
                        if (E(id).Karta.Length == 0) E(id).Karta = k;
                        // Names beginning with UNKNOWN are not stored.
                        if (pola.TryGetValue("entityName", out var n) && n.Length > 0 && !n.StartsWith("UNKNOWN", StringComparison.Ordinal)) _nazwy[k] = n;
                    }
                    return id;
                }
                if (int.TryParse(odw, out int nr)) return nr;
                if (odw == "GameEntity") return _gameId;
                // Player names go through _imiona to the player's entity; -1 when the name or
                // player is unknown.
                foreach (var kv in _imiona) if (kv.Value == odw && _gracze.ContainsKey(kv.Key)) return _gracze[kv.Key];
                return -1;
            }
            int Rozwiaz(string odw) { return Rozwiaz(odw, out _); }

            public void Linia(string stempel, string tresc)
            {
                // Power lines carry the entity and tag stream.
                if (stempel == "GameState.DebugPrintPower()") { Power(tresc); return; }
                if (stempel == "GameState.DebugPrintGame()")
                {
                    // "GameType=" is 9 characters long, so the rest is the type.
                    if (tresc.StartsWith("GameType=", StringComparison.Ordinal)) _typ = tresc.Substring(9).Trim();
                    var m = ReImie.Match(tresc);
                    if (m.Success) _imiona[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value.Trim();
                }
                else if (stempel == "GameState.DebugPrintEntityChoices()")
                {
                    if (tresc.StartsWith("id=", StringComparison.Ordinal))
                    {
                        // A new choice header: a GENERAL choice starts its option list again, and
                        // other types leave the list as it is; the list is also cleared when
                        // choices are sent or reported chosen.
                        var m = Regex.Match(tresc, @"ChoiceType=(\S+)");
                        _wybor = m.Success ? m.Groups[1].Value : null;
                        if (_wybor == "GENERAL") _wyborKart.Clear();
                        return;
                    }
                    // Option lines look like "Entities[0]=[...]"; the text after "]=" is resolved.
                    int z = tresc.IndexOf("]=", StringComparison.Ordinal);
                    if (!tresc.StartsWith("Entities[", StringComparison.Ordinal) || z < 0) return;
                    int id = Rozwiaz(tresc.Substring(z + 2), out var p);
                    // Options whose description has no cardId are skipped.
                    if (id < 0 || p == null || !p.TryGetValue("cardId", out var karta)) return;
                    p.TryGetValue("player", out var gracz);
                    // The hero pick is the local player's mulligan; only that player sees card ids.
                    if (_wybor == "MULLIGAN")
                    {
                        // _ja is learned from the first MULLIGAN option that names a player.
                        if (_ja < 0 && gracz != null) _ja = int.Parse(gracz);
                        // Options of any other player are ignored.
                        if (gracz != _ja.ToString()) return;
                        // A card already listed is not added twice.
                        if (_opcje.Any(o => o.Item2 == karta)) return;
                        // The position comes from zonePos in the line, else from the ZONE_POSITION
                        // tag, else 0.
                        int poz = p.TryGetValue("zonePos", out var zp) && int.TryParse(zp, out int v) ? v : N(E(id), "ZONE_POSITION");
                        _opcje.Add(Tuple.Create(Nazwa(karta), karta, poz));
                    }
                    else if (_wybor == "GENERAL" && gracz == _ja.ToString()) _wyborKart.Add(new KeyValuePair<string, string>(Nazwa(karta), karta));
                }
                else if (stempel == "GameState.SendChoices()" || stempel == "GameState.DebugPrintEntitiesChosen()") _wyborKart.Clear();
            }

            /// <summary>What is drawn lags behind GameState: the turn and the end as the screen shows them.</summary>
            public void Ekran(string tresc)
            {
                // TURN counts only on the game entity; STATE COMPLETE on any entity, or a
                // finishing PLAYSTATE on the local player's entity, marks the end, and once set it
                // stays set for this Gra.
                var m = ReZmiana.Match(tresc);
                if (!m.Success) return;
                string tag = m.Groups[2].Value, v = m.Groups[3].Value;
                if (tag == "TURN" && Rozwiaz(m.Groups[1].Value) == _gameId) int.TryParse(v, out _turaEkranu);
                else if (tag == "STATE" && v == "COMPLETE") _koniecEkranu = true;
                else if (tag == "PLAYSTATE" && Koniec(v) && _gracze.TryGetValue(_ja, out int ja) && Rozwiaz(m.Groups[1].Value) == ja) _koniecEkranu = true;
            }

            /// <summary>
            /// The four PLAYSTATE values that mean a player is out.
            /// </summary>
            static bool Koniec(string playstate) { return playstate == "WON" || playstate == "LOST" || playstate == "CONCEDED" || playstate == "TIED"; }

            void Power(string tresc)
            {
                Match m;
                // Tag lines belong to the entity opened by the last creation, update, player or
                // GameEntity line.
                if (tresc.StartsWith("tag=", StringComparison.Ordinal))
                {
                    m = ReTag.Match(tresc);
                    if (_biezaca >= 0 && m.Success) Ustaw(_biezaca, m.Groups[1].Value, m.Groups[2].Value);
                    return;
                }
                // Any other line closes the open block: its entity is checked for the tavern now
                // that all its tags are in.
                if (_blok && _biezaca >= 0) Zauwaz(E(_biezaca));
                _blok = false; _biezaca = -1;
                if ((m = ReZmiana.Match(tresc)).Success)
                {
                    // Changes to entities that cannot be resolved are dropped.
                    int id = Rozwiaz(m.Groups[1].Value);
                    if (id >= 0) Ustaw(id, m.Groups[2].Value, m.Groups[3].Value);
                }
                else if (tresc.StartsWith("BLOCK_START BlockType=ATTACK", StringComparison.Ordinal)) Atak();
                else if ((m = ReFull.Match(tresc)).Success)
                {
                    // The card id is set only when the line gives one.
                    _biezaca = int.Parse(m.Groups[1].Value); _blok = true;
                    if (m.Groups[2].Value.Length > 0) E(_biezaca).Karta = m.Groups[2].Value;
                }
                else if ((m = ReUpdate.Match(tresc)).Success)
                {
                    // _biezaca can be -1 here, and the block's tag lines are then ignored.
                    _biezaca = Rozwiaz(m.Groups[1].Value); _blok = true;
                    if (_biezaca >= 0 && m.Groups[2].Value.Length > 0) E(_biezaca).Karta = m.Groups[2].Value;
                }
                else if ((m = ReGracz.Match(tresc)).Success)
                {
                    // A player line is not a block, so its tag lines go through Ustaw with _blok
                    // false.
                    _biezaca = int.Parse(m.Groups[1].Value);
                    _gracze[int.Parse(m.Groups[2].Value)] = _biezaca;
                }
                else if ((m = Regex.Match(tresc, @"^GameEntity EntityID=(\d+)")).Success) _biezaca = _gameId = int.Parse(m.Groups[1].Value);
            }

            void Ustaw(int id, string tag, string v)
            {
                var e = E(id);
                // Every value is kept as text; the last write of a tag wins.
                e.T[tag] = v;
                if (id == _gameId && tag == "TURN")
                {
                    // An even turn is combat: its first attack opens a new round of battles.
                    _walka = null;
                    // Tura reads the value just stored: TURN 4 sets _nowaRunda, and TURN 5 only
                    // clears _walka.
                    if (Tura % 2 == 0) _nowaRunda = true;
                }
                // Outside a block a ZONE or CONTROLLER change checks the entity at once; inside a
                // block the check waits until the block closes.
                if (!_blok && (tag == "ZONE" || tag == "CONTROLLER")) Zauwaz(e);
            }

            /// <summary>Remembers what stood in the tavern during a recruit turn (the other player's side).</summary>
            void Zauwaz(Encja e)
            {
                int c = N(e, "CONTROLLER");
                string typ = T(e, "CARDTYPE");
                // Odd turn means recruit: a minion or spell in PLAY whose controller is set and is
                // not the local player counts as tavern stock. Example: turn 3, CONTROLLER 11 with
                // _ja 5 adds the entity.
                if (Tura % 2 == 1 && c > 0 && c != _ja && T(e, "ZONE") == "PLAY" && (typ == "MINION" || typ == "BATTLEGROUND_SPELL")) _zKarczmy.Add(e.Id);
            }

            List<Encja> Strefa(int pid, string strefa, params string[] typy)
            {
                // Only entities with a card id are listed, ordered by ZONE_POSITION.
                return _e.Values.Where(x => N(x, "CONTROLLER") == pid && T(x, "ZONE") == strefa && x.Karta.Length > 0 && typy.Contains(T(x, "CARDTYPE")))
                    .OrderBy(x => N(x, "ZONE_POSITION")).ToList();
            }

            List<StronnikSym> Plansza(int pid)
            {
                // Health is HEALTH minus DAMAGE; each keyword is any nonzero tag, and venom comes
                // from either VENOMOUS or POISONOUS.
                return Strefa(pid, "PLAY", "MINION").Select(x => new StronnikSym
                {
                    Karta = x.Karta, Atak = N(x, "ATK"), Zdrowie = N(x, "HEALTH") - N(x, "DAMAGE"), Pozycja = N(x, "ZONE_POSITION"),
                    Tarcza = N(x, "DIVINE_SHIELD") > 0, Prowokacja = N(x, "TAUNT") > 0, Odrodzenie = N(x, "REBORN") > 0,
                    Jad = N(x, "VENOMOUS") > 0 || N(x, "POISONOUS") > 0, Szal = N(x, "WINDFURY") > 0
                }).ToList();
            }

            /// <summary>Both boards are taken at the first attack of each combat (in duo the partner fights too).</summary>
            void Atak()
            {
                int rywal = Rywal();
                var ja = Gracz(_ja); var on = Gracz(rywal);
                // Attacks count only on even (combat) turns, and only once both players' entities
                // are known.
                if (Tura % 2 != 0 || ja == null || on == null) return;
                // The key is the pair of hero entity ids, so a different pair in the same combat
                // turn opens another snapshot.
                string klucz = T(ja, "HERO_ENTITY") + "/" + T(on, "HERO_ENTITY");
                if (_walka == null || klucz != _kluczWalki)
                {
                    _kluczWalki = klucz;
                    var nh = E(N(ja, "HERO_ENTITY")); var ih = E(N(on, "HERO_ENTITY"));
                    _walka = new MigawkaWalki
                    {
                        Tura = (Tura + 1) / 2, Walka = true, Rywal = Nazwa(ih.Karta), NaszBohater = Nazwa(nh.Karta),
                        NaszeZycie = Zycie(nh), IchZycie = Zycie(ih), LimitObrazen = Limit(),
                        NaszPoziom = N(nh, "PLAYER_TECH_LEVEL") > 0 ? N(nh, "PLAYER_TECH_LEVEL") : N(ja, "PLAYER_TECH_LEVEL"), IchPoziom = N(ih, "PLAYER_TECH_LEVEL"),
                        Nasi = Plansza(_ja), Ich = Plansza(rywal)
                    };
                    // The first snapshot after an even TURN replaces the round list, so copies
                    // taken earlier keep the previous round.
                    if (_nowaRunda) { _bitwy = new List<MigawkaWalki>(); _nowaRunda = false; }
                    _bitwy.Add(_walka);
                    // Stored under the opponent hero's card id, replacing an older board of that
                    // hero.
                    if (ih.Karta.Length > 0) _planszeRywali[ih.Karta] = _walka;
                }
                // Counts the attacks within this snapshot.
                _walka.Ataki++;
            }

            /// <summary>Latest hero entity of the lobby player with this id (PLAYER_ID tag).</summary>
            Encja Bohater(Func<Encja, bool> warunek)
            {
                // The newest entity, with the highest Id, wins.
                return _e.Values.Where(x => T(x, "CARDTYPE") == "HERO" && warunek(x)).OrderBy(x => x.Id).LastOrDefault();
            }

            public StanGry Stan()
            {
                var s = new StanGry();
                // Any other game type gives a blank state.
                if (_typ == null || !_typ.StartsWith("GT_BATTLEGROUNDS", StringComparison.Ordinal)) return s;
                s.WUstawce = true; s.Duo = _typ.Contains("DUO"); s.StartGry = _start;
                var g = E(_gameId); var ja = Gracz(_ja); int rywal = Rywal();
                int tura = Tura;
                s.TurnLog = tura; s.TurnNaEkranie = _turaEkranu; s.KoniecNaEkranie = _koniecEkranu;
                // Lists and dictionaries are copied, so later lines do not change a state already
                // handed out.
                s.Wybor = new List<KeyValuePair<string, string>>(_wyborKart);
                // On-screen order when every option has a position.
                s.OpcjeWKolejnosci = _opcje.Count > 0 && _opcje.All(o => o.Item3 > 0);
                s.OpcjeBohatera = (s.OpcjeWKolejnosci ? _opcje.OrderBy(o => o.Item3).ToList() : _opcje)
                    .Select(o => new KeyValuePair<string, string>(o.Item1, o.Item2)).ToList();
                s.Bitwy = new List<MigawkaWalki>(_bitwy);
                s.PlanszeRywali = new Dictionary<string, MigawkaWalki>(_planszeRywali);
                // The last entity block of a batch may still wait for its closing line.
                if (_blok && _biezaca >= 0) Zauwaz(E(_biezaca));
                // Runs even before the local player is known.
                Widziane(s);
                // Without the local player only lobby-wide data is filled.
                if (ja == null) return s;

                string mul = T(ja, "MULLIGAN_STATE");
                // While MULLIGAN_STATE exists and is not DONE, the round is 0; otherwise the round
                // is (log turn + 1) / 2, so log turn 7 gives round 4.
                s.Tura = mul != null && mul != "DONE" ? 0 : (tura + 1) / 2;
                // Combat is an even log turn above 0.
                s.Walka = tura > 0 && tura % 2 == 0;
                // The game counts as over when our player's PLAYSTATE is final or the game entity
                // is COMPLETE.
                s.Zakonczona = Koniec(T(ja, "PLAYSTATE")) || T(g, "STATE") == "COMPLETE";
                var heroE = E(N(ja, "HERO_ENTITY"));
                // Our own hero is read outside combat; in duo combat the partner may stand on our side.
                if (!s.Walka && s.Tura > 0 && heroE.Karta.Length > 0) _mojaKarta = heroE.Karta;
                // When the hero on our player entity is now a different card, the newest HERO
                // entity with our remembered card is used instead, falling back to heroE.
                if (_mojaKarta != null && heroE.Karta != _mojaKarta) heroE = Bohater(x => x.Karta == _mojaKarta) ?? heroE;
                s.Bohater = _mojaKarta != null ? Nazwa(_mojaKarta) : null;
                // Health counts as known only when the hero has a HEALTH tag.
                s.ZnamZycie = T(heroE, "HEALTH") != null;
                s.Zycie = Zycie(heroE);
                s.Poziom = N(ja, "PLAYER_TECH_LEVEL") > 0 ? N(ja, "PLAYER_TECH_LEVEL") : N(heroE, "PLAYER_TECH_LEVEL");
                // Gold is RESOURCES + TEMP_RESOURCES - RESOURCES_USED, floored at 0 (7 + 1 - 10
                // gives 0); it is left unset while there is no RESOURCES tag.
                if (T(ja, "RESOURCES") != null) s.Zloto = Math.Max(0, N(ja, "RESOURCES") + N(ja, "TEMP_RESOURCES") - N(ja, "RESOURCES_USED"));
                foreach (var x in _e.Values.Where(x => N(x, "CONTROLLER") == _ja && T(x, "ZONE") == "PLAY"))
                {
                    // The tavern upgrade card in our play zone gives its current COST.
                    if (x.Karta.StartsWith("TB_BaconShopTechUp", StringComparison.Ordinal)) s.KosztUlepszenia = N(x, "COST");
                    // A hero power that is not exhausted and costs no more than our gold counts as
                    // usable.
                    if (T(x, "CARDTYPE") == "HERO_POWER" && N(x, "EXHAUSTED") == 0 && s.Zloto >= N(x, "COST")) s.MocDoUzycia = true;
                }

                s.NaszaPlansza = Plansza(_ja);
                var reka = Strefa(_ja, "HAND", "MINION", "BATTLEGROUND_SPELL", "SPELL");
                s.MojaReka = reka.Select(x => x.Karta).ToList();
                // Both the exact card id and its base id are added for each card in hand and on
                // the board.
                foreach (var k in s.MojaReka.Concat(s.NaszaPlansza.Select(x => x.Karta))) { s.MojeKarty.Add(k); s.MojeKarty.Add(Baza(k)); }
                var moje = Strefa(_ja, "PLAY", "MINION").Concat(reka).Where(x => T(x, "CARDTYPE") == "MINION").ToList();
                // Pairs are non-golden minions (no _G, PREMIUM 0) in play and hand whose card id
                // appears exactly twice; the count given is always 2.
                s.Pary = moje.Where(x => !x.Karta.EndsWith("_G", StringComparison.Ordinal) && N(x, "PREMIUM") == 0).GroupBy(x => x.Karta)
                    .Where(gr => gr.Count() == 2).Select(gr => new KeyValuePair<string, int>(Karty.Nazwa(gr.Key) ?? Nazwa(gr.Key), 2)).ToList();
                // With a minimum of 1, any board with a tribe gives a list.
                s.Plansza = Tally(s.NaszaPlansza, 1);
                // Outside combat, the other side's play zone is the tavern offer.
                if (!s.Walka && rywal > 0)
                {
                    foreach (var x in Strefa(rywal, "PLAY", "MINION", "BATTLEGROUND_SPELL"))
                    {
                        s.Karczma.Add(new KeyValuePair<int, string>(N(x, "ZONE_POSITION"), x.Karta));
                        if (T(x, "CARDTYPE") == "BATTLEGROUND_SPELL") s.CzaryKarczmy.Add(x.Karta);
                    }
                    s.KarczmaStronniki = Plansza(rywal);
                }
                foreach (var kv in ja.T)
                {
                    var m = ReWzm.Match(kv.Key); string p;
                    if (!m.Success || (p = LogParser.Plemie(m.Groups[1].Value)) == null) continue;
                    if (!s.Wzmocnienia.ContainsKey(p)) s.Wzmocnienia[p] = new int[2];
                    // Index 0 holds ATK and 1 HEALTH; a value that fails to parse is stored as 0,
                    // and tribe words that are not known were skipped above.
                    int.TryParse(kv.Value, out s.Wzmocnienia[p][m.Groups[2].Value == "ATK" ? 0 : 1]);
                }

                // Leaderboard: one row per lobby player, from the newest copy of their hero.
                foreach (var h in _e.Values.Where(x => T(x, "CARDTYPE") == "HERO" && N(x, "PLAYER_LEADERBOARD_PLACE") > 0)
                    .GroupBy(x => T(x, "PLAYER_ID") ?? x.Karta).Select(gr => gr.OrderBy(x => x.Id).Last()).OrderBy(x => N(x, "PLAYER_LEADERBOARD_PLACE")))
                    s.Tablica.Add(new WpisTablicy { Miejsce = N(h, "PLAYER_LEADERBOARD_PLACE"), Karta = h.Karta, Nazwa = Nazwa(h.Karta), Ja = h.Karta == _mojaKarta, Poziom = N(h, "PLAYER_TECH_LEVEL") });
                // Place is 0 when our hero is not on the leaderboard; each lobby player appears
                // once, grouped by PLAYER_ID or by card.
                s.Miejsce = s.Tablica.Where(w => w.Ja).Select(w => w.Miejsce).FirstOrDefault();
                // Each opponent's last seen board is reported with its top tribe, which needs at
                // least 3 minions.
                foreach (var kv in _planszeRywali.Where(kv => kv.Key != _mojaKarta))
                {
                    var t = Tally(kv.Value.Ich, 3);
                    s.Rywale.Add(new Rywal { Nazwa = Nazwa(kv.Key), GlownePlemie = t.Count > 0 ? t[0].Key : null, Ile = t.Count > 0 ? t[0].Value : 0 });
                }

                // The coming opponent's board as last seen, against ours now.
                int nastepny = N(ja, "NEXT_OPPONENT_PLAYER_ID");
                // The next opponent's hero is the newest HERO entity with that PLAYER_ID, and only
                // outside combat.
                var nh = !s.Walka && nastepny > 0 ? Bohater(x => N(x, "PLAYER_ID") == nastepny) : null;
                // StaraPlansza is the number of rounds since that board was seen: round 6 now with
                // a snapshot from round 4 gives 2; health and tier fall back to the snapshot when
                // the hero lacks them.
                if (nh != null && _planszeRywali.TryGetValue(nh.Karta, out var st) && st.Ich.Count > 0)
                    s.PrzedWalka = new MigawkaWalki
                    {
                        Tura = s.Tura, Rywal = Nazwa(nh.Karta), Nasi = s.NaszaPlansza.Select(x => x.Kopia()).ToList(), Ich = st.Ich.Select(x => x.Kopia()).ToList(),
                        NaszPoziom = s.Poziom, IchPoziom = N(nh, "PLAYER_TECH_LEVEL") > 0 ? N(nh, "PLAYER_TECH_LEVEL") : st.IchPoziom,
                        NaszeZycie = s.ZnamZycie ? s.Zycie : 0, IchZycie = T(nh, "HEALTH") != null ? Zycie(nh) : st.IchZycie,
                        LimitObrazen = Limit(), StaraPlansza = s.Tura - st.Tura
                    };
                return s;
            }

            /// <summary>Tribe counts of a board, largest first; only the first entry must reach the minimum.</summary>
            static List<KeyValuePair<string, int>> Tally(List<StronnikSym> plansza, int min)
            {
                // Each minion counts once per tribe, ignoring ALL, and the base id is tried when
                // the card id has no tribes. Example: tribes B, B, M with a minimum of 3 gives an
                // empty list, because B reaches only 2.
                var l = plansza.SelectMany(x => (Karty.Plemiona(x.Karta) ?? Karty.Plemiona(Baza(x.Karta)) ?? new string[0]).Where(p => p != "ALL").Distinct())
                    .GroupBy(p => p).Select(gr => new KeyValuePair<string, int>(gr.Key, gr.Count()))
                    .OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).ToList();
                // Ties are ordered by tribe id, so the first entry is stable between calls.
                return l.Count > 0 && l[0].Value >= min ? l : new List<KeyValuePair<string, int>>();
            }

            /// <summary>Teaches Karty what the log shows about minions and collects the tavern's pool and tribes.</summary>
            void Widziane(StanGry s)
            {
                // A sorted set, so the tribe list comes out in ordinal order without duplicates.
                var plemiona = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var x in _e.Values.Where(x => x.Karta.Length > 0 && T(x, "CARDTYPE") == "MINION"))
                {
                    string[] rasy = Rasy(x);
                    _nazwy.TryGetValue(x.Karta, out var nazwa);
                    int poziom = N(x, "TECH_LEVEL");
                    // The key joins card, name, tribes and tier, so Karty.Ucz is called again only
                    // when one of them changes.
                    if (_nauczone.Add(x.Karta + "|" + nazwa + "|" + (rasy != null ? string.Join(",", rasy) : "") + "|" + poziom)) Karty.Ucz(x.Karta, nazwa, rasy, poziom);
                    s.WidzianeKarty[x.Karta] = new KeyValuePair<string, string>(nazwa ?? Karty.Nazwa(x.Karta), rasy != null ? string.Join(",", rasy) : null);
                    // Only entities seen in the tavern go into the pool.
                    if (!_zKarczmy.Contains(x.Id)) continue;
                    // The base id makes a golden copy count as its normal card.
                    s.KartyWPuli.Add(Baza(x.Karta));
                    if (rasy != null) foreach (var p in rasy) if (p != "ALL") plemiona.Add(p);
                }
                s.PlemionaWGrze = plemiona.ToList();
            }
        }
    }
}
