/*
 * Plain data holders for one match: a leaderboard row, a rival, and a mutable match state whose
 * public fields start at defaults, with -1 marking unread numbers and one tribe property derived
 * from the board tally.
 */
using System.Collections.Generic;
namespace TrenerUstawki {
  public class WpisTablicy { public int Miejsce; public string Karta, Nazwa; public bool Ja; public int Poziom; }
  public class Rywal { public string Nazwa, GlownePlemie; public int Ile; }
  public class StanGry {
    public bool WUstawce = false, Duo = false;
    public int TurnLog = 0, TurnNaEkranie = 0;
    public bool KoniecNaEkranie = false, MocDoUzycia = false;
    public MigawkaWalki PrzedWalka = null;
    /// <summary>
    /// Pair lists like this one, unlike dictionaries, keep insertion order and allow repeated keys.
    /// </summary>
    public List<KeyValuePair<string, string>> Wybor = new List<KeyValuePair<string, string>>();
    public bool Zakonczona = false, Walka = false;
    public int Tura = 0, Poziom = 0, Zycie = 0;
    public bool ZnamZycie = false;
    public int Miejsce = 0;
    public string Bohater = null, StartGry = null;
    public List<WpisTablicy> Tablica = new List<WpisTablicy>();
    public Dictionary<string, MigawkaWalki> PlanszeRywali = new Dictionary<string, MigawkaWalki>();
    public Dictionary<string, int[]> Wzmocnienia = new Dictionary<string, int[]>();
    public HashSet<string> CzaryKarczmy = new HashSet<string>();
    public MigawkaWalki Bitwa = null;
    public List<string> MojaReka = new List<string>();
    /// <summary>
    /// A SortedDictionary enumerates in ascending key order, whatever order entries were added in.
    /// </summary>
    public SortedDictionary<int, int> WynikiRund = new SortedDictionary<int, int>();
    public List<int> NieuzytaMoc = new List<int>();
    public List<StronnikSym> NaszaPlansza = new List<StronnikSym>();
    public List<StronnikSym> KarczmaStronniki = new List<StronnikSym>();
    /// <summary>
    /// Both start at -1 rather than 0, so a real reading of zero stays distinguishable from a value
    /// never set.
    /// </summary>
    public int Zloto = -1, KosztUlepszenia = -1;
    public List<KeyValuePair<string, int>> Plansza = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// Reads only the first entry and does not sort, so whoever fills Plansza must put the largest
    /// count first. With [("A",3),("B",1)] this gives "A"; with [("A",1)] or an empty list it gives
    /// null.
    /// </summary>
    public string GlownePlemie => Plansza.Count > 0 && Plansza[0].Value >= 2 ? Plansza[0].Key : null;
    public List<string> PlemionaWGrze = new List<string>();
    public List<KeyValuePair<string, int>> Pary = new List<KeyValuePair<string, int>>();
    public List<Rywal> Rywale = new List<Rywal>();
    public Dictionary<string, KeyValuePair<string, string>> WidzianeKarty = new Dictionary<string, KeyValuePair<string, string>>();
    public Dictionary<string, int> PoziomyKart = new Dictionary<string, int>();
    public List<MigawkaWalki> Bitwy = new List<MigawkaWalki>();
    public HashSet<string> KartyWPuli = new HashSet<string>();
    public HashSet<string> MojeKarty = new HashSet<string>();
    public List<KeyValuePair<int, string>> Karczma = new List<KeyValuePair<int,string>>();
    /// <summary>
    /// Keys are unique, so storing a key again overwrites the earlier value.
    /// </summary>
    public Dictionary<int, int> TuraPoziomu = new Dictionary<int, int>();
    public List<KeyValuePair<string, string>> OpcjeBohatera = new List<KeyValuePair<string, string>>();
    public bool OpcjeWKolejnosci = false;
  }
}
