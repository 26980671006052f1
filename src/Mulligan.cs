/*
 * Keeps three separate pieces of helper logic that share only the logging, folder and download
 * helpers: mulligan statistics per deck archetype, auto-battler item and card placement ratings,
 * and a feedback prompt. Mulligan data lives in memory per format. Archetypy returns what is
 * cached and starts a background Pobierz when data is missing or over 12 hours old, and Dopasuj
 * and Rada build on that result to pick an archetype and judge one card. Ratings are cached both
 * in memory and in JSON files: Odswiez loads the files and refreshes stale ones on a background
 * thread, and the lookups read the in-memory maps under one lock. Opinie records in a text file
 * which game-count threshold last triggered the prompt, shows a WPF window, and posts the answer
 * to the server off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace TrenerUstawki
{
  // Mulligan wg archetypow talii: statystyki kart na starcie meczu pobrane z sieci,
  // podzielone na warianty monety (play/coin). Z kart talii odgadujemy archetyp
  // i doradzamy, co warto zostawic na rece.

  // jedna karta w danych startu meczu dla jednego wariantu monety (play albo coin)
  public class StatKartyStart
  {
    public double WTalii;        // ile razy karta byla w talii startowej
    public double NaRece;        // ile razy wpadla na reke po mulliganie
    public double NaReceWygrane; // ile razy wpadla na reke w meczach wygranych
    public double PrzedMulliganem;// ile razy wpadla na reke przed mulliganem
    public double Zostawione;    // z tego ile razy ja zostawiono
  }

  // statystyki jednego archetypu talii dla formatu (Standard/Wild/...), z wariantami play/coin i winrate'em
  public class ArchetypStart
  {
    public int Id;
    public string Nazwa;
    public string Klasa;
    public int Gry; // laczna liczba gier tego archetypu w formacie
    // karty startu: wariant ("play" = pierwszy ruch, "coin" = z moneta) -> kardId -> statystyki
    public Dictionary<string, Dictionary<string, StatKartyStart>> Karty = new Dictionary<string, Dictionary<string, StatKartyStart>>();
    /// <summary>
    /// Keyed by the same variant names as Karty; holds the variant's overall winrate, which Rada
    /// subtracts from the card's in-hand win ratio.
    /// </summary>
    public Dictionary<string, double> Winrate = new Dictionary<string, double>();
    /// <summary>
    /// Games per variant; Dopasuj sums these values and, when a "play" entry exists, divides card
    /// counts by it.
    /// </summary>
    public Dictionary<string, int> GryStrony = new Dictionary<string, int>();
  }

  /// <summary>
  /// Result of Rada for one card; it is built only when the card has at least 30 post-mulligan
  /// appearances, so Probka is always 30 or more.
  /// </summary>
  public class RadaStart
  {
    public bool Zostaw;    // true = warto zostawic
    public double Wplyw;    // o ile winrate z ta karta na rece odbiega od sredniego winrate'u; ujemne = szkodzi
    public double Zostawiane;// jaki odsetek razy ja zostawiano w mulliganie
    public int Probka;   // ile razy karta byla na rece po mulliganie w tym archetypie
  }

  /// <summary>
  /// Static per-format cache; every access to the three dictionaries below goes through
  /// lock(_dane), which the background download thread also takes.
  /// </summary>
  public static class MulliganDane
  {
    // statystyki mulliganu per archetyp talii z ostatnich 7 dni (format w {0}: standard/wild/twist)
    private const string Adres = "https://static.zerotoheroes.com/api/constructed/stats/archetypes/{0}/all/past-7/overview-from-hourly.gz.json";

    /// <summary>
    /// Maps the game's format constant to the path segment; a null format counts as standard, and
    /// any unknown value yields null, which makes Archetypy return null without starting a
    /// download.
    /// </summary>
    static string Format(string ft)
    {
      switch (ft)
      {
        case "FT_WILD": return "wild";
        case null:
        case "FT_STANDARD": return "standard";
        case "FT_TWIST": return "twist";
        default: return null;
      }
    }

    /// <summary>
    /// Format segment to archetypes from the last successful download; the list can be empty when
    /// the download parsed but no archetype passed the filters.
    /// </summary>
    static readonly Dictionary<string, List<ArchetypStart>> _dane = new Dictionary<string, List<ArchetypStart>>();
    /// <summary>
    /// Time of the last download attempt or success per format; Archetypy stamps it when starting a
    /// thread, so repeated calls within 12 hours start no other download.
    /// </summary>
    static readonly Dictionary<string, DateTime> _kiedy = new Dictionary<string, DateTime>();
    /// <summary>
    /// Formats with a download thread running; blocks a second thread for the same format even
    /// after _kiedy ages past 12 hours.
    /// </summary>
    static readonly HashSet<string> _pobieram = new HashSet<string>();

    // archetypy dla danego formatu ("FT_STANDARD"/"FT_WILD"/...); nic/pusta lista = jeszcze nie mamy, pobierzemy w tle
    public static List<ArchetypStart> Archetypy(string formatGry)
    {
      var fmt = Format(formatGry);
      if (fmt == null) return null;
      lock (_dane)
      {
        List<ArchetypStart> d;
        var jest = _dane.TryGetValue(fmt, out d);
        DateTime kiedy;
        // Stale when no timestamp exists or it is over 12 hours old; with no timestamp kiedy stays
        // DateTime.MinValue, so the elapsed-hours test below is also true.
        bool trzebaPobrac = !_kiedy.TryGetValue(fmt, out kiedy) || (DateTime.Now - kiedy).TotalHours > 12;
        if (trzebaPobrac && !_pobieram.Contains(fmt))
        {
          if (!jest || (DateTime.Now - kiedy).TotalHours > 12)
          {
            _pobieram.Add(fmt);
            // Stamped before the thread starts so the staleness check fails for callers in the
            // meantime; Pobierz overwrites it on success or failure.
            _kiedy[fmt] = DateTime.Now;
            new Thread(() => Pobierz(fmt)) { IsBackground = true }.Start();
          }
        }
        // The cached list is returned even while a refresh runs; null means nothing has arrived
        // yet, so callers must handle null on first use.
        return jest ? d : null;
      }
    }

    /// <summary>
    /// Converts a deserialised JSON number to double: int, decimal and double are cast directly,
    /// anything else such as a long or a string goes through invariant-culture parsing, and a value
    /// that fails to parse becomes 0.
    /// </summary>
    static double D(object o)
    {
      if (o == null) return 0;
      if (o is int) return (int)o;
      if (o is decimal) return (double)(decimal)o;
      if (o is double) return (double)o;
      double v; double.TryParse(o.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
      return v;
    }

    static void Pobierz(string f)
    {
      try
      {
        // Any exception here or during parsing falls to the catch below and leaves the old list in
        // _dane untouched.
        var s = Bohaterowie.Pobierz(string.Format(Adres, f));
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        var root = js.DeserializeObject(s) as Dictionary<string, object>;
        object stats;
        // A missing or non-array archetypeStats aborts the whole download instead of storing an
        // empty list.
        if (root == null || !root.TryGetValue("archetypeStats", out stats) || !(stats is object[])) throw new FormatException("brak archetypeStats");
        var wynik = new List<ArchetypStart>();
        foreach (var o in (object[])stats)
        {
          var d = o as Dictionary<string, object>;
          if (d == null) continue;
          // Missing fields default to 0 or an empty string; the hero class is upper-cased and
          // Dopasuj compares it with plain equality, so the caller's class must be upper case too.
          var a = new ArchetypStart
          {
            Id = (int)D(d.ContainsKey("id") ? d["id"] : null),
            Nazwa = d.ContainsKey("name") && d["name"] != null ? d["name"].ToString() : "",
            Klasa = d.ContainsKey("heroCardClass") && d["heroCardClass"] != null ? d["heroCardClass"].ToString().ToUpperInvariant() : "",
            Gry = (int)D(d.ContainsKey("totalGames") ? d["totalGames"] : null),
          };
          object coins;
          if (d.TryGetValue("coinPlayInfo", out coins) && coins is object[])
          {
            foreach (var ci in (object[])coins)
            {
              var c = ci as Dictionary<string, object>;
              if (c == null || !c.ContainsKey("coinPlay")) continue;
              var wariant = c["coinPlay"].ToString(); // "play" albo "coin"
              // A repeated coinPlay value overwrites the earlier entry in Winrate, GryStrony and
              // Karty.
              a.Winrate[wariant] = D(c.ContainsKey("winrate") ? c["winrate"] : null);
              a.GryStrony[wariant] = (int)D(c.ContainsKey("totalGames") ? c["totalGames"] : null);
              var karty = new Dictionary<string, StatKartyStart>();
              object cards;
              if (c.TryGetValue("cardsData", out cards) && cards is object[])
              {
                foreach (var kc in (object[])cards)
                {
                  var k = kc as Dictionary<string, object>;
                  // Card entries without a cardId are dropped; a repeated cardId keeps the last
                  // entry.
                  if (k == null || !k.ContainsKey("cardId") || k["cardId"] == null) continue;
                  karty[k["cardId"].ToString()] = new StatKartyStart
                  {
                    WTalii = D(k.ContainsKey("inStartingDeck") ? k["inStartingDeck"] : null),
                    NaRece = D(k.ContainsKey("inHandAfterMulligan") ? k["inHandAfterMulligan"] : null),
                    NaReceWygrane = D(k.ContainsKey("inHandAfterMulliganThenWin") ? k["inHandAfterMulliganThenWin"] : null),
                    PrzedMulliganem = D(k.ContainsKey("drawnBeforeMulligan") ? k["drawnBeforeMulligan"] : null),
                    Zostawione = D(k.ContainsKey("keptInMulligan") ? k["keptInMulligan"] : null),
                  };
                }
              }
              a.Karty[wariant] = karty;
            }
          }
          // Archetypes with no games or no variant data are left out, so every stored archetype
          // has at least one Karty entry.
          if (a.Gry > 0 && a.Karty.Count > 0) wynik.Add(a);
        }
        // wpisujemy nowe dane atomowo dopiero gdy wszystko sie udalo
        lock (_dane) { _dane[f] = wynik; _kiedy[f] = DateTime.Now; }
        Pliki.Loguj("Mulligan: " + wynik.Count + " archetypow (" + f + ")");
      }
      catch (Exception e)
      {
        Pliki.Loguj("Mulligan pobieranie: " + e.Message);
        // On failure the timestamp is set 12 hours minus 10 minutes back, so Archetypy treats it
        // as stale about 10 minutes later: a failure at 14:00 stores 02:10, which passes the
        // 12-hour test after 14:10.
        lock (_dane) _kiedy[f] = DateTime.Now.AddHours(-12).AddMinutes(10);
      }
      finally { lock (_dane) _pobieram.Remove(f); }
    }

    // dopasowuje archetyp do kart talii gracza.
    // klasa bohatera musi sie zgadzac, potem wybieramy archetyp
    // z najwyzszym udzialem tych kart w taliach startowych.
    public static ArchetypStart Dopasuj(string formatGry, string klasa, ICollection<string> talia)
    {
      // This call can also trigger the background download; until data arrives the method returns
      // null.
      var wszystkie = Archetypy(formatGry);
      if (wszystkie == null || talia == null || talia.Count == 0) return null;
      ArchetypStart najlepszy = null;
      double najlepszyWynik = 0;
      foreach (var a in wszystkie)
      {
        // A null klasa matches every archetype.
        if (klasa != null && a.Klasa != klasa) continue;
        Dictionary<string, StatKartyStart> karty;
        // Uses the play-side card table, falling back to coin only when no play table exists.
        if (!a.Karty.TryGetValue("play", out karty) && !a.Karty.TryGetValue("coin", out karty)) continue;
        // razem sums games over both variants.
        var razem = a.GryStrony.Values.Sum();
        if (razem <= 0) continue;
        var pasuje = 0.0;
        foreach (var kid in talia)
        {
          StatKartyStart s;
          if (!karty.TryGetValue(kid, out s)) continue;
          // Each matching card adds its inclusion rate capped at 1: appearances in starting decks
          // over play-side games when a play count exists, otherwise over all games; cards missing
          // from the table add nothing but still count in the divisor.
          if (a.GryStrony.ContainsKey("play"))
            pasuje += Math.Min(1.0, s.WTalii / Math.Max(1, a.GryStrony["play"]));
          else if (karty.TryGetValue(kid, out s))
            pasuje += Math.Min(1.0, s.WTalii / Math.Max(1, razem));
        }
        // Score is the mean per-card share plus a popularity bonus of up to 0.05, reached at 10000
        // games. Example: 30 cards, 15 of them at 90% of play games, give 13.5/30 = 0.45; with Gry
        // = 4000 the bonus is 0.02, so the total is 0.47.
        pasuje = pasuje / talia.Count + Math.Min(0.05, a.Gry / 200000.0);
        // Strict comparison: on equal scores the archetype met first is kept.
        if (pasuje > najlepszyWynik) { najlepszyWynik = pasuje; najlepszy = a; }
      }
      // Below 0.35 no archetype is trusted and null is returned, which is also the result when no
      // archetype scored above 0.
      return najlepszyWynik >= 0.35 ? najlepszy : null;
    }

    /// <summary>
    /// zMoneta picks the coin variant, otherwise play; null comes back when the archetype, variant,
    /// card or variant winrate is missing, or when the sample is too small.
    /// </summary>
    public static RadaStart Rada(ArchetypStart a, bool zMoneta, string karta)
    {
      if (a == null) return null;
      var klucz = zMoneta ? "coin" : "play";
      Dictionary<string, StatKartyStart> karty;
      if (!a.Karty.TryGetValue(klucz, out karty)) return null;
      StatKartyStart s;
      if (!karty.TryGetValue(karta, out s)) return null;
      double srednia;
      if (!a.Winrate.TryGetValue(klucz, out srednia)) return null;
      if (s.NaRece < 30) return null; // za malo danych, nie ryzykujemy trafnoscia
      // Impact is the card's win ratio when held after the mulligan minus the variant's average.
      // Example: 110 wins in 200 holds gives 0.55; with a 0.52 average the impact is +0.03, so
      // Zostaw is true. The 30-sample check above also keeps this division away from zero.
      var wplyw = s.NaReceWygrane / s.NaRece - srednia;
      return new RadaStart
      {
        Wplyw = wplyw,
        Zostawiane = s.PrzedMulliganem > 0 ? s.Zostawione / s.PrzedMulliganem : 0,
        Probka = (int)s.NaRece,
        Zostaw = wplyw >= 0,
      };
    }
  }

  // ocena przedmiotu Battlegrounds: sredni placement i liczba gier; nizszy placement = lepiej
  public class OcenaPrzedmiotu
  {
    public double Srednia;
    public int Gry;
  }

  // ocena karty Battlegrounds: sredni placement w meczach z ta karta,
  // Inne = sredni placement w pozostalych meczach
  public class OcenaKarty
  {
    public double Srednia;
    public double Inne;
    public int Gry;
    // tura -> {sredni placement, sredni placement pozostalych, liczba gier}
    public Dictionary<int, double[]> Tury = new Dictionary<int, double[]>();
  }

  /// <summary>
  /// All reads and replacements of _przedmioty and _karty happen under Blokada; the loaders build a
  /// new dictionary and swap it in whole.
  /// </summary>
  public static class Oceny
  {
    private const string AdresPrzedmiotow = "https://static.zerotoheroes.com/api/bgs/trinket-stats/past-seven/overview-from-hourly.gz.json";
    private const string AdresKart = "https://static.zerotoheroes.com/api/bgs/card-stats/mmr-100/past-seven/overview-from-hourly.gz.json";

    static readonly object Blokada = new object();
    static Dictionary<string, OcenaPrzedmiotu> _przedmioty;   // cardId przedmiotu -> ocena
    static Dictionary<string, OcenaKarty> _karty;             // cardId karty, bez przyrostka _G
    /// <summary>
    /// Set while a refresh thread runs; volatile because the worker clears it and callers read it
    /// without the lock.
    /// </summary>
    static volatile bool _pobieranie;
    /// <summary>
    /// Start time of the last refresh attempt; it starts at MinValue so the first stale check may
    /// download at once, and afterwards it limits attempts to one per 30 minutes.
    /// </summary>
    static DateTime _ostatniePobranie = DateTime.MinValue;
    /// <summary>
    /// The cached download files sit in Pliki.Folder, and their last-write time decides staleness.
    /// </summary>
    static string PlikPrzedmiotow { get { return Path.Combine(Pliki.Folder, "oceny_przedmiotow.json"); } }
    static string PlikKart { get { return Path.Combine(Pliki.Folder, "oceny_kart.json"); } }

    // nie blokuje: pliki starsze niz 12 godzin odswiezamy w tle
    public static void Odswiez()
    {
      // Skips everything, file loading included, while a refresh thread is running.
      if (_pobieranie) return;
      lock (Blokada)
      {
        // Files load into memory only while the maps are still null, normally once per process; a
        // failed parse leaves the map null, so the file is read again on the next call.
        if (_przedmioty == null && File.Exists(PlikPrzedmiotow)) WczytajPrzedmioty(Czytaj(PlikPrzedmiotow));
        if (_karty == null && File.Exists(PlikKart)) WczytajKarty(Czytaj(PlikKart));
      }
      var przestarzale = Stary(PlikPrzedmiotow) || Stary(PlikKart);
      // Nothing is downloaded while both files are under 12 hours old, nor within 30 minutes of
      // the previous attempt; a failed attempt leaves the files old, so retries come every 30
      // minutes.
      if (!przestarzale || (DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
      _pobieranie = true;
      _ostatniePobranie = DateTime.Now;
      new Thread(() =>
      {
        try
        {
          Directory.CreateDirectory(Pliki.Folder);
          var p = Bohaterowie.Pobierz(AdresPrzedmiotow);
          // Parsed under the lock before the file is written; an exception from the item download
          // stops the thread before the card download starts.
          lock (Blokada) WczytajPrzedmioty(p);
          File.WriteAllText(PlikPrzedmiotow, p, Encoding.UTF8);
          var k = Bohaterowie.Pobierz(AdresKart);
          lock (Blokada) WczytajKarty(k);
          File.WriteAllText(PlikKart, k, Encoding.UTF8);
        }
        catch (Exception e) { Pliki.Loguj("Oceny (pobieranie): " + e.Message); }
        finally { _pobieranie = false; }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A missing file counts as stale.
    /// </summary>
    static bool Stary(string plik)
    {
      return !File.Exists(plik) || (DateTime.Now - File.GetLastWriteTime(plik)).TotalHours > 12;
    }

    /// <summary>
    /// Read errors are logged and give null, which Lista treats as no data.
    /// </summary>
    static string Czytaj(string plik)
    {
      try { return File.ReadAllText(plik, Encoding.UTF8); }
      catch (Exception e) { Pliki.Loguj("Oceny (plik): " + e.Message); return null; }
    }

    static double D(Dictionary<string, object> d, string k)
    {
      object o;
      if (d == null || !d.TryGetValue(k, out o) || o == null) return 0;
      try { return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
      catch (Exception) { return 0; }
    }

    /// <summary>
    /// Returns null for a null dictionary, a missing key or a null value; the loaders use null to
    /// skip an entry.
    /// </summary>
    static string S(Dictionary<string, object> d, string k)
    {
      object o;
      return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : null;
    }

    /// <summary>
    /// Deserialises the JSON and returns the array under klucz; the result is null for empty input,
    /// a non-object root, a missing key or a non-array value.
    /// </summary>
    static object[] Lista(string json, string klucz)
    {
      if (string.IsNullOrEmpty(json)) return null;
      var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
      var root = js.DeserializeObject(json) as Dictionary<string, object>;
      object lista;
      return root != null && root.TryGetValue(klucz, out lista) ? lista as object[] : null;
    }

    /// <summary>
    /// Keeps only items with an id, a positive average placement and at least 50 data points; on
    /// any error the previous map stays.
    /// </summary>
    static void WczytajPrzedmioty(string json)
    {
      try
      {
        var lista = Lista(json, "trinketStats");
        if (lista == null) return;
        var n = new Dictionary<string, OcenaPrzedmiotu>(StringComparer.Ordinal);
        foreach (var po in lista)
        {
          var d = po as Dictionary<string, object>;
          var id = S(d, "trinketCardId");
          var placement = D(d, "averagePlacement");
          var gry = (int)D(d, "dataPoints");
          if (id == null || placement <= 0 || gry < 50) continue;
          n[id] = new OcenaPrzedmiotu { Srednia = placement, Gry = gry };
        }
        // Replaced in one assignment, so lookups never see a half-filled map.
        _przedmioty = n;
      }
      catch (Exception e) { Pliki.Loguj("Oceny (przedmioty): " + e.Message); }
    }

    /// <summary>
    /// Cards need only an id here; the game-count thresholds are applied later by Wplyw and
    /// WplywWTurze.
    /// </summary>
    static void WczytajKarty(string json)
    {
      try
      {
        var lista = Lista(json, "cardStats");
        if (lista == null) return;
        var n = new Dictionary<string, OcenaKarty>(StringComparer.Ordinal);
        foreach (var po in lista)
        {
          var d = po as Dictionary<string, object>;
          var id = S(d, "cardId");
          if (id == null) continue;
          var o = new OcenaKarty { Srednia = D(d, "averagePlacement"), Inne = D(d, "averagePlacementOther"), Gry = (int)D(d, "totalPlayed") };
          object ts;
          // d cannot be null here: S returns null for a null dictionary and such an entry is
          // skipped above.
          if (d.TryGetValue("turnStats", out ts) && ts is object[])
            foreach (var pt in (object[])ts)
            {
              var t = pt as Dictionary<string, object>;
              // Turn entries without a turn number, or with a turn of 0 or less, are ignored; a
              // repeated turn keeps the last entry.
              if (t == null || S(t, "turn") == null) continue;
              var tura = (int)D(t, "turn");
              // Stores average placement, average placement of others and games, in that order;
              // WplywWTurze reads indexes 0, 1 and 2.
              if (tura > 0) o.Tury[tura] = new[] { D(t, "averagePlacement"), D(t, "averagePlacementOther"), D(t, "totalPlayed") };
            }
          n[id] = o;
        }
        _karty = n;
      }
      catch (Exception e) { Pliki.Loguj("Oceny (karty): " + e.Message); }
    }

    /// <summary>
    /// Null while ratings are not loaded yet or when the item failed the load filters.
    /// </summary>
    public static OcenaPrzedmiotu Przedmiot(string id)
    {
      if (string.IsNullOrEmpty(id)) return null;
      OcenaPrzedmiotu o;
      lock (Blokada) return _przedmioty != null && _przedmioty.TryGetValue(id, out o) ? o : null;
    }

    /// <summary>
    /// Tries the id as given, then, for an id ending in _G, the same id without those two
    /// characters, matching how the map stores card ids.
    /// </summary>
    static OcenaKarty Karta(string id)
    {
      if (string.IsNullOrEmpty(id)) return null;
      OcenaKarty o;
      lock (Blokada)
      {
        if (_karty == null) return null;
        if (_karty.TryGetValue(id, out o)) return o;
        if (id.EndsWith("_G", StringComparison.Ordinal) && _karty.TryGetValue(id.Substring(0, id.Length - 2), out o)) return o;
        return null;
      }
    }

    // Wpływ karty = różnica placementu z kartą i bez niej (Srednia - Inne; ujemna = pomaga)
    public static double? Wplyw(string id)
    {
      var k = Karta(id);
      // Needs at least 300 games and both averages positive. Example: Srednia 3.8 and Inne 4.3
      // give -0.5, meaning games with the card ended half a place better.
      return k != null && k.Gry >= 300 && k.Srednia > 0 && k.Inne > 0 ? (double?)(k.Srednia - k.Inne) : null;
    }

    // to samo, ale ze statystyk danej tury (co najmniej 200 gier)
    public static double? WplywWTurze(string id, int tura)
    {
      var k = Karta(id);
      double[] t;
      // t[2] is the game count for that turn; a turn missing from Tury gives null.
      return k != null && k.Tury.TryGetValue(tura, out t) && t[2] >= 200 && t[0] > 0 && t[1] > 0 ? (double?)(t[0] - t[1]) : null;
    }
  }

  /// <summary>
  /// State lives in opinie.txt: either the last threshold already asked for, as a number, or "nie"
  /// after the player declined for good.
  /// </summary>
  public static class Opinie
  {
    // prosimy o opinię po 3. i po 25. grze
    static readonly int[] PoIluGrach = { 3, 25 };

    static string Plik { get { return Path.Combine(Pliki.Folder, "opinie.txt"); } }

    public static bool Wlaczone { get { return true; } }

    /// <summary>
    /// Limits the prompt to once per process run, even if a later threshold is reached in the same
    /// session.
    /// </summary>
    static bool _pokazane;

    public static void MozeZapytaj(int gier)
    {
      if (_pokazane || !Wlaczone) return;
      try
      {
        // A missing file reads as 0; unparseable content also becomes 0 because TryParse sets 0 on
        // failure.
        var s = File.Exists(Plik) ? File.ReadAllText(Plik).Trim() : "0";
        if (s == "nie") return;
        int ostatni; int.TryParse(s, out ostatni);
        // The first threshold reached but not yet asked for wins. Example: stored 0 with 30 games
        // shows the prompt and stores 3, and the 25-game prompt waits for the next run; stored 3
        // with 30 games stores 25.
        foreach (var prog in PoIluGrach)
        {
          if (gier >= prog && ostatni < prog)
          {
            _pokazane = true;
            Directory.CreateDirectory(Pliki.Folder);
            // Written before the window opens, so closing it with Not now still counts as asked.
            File.WriteAllText(Plik, prog.ToString());
            PokazOkno();
            return;
          }
        }
      }
      catch (Exception e) { Pliki.Loguj("Opinie: " + e.Message); }
    }

    /// <summary>
    /// Must run on a UI thread; the window is non-modal, and the rating lives in the local ocena
    /// captured by the star handlers and the Send handler.
    /// </summary>
    public static void PokazOkno()
    {
      var w = new Window { Title = "Trener Ustawki", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = true };
      var p = new StackPanel { Width = 440 };
      p.Children.Add(Styl.Tytul(J.T("Jak Ci się podoba Trener?", "How do you like Trener Ustawki?")));
      p.Children.Add(new TextBlock { Text = J.T("Twoja opinia pomoże go ulepszyć. Co działa, czego brakuje, co przeszkadza?", "Your feedback helps make it better. What works, what is missing, what bothers you?"), Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
      var ocena = 0;
      var gwiazdy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
      var lista = new TextBlock[5];
      for (int i = 0; i < 5; i++)
      {
        // nr is copied per iteration because the for-loop variable is shared, so each handler
        // keeps its own star number.
        var nr = i + 1;
        var g = new TextBlock { Text = "★", FontSize = 30, Foreground = Styl.TloKafelka, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 0) };
        // Clicking star nr sets the rating and paints stars 1 to nr gold and the rest plain;
        // clicking the third paints indexes 0 to 2.
        g.MouseLeftButtonDown += (s, e) => { ocena = nr; for (int k = 0; k < 5; k++) lista[k].Foreground = k < nr ? Styl.Zloty : Styl.TloKafelka; e.Handled = true; };
        lista[i] = g; gwiazdy.Children.Add(g);
      }
      p.Children.Add(gwiazdy);
      // Fields taller than 40 accept Enter as a new line, so the 110-high message box is
      // multi-line and the 32-high e-mail box is not.
      Func<double, TextBox> nPole = wys => new TextBox { FontFamily = Styl.Tekstowa, FontSize = 13.5, Padding = new Thickness(8, 6, 8, 6), Height = wys, TextWrapping = TextWrapping.Wrap, AcceptsReturn = wys > 40, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Styl.TloKafelka, Foreground = Styl.Bialy, BorderBrush = new SolidColorBrush(Color.FromArgb(120, 201, 162, 39)), CaretBrush = Styl.Zloty };
      var wiadomosc = nPole(110);
      var kontakt = nPole(32);
      p.Children.Add(wiadomosc);
      p.Children.Add(new TextBlock { Text = J.T("Twój e-mail (opcjonalnie, jeśli chcesz odpowiedź):", "Your e-mail (optional, if you want a reply):"), Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 12, Margin = new Thickness(0, 8, 0, 3) });
      p.Children.Add(kontakt);
      var info = new TextBlock { Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
      p.Children.Add(info);
      Func<string, Brush, Brush, Button> nPrzycisk = (t, tlo, kolor) => new Button { Content = t, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0), FontFamily = Styl.Tekstowa, FontWeight = FontWeights.SemiBold, FontSize = 13, Background = tlo, Foreground = kolor, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
      var przyciski = new WrapPanel { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
      var nie = nPrzycisk(J.T("Nie pytaj więcej", "Don't ask again"), Styl.TloKafelka, Styl.Szary);
      // Writes the value MozeZapytaj checks to stop asking; a write error is ignored and the
      // window closes anyway.
      nie.Click += (x, y) => { try { File.WriteAllText(Plik, "nie"); } catch (Exception) { } w.Close(); };
      var pozniej = nPrzycisk(J.T("Nie teraz", "Not now"), Styl.TloKafelka, Styl.Bialy);
      pozniej.Click += (x, y) => w.Close();
      var wyslij = nPrzycisk(J.T("Wyślij", "Send"), Styl.Zloty, Brushes.Black);
      wyslij.Click += (x, y) =>
      {
        // Sending needs a star rating or non-blank text; the e-mail is optional.
        if (ocena == 0 && wiadomosc.Text.Trim().Length == 0) { info.Text = J.T("Wybierz liczbę gwiazdek albo napisz kilka słów.", "Pick a star rating or write a few words."); return; }
        wyslij.IsEnabled = false; info.Text = J.T("Wysyłam…", "Sending…");
        // Control values are copied on the UI thread because the worker thread below cannot read
        // WPF controls.
        var tekst = wiadomosc.Text; var email = kontakt.Text; var o = ocena;
        new Thread(() =>
        {
          var ok = Wyslij(o, tekst, email);
          // Results are marshalled back through the window's dispatcher; on failure the Send
          // button is enabled again for a retry.
          w.Dispatcher.BeginInvoke((Action)(() =>
          {
            if (ok) { MessageBox.Show(J.T("Dziękujemy za opinię!", "Thanks for your feedback!"), "Trener Ustawki"); w.Close(); }
            else { info.Text = J.T("Nie udało się wysłać (brak internetu?). Spróbuj później.", "Could not send (no internet?). Try again later."); info.Foreground = Styl.Czerwony; wyslij.IsEnabled = true; }
          }));
        }) { IsBackground = true }.Start();
      };
      przyciski.Children.Add(nie); przyciski.Children.Add(pozniej); przyciski.Children.Add(wyslij);
      p.Children.Add(przyciski);
      var obwodka = Styl.Ramka(p, new Thickness(20, 14, 20, 16));
      // DragMove throws when the left button is no longer pressed, so the exception is swallowed.
      obwodka.MouseLeftButtonDown += (x, y) => { try { w.DragMove(); } catch (Exception) { } };
      w.Content = obwodka; w.Show();
    }

    /// <summary>
    /// Posts the rating, trimmed text and e-mail, UI language, the number of games in Historia and
    /// the licence state; success is whatever Serwer.Ok reports, and any exception is logged and
    /// turned into false so the window shows its retry message.
    /// </summary>
    static bool Wyslij(int ocena, string tekst, string email)
    {
      try
      {
        var odp = Serwer.Wyslij("/opinia", new Dictionary<string, object> { { "ocena", ocena }, { "tekst", (tekst ?? "").Trim() }, { "email", (email ?? "").Trim() }, { "wersja", Aktualizacje.Wersja }, { "jezyk", J.EN ? "en" : "pl" }, { "gry", Historia.Wczytaj().Count }, { "pelna", Licencja.Aktywna ? "tak" : "nie" } }, 15000);
        var ok = Serwer.Ok(odp);
        Pliki.Loguj("Opinia wyslana: " + (ok ? "ok" : Serwer.Powod(odp)));
        return ok;
      }
      catch (Exception e) { Pliki.Loguj("Opinia (wysylka): " + e.Message); return false; }
    }
  }
}
