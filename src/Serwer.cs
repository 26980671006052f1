/*
 * The product's own backend (reports, feedback, licence) and the licence with its free trial.
 * The backend's base address comes from the setting Notatki.AdresSerwera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrenerUstawki
{
    /// <summary>JSON POST to the backend; the answer is a JSON object with "ok" and "powod".</summary>
    public static class Serwer
    {
        /// <summary>Posts the values as JSON to the base address + path and returns the parsed answer.
        /// An error status with a JSON body still returns that body; other failures throw.</summary>
        public static Dictionary<string, object> Wyslij(string sciezka, Dictionary<string, object> wartosci, int limitMs)
        {
            string baza = Notatki.Wczytaj().AdresSerwera;
            if (string.IsNullOrEmpty(baza)) throw new InvalidOperationException(J.T("brak adresu serwera (AdresSerwera)", "no server address (AdresSerwera)"));
            var json = new JavaScriptSerializer();
            byte[] dane = Encoding.UTF8.GetBytes(json.Serialize(wartosci));
            var z = (HttpWebRequest)WebRequest.Create(baza + sciezka);
            z.Method = "POST";
            z.ContentType = "application/json; charset=utf-8";
            z.Timeout = limitMs; z.ReadWriteTimeout = limitMs;
            using (var s = z.GetRequestStream()) s.Write(dane, 0, dane.Length);
            string tekst;
            try
            {
                using (var o = z.GetResponse()) tekst = Czytaj(o);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (ex.Response) tekst = Czytaj(ex.Response);
                if (!tekst.TrimStart().StartsWith("{")) throw;
            }
            return json.Deserialize<Dictionary<string, object>>(tekst) ?? new Dictionary<string, object>();
        }

        static string Czytaj(WebResponse o)
        {
            using (var r = new StreamReader(o.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }

        public static bool Ok(Dictionary<string, object> odp)
        {
            object v;
            return odp != null && odp.TryGetValue("ok", out v) && v is bool && (bool)v;
        }

        public static string Powod(Dictionary<string, object> odp)
        {
            object v;
            return odp != null && odp.TryGetValue("powod", out v) && v != null ? v.ToString() : J.T("brak powodu", "no reason given");
        }
    }

    /// <summary>
    /// Full version or free trial. Only the backend's confirmation of the entered code makes the
    /// licence active, and only in memory: nothing stored on disk activates it by itself. The trial
    /// counts the finished Battlegrounds games saved in Historia.
    /// </summary>
    public static class Licencja
    {
        const int Darmowych = 2;

        // The code entered by the user; it is sent for confirmation on each start.
        static string PlikKodu { get { return Path.Combine(Pliki.Folder, "licencja.txt"); } }

        static volatile bool _aktywna;
        public static bool Aktywna { get { return _aktywna; } }

        public static int PozostaloDarmowych
        {
            get
            {
                int gier;
                try { gier = Historia.Wczytaj().Count; }
                catch (Exception) { gier = Darmowych; }   // an unreadable history does not open the trial
                return Math.Max(0, Darmowych - gier);
            }
        }

        public static bool Zablokowane { get { return !Aktywna && PozostaloDarmowych <= 0; } }

        /// <summary>Sends the stored code to the backend off the UI thread; only an ok answer activates.</summary>
        public static void PotwierdzWTle()
        {
            string kod;
            try { kod = File.Exists(PlikKodu) ? File.ReadAllText(PlikKodu).Trim() : ""; } catch (Exception) { kod = ""; }
            if (kod.Length == 0) return;
            new Thread(() => Sprawdz("/licencja/potwierdz", kod)) { IsBackground = true }.Start();
        }

        /// <summary>Asks the backend about the code; returns null when it is confirmed, else the reason.</summary>
        static string Sprawdz(string sciezka, string kod)
        {
            try
            {
                var odp = Serwer.Wyslij(sciezka, new Dictionary<string, object> { { "kod", kod }, { "wersja", 51 } }, 15000);
                bool ok = Serwer.Ok(odp);
                Pliki.Loguj("Licencja " + sciezka + ": " + (ok ? "ok" : Serwer.Powod(odp)));
                if (ok) { _aktywna = true; return null; }
                return Serwer.Powod(odp);
            }
            catch (Exception e) { Pliki.Loguj("Licencja " + sciezka + ": " + e.Message); return e.Message; }
        }

        public static void OtworzStroneKupna()
        {
            try
            {
                string baza = Notatki.Wczytaj().AdresSerwera;
                if (string.IsNullOrEmpty(baza)) { Pliki.Loguj("Kup: brak AdresSerwera"); return; }
                Process.Start(baza + "/kup");
            }
            catch (Exception e) { Pliki.Loguj("Kup: " + e.Message); }
        }

        /// <summary>Window to enter a code or go to the purchase page; must run on the UI thread.</summary>
        public static void PokazOkno()
        {
            var w = new System.Windows.Window { Title = "Trener Ustawki", WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, SizeToContent = System.Windows.SizeToContent.WidthAndHeight, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen, Topmost = true, ResizeMode = System.Windows.ResizeMode.NoResize };
            var p = new System.Windows.Controls.StackPanel { Width = 420 };
            p.Children.Add(Styl.Tytul(J.T("Pełna wersja", "Full version")));
            Func<string, System.Windows.Media.Brush, System.Windows.Controls.TextBlock> tekst = (t, kolor) => new System.Windows.Controls.TextBlock { Text = t, Foreground = kolor, FontFamily = Styl.Tekstowa, FontSize = 13.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            p.Children.Add(tekst(Aktywna ? J.T("✓ Pełna wersja aktywna", "✓ Full version active")
                : PozostaloDarmowych <= 0 ? J.T("Darmowy okres próbny się skończył (" + Darmowych + " Ustawki). Pełna wersja: 20 zł jednorazowo.", "Your free trial has ended (" + Darmowych + " Battlegrounds games). Full version: $4.99 one-time.")
                : J.T("Okres próbny: zostało " + PozostaloDarmowych + " z " + Darmowych + " darmowych Ustawek.", "Free trial: " + PozostaloDarmowych + " of " + Darmowych + " free games left."), Styl.Bialy));
            p.Children.Add(tekst(J.T("Kod licencji:", "Licence code:"), Styl.Szary));
            var pole = new System.Windows.Controls.TextBox { FontFamily = Styl.Tekstowa, FontSize = 13.5, Padding = new System.Windows.Thickness(8, 6, 8, 6), Background = Styl.TloKafelka, Foreground = Styl.Bialy, CaretBrush = Styl.Zloty };
            p.Children.Add(pole);
            var info = tekst("", Styl.Szary);
            info.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            p.Children.Add(info);
            Func<string, System.Windows.Media.Brush, System.Windows.Media.Brush, System.Windows.Controls.Button> nP = (t, tlo, kolor) => new System.Windows.Controls.Button { Content = t, Padding = new System.Windows.Thickness(14, 7, 14, 7), Margin = new System.Windows.Thickness(8, 0, 0, 0), FontFamily = Styl.Tekstowa, FontSize = 13, Background = tlo, Foreground = kolor, BorderThickness = new System.Windows.Thickness(0) };
            var kup = nP(J.T("Kup", "Buy"), Styl.TloKafelka, Styl.Zloty);
            kup.Click += (x, y) => OtworzStroneKupna();
            var zamknij = nP(J.T("Zamknij", "Close"), Styl.TloKafelka, Styl.Bialy);
            zamknij.Click += (x, y) => w.Close();
            var aktywuj = nP(J.T("Aktywuj", "Activate"), Styl.Zloty, System.Windows.Media.Brushes.Black);
            aktywuj.Click += (x, y) =>
            {
                string kod = pole.Text.Trim();
                if (kod.Length == 0) { info.Text = J.T("Wpisz kod.", "Enter a code."); return; }
                aktywuj.IsEnabled = false; info.Text = J.T("Sprawdzam…", "Checking…");
                new Thread(() =>
                {
                    string powod = Sprawdz("/licencja/aktywuj", kod);
                    // Only a confirmed code is kept, so the next start confirms it again.
                    if (powod == null) { try { Directory.CreateDirectory(Pliki.Folder); File.WriteAllText(PlikKodu, kod); } catch (Exception e) { Pliki.Loguj("Licencja (zapis): " + e.Message); } }
                    w.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (powod == null) { info.Text = J.T("✓ Pełna wersja aktywna. Dziękuję!", "✓ Full version active. Thank you!"); info.Foreground = Styl.Zielony; }
                        else { info.Text = J.T("Kod nie został przyjęty: ", "The code was not accepted: ") + powod; info.Foreground = Styl.Czerwony; aktywuj.IsEnabled = true; }
                    }));
                }) { IsBackground = true }.Start();
            };
            var przyciski = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            przyciski.Children.Add(kup); przyciski.Children.Add(zamknij); przyciski.Children.Add(aktywuj);
            p.Children.Add(przyciski);
            var obwodka = Styl.Ramka(p, new System.Windows.Thickness(20, 14, 20, 16));
            obwodka.MouseLeftButtonDown += (x, y) => { try { w.DragMove(); } catch (Exception) { } };
            w.Content = obwodka; w.Show();
        }
    }
}
