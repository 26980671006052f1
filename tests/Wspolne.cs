using System;
using System.IO;

// Pliki.Folder and the settings are shared static state, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace TrenerUstawki.Testy
{
    /// <summary>Each test class works in its own empty program folder.</summary>
    public static class Wspolne
    {
        public static string NowyFolder()
        {
            string f = Path.Combine(Path.GetTempPath(), "trener_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(f);
            return f;
        }
    }
}
