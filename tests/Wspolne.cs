using System;
using System.IO;

// Pliki.Folder and the settings are shared static state, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace TrenerUstawki.Testy
{
    /// <summary>Each test class works in its own empty program folder.</summary>
    public static class Wspolne
    {
        /// <summary>The test build's folder (the runner runs without its own AppDomain).</summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(Wspolne).Assembly.Location);

        public static string NowyFolder()
        {
            string f = Path.Combine(Path.GetTempPath(), "trener_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(f);
            return f;
        }

        /// <summary>stubs/dane in the repository: the stand-in server's data.</summary>
        public static string Stuby()
        {
            for (var d = new DirectoryInfo(Bin); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "dane"))) return Path.Combine(d.FullName, "stubs", "dane");
            throw new DirectoryNotFoundException("stubs/dane");
        }

        /// <summary>Fresh card files in both languages, so BazaKart downloads nothing.</summary>
        public static void KartyStandardu()
        {
            foreach (var j in new[] { "plPL", "enUS" })
                File.WriteAllText(Path.Combine(Pliki.Folder, "baza_kart_" + j + ".json"), File.ReadAllText(Path.Combine(Stuby(), "hearthstone/jsoncards/cards_" + j + ".gz.json")));
        }
    }
}
