/*
 * Entry point. A copy started outside the program folder goes through the installer first; then a
 * second copy only signals the running one to open its menu and ends. Crashes are kept for the
 * error report offered at the next start.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace TrenerUstawki
{
    public static class Start
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (Instalator.PotrzebnaInstalacja() && Instalator.Zainstaluj()) return;
            EventWaitHandle sygnal;
            if (EventWaitHandle.TryOpenExisting(OknoTrenera.NazwaSygnalu, out sygnal)) { sygnal.Set(); return; }
            bool autostart = args.Contains("/autostart"), zaktualizowano = args.Contains("/zaktualizowano");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => RaportyBledow.Zapisz(e.ExceptionObject as Exception, "watek");
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (s, e) => RaportyBledow.Zapisz(e.Exception, "okno");
            app.Run(new OknoTrenera(autostart, zaktualizowano));
        }
    }
}
