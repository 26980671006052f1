/*
 * Builds what the helper window shows and runs its tray presence. Combat rows come either from
 * averaged results of current battles or from a pre-combat estimate, and extra badges and a setup
 * hint appear only when pelna is true. Leveling advice and the upgrade suggestion both compare the
 * current tier with the fixed per-turn plan from PlanNaKoniecTury and with the health thresholds
 * in _notatki. The hero pick panel is cached in _kluczOpcji and _liniePanelu and rebuilt only when
 * its key changes. The tray icon, update notices, the progress window and the guide and
 * change-note files share _ikona, _oknoPostepu and the Pliki folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TrenerUstawki
{
	public partial class OknoTrenera : Window
	{
		/// <summary>
		/// Returns the rows for the combat section, or an empty list when there is nothing to show.
		/// When BitwyAktualne is false it uses the pre-combat estimate, or falls back to a
		/// typical-board snapshot. Otherwise it averages the current battles through SredniWynik.
		/// The limited version stops after the outcome bar and a purchase row.
		/// </summary>
		private List<Wiersz> WierszeWalki(StanGry s, bool pelna)
		{
			var wiersze = new List<Wiersz>();
			double[] wynik;
			string podp = null;
			bool szacunek = false;
			// During a combat, with no fresh results yet, nothing is shown rather than a stale
			// pre-combat estimate.
			if (!BitwyAktualne(s))
			{
				if (s.Walka || WalkaNaEkranie())
				{
					return wiersze;
				}
				wynik = WynikPrzedWalka(s);
				if (wynik == null)
				{
					var jest = false;
					// The snapshot is tried only in the full version, up to turn 4 and with at
					// least two of our minions on the board. When any of these fails, d stays null
					// and the method returns empty rows.
					var d = pelna && s.Tura <= 4 && s.NaszaPlansza.Count >= 2 ? MigawkaDoradcy(s, out jest) : null;
					if (d == null || !jest)
					{
						return wiersze;
					}
					// The snapshot key is stored in _kluczPrzed before the hint is built, so it is
					// recorded even when no hint comes back.
					_kluczPrzed = KluczMigawki(d, null);
					var pod = PodpowiedzUstawienia(d);
					if (pod == null)
					{
						return wiersze;
					}
					wiersze.Add(new Wiersz(J.T("Rywal jeszcze nieznany – liczę na typowej planszy z tej tury.", "Opponent not known yet – using a typical board for this turn."), Szary, false) { Rozmiar = 12.0 });
					wiersze.Add(new Wiersz(pod, Niebieski, false) { Rozmiar = 12.0 });
					return wiersze;
				}
				// A board older than two turns marks the result as an estimate. With StaraPlansza
				// 2 the header shows "board from 2 turns ago" but no warning. With 3 it shows
				// both, and the bar is dimmed.
				szacunek = s.PrzedWalka.StaraPlansza > 2;
				wiersze.Add(new Wiersz(J.T("Następna walka: ", "Next combat: ") + s.PrzedWalka.Rywal + (s.PrzedWalka.StaraPlansza > 1 ? J.T(" (plansza sprzed ", " (board from ") + s.PrzedWalka.StaraPlansza + J.T(" tur)", " turns ago)") : ""), Szary, false) { Rozmiar = 12.0 });
				if (szacunek)
				{
					wiersze.Add(new Wiersz(J.T("Tylko szacunek – rywal mógł mocno zmienić planszę.", "Estimate only – the opponent may have changed their board a lot."), Pomaranczowy, false) { Rozmiar = 11.5 });
				}
				if (pelna)
				{
					podp = PodpowiedzUstawienia(s.PrzedWalka);
				}
			}
			else
			{
				wynik = SredniWynik();
				if (wynik == null)
				{
					return wiersze;
				}
			}
			// The lambdas below build their WPF elements later, so they read these captured locals
			// rather than the method's state at that time.
			double[] w = wynik;
			bool szac = szacunek;
			// The row text encodes the three percentages and the estimate flag. The drawn bar
			// comes from Element, so the text acts only as the row's content key.
			wiersze.Add(new Wiersz("P|" + Proc(wynik[0]) + Proc(wynik[1]) + Proc(wynik[2]) + szacunek, Bialy, false)
			{
				Element = () =>
				{
					var p = Styl.PasekWalki(w[0], w[1], w[2]);
					if (szac)
					{
						p.Opacity = 0.45;
					}
					return p;
				}
			});
			if (!pelna)
			{
				wiersze.Add(new Wiersz(J.T("Pełna wersja pokaże więcej: eliminację i ryzyko, stratę zdrowia, lepsze ustawienie stronników, tempo i buildy. Kliknij, żeby kupić (20 zł, raz na zawsze).", "The full version shows more: lethal and risk, health loss, better minion order, tempo and builds. Click to buy ($4.99, one-time)."), Zloty, false) { Rozmiar = 11.5, Klik = Licencja.OtworzStroneKupna });
				return wiersze;
			}
			// The health-loss badge needs a sixth result value, wynik[2] of at least 0.15,
			// wynik[4] no more than 0.005, and a known opponent. Otherwise strata is 0 and the
			// badge is left out.
			int strata = wynik.Length > 5 && wynik[2] >= 0.15 && wynik[4] <= 0.005 && s.PrzedWalka != null ? (int)Math.Round(wynik[5]) : 0;
			int zycie = s.PrzedWalka != null ? s.PrzedWalka.NaszeZycie : 0;
			wiersze.Add(new Wiersz("E|" + Proc(wynik[3]) + "|" + Proc(wynik[4]) + "|" + strata, Bialy, false)
			{
				Element = () => Styl.RzadPlakietek(Styl.Plakietka(J.T("Eliminacja ", "Lethal ") + Proc(w[3]), w[3] >= 0.5 ? Zielony : Szary), w[4] > 0.005 ? Styl.Plakietka(J.T("Ryzyko ", "Risk ") + Proc(w[4]), Czerwony) : null, strata > 0 ? Styl.Plakietka(J.T("Przegrana: −", "If you lose: −") + strata + J.T(" HP", " HP"), zycie > 0 && strata * 2 >= zycie ? Pomaranczowy : Szary) : null)
			});
			if (podp != null)
			{
				wiersze.Add(new Wiersz(podp, Niebieski, false) { Rozmiar = 12.0 });
			}
			return wiersze;
		}

		/// <summary>
		/// Opens the build guide as an HTML file written into the app folder and handed to the
		/// shell's default program. Any failure is only logged.
		/// </summary>
		private void PokazPoradnik()
		{
			try
			{
				// Without build data, this starts a refresh and asks the user to retry. The guide
				// is not written on this call.
				if (!Buildy.MamDane)
				{
					Buildy.Odswiez();
					System.Windows.MessageBox.Show(J.T("Pobieram listę buildów – spróbuj za chwilę (potrzebny internet).", "Downloading the build list – try again in a moment (internet needed)."), "Trener Ustawki");
					return;
				}
				System.IO.Directory.CreateDirectory(Pliki.Folder);
				var sciezka = System.IO.Path.Combine(Pliki.Folder, "buildy.html");
				// The UTF8Encoding(true) argument writes a byte-order mark, so the Polish
				// characters are read correctly.
				System.IO.File.WriteAllText(sciezka, Buildy.Html(_stan), new System.Text.UTF8Encoding(true));
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sciezka) { UseShellExecute = true });
			}
			catch (Exception e)
			{
				Pliki.Loguj("Poradnik: " + e);
			}
		}

		/// <summary>
		/// Shows, updates or closes the update progress window. A null text closes it. A negative
		/// fraction switches the bar to indeterminate, and values from 0 to 1 fill it, since
		/// Maximum is 1; for example 0.4 fills 40%.
		/// </summary>
		private void PokazPostep(string tekst, double ulamek)
		{
			try
			{
				if (tekst == null)
				{
					if (_oknoPostepu != null)
					{
						_oknoPostepu.Close();
					}
					_oknoPostepu = null;
					return;
				}
				// The window and its controls are built once, on the first call. Later calls only
				// change the text and the bar through _tekstPostepu and _pasekPostepu.
				if (_oknoPostepu == null)
				{
					_tekstPostepu = new System.Windows.Controls.TextBlock
					{
						Foreground = Bialy,
						FontSize = 15.0,
						FontFamily = Styl.Tekstowa,
						TextWrapping = TextWrapping.Wrap,
						Margin = new Thickness(0.0, 0.0, 0.0, 14.0),
						MaxWidth = 480.0
					};
					_pasekPostepu = new System.Windows.Controls.ProgressBar
					{
						Height = 10.0,
						Width = 480.0,
						BorderThickness = new Thickness(0.0),
						Minimum = 0.0,
						Maximum = 1.0,
						Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 192, 74)),
						Background = Styl.TloKafelka
					};
					var stos = new System.Windows.Controls.StackPanel();
					stos.Children.Add(new System.Windows.Controls.TextBlock
					{
						Text = J.T("AKTUALIZACJA TRENERA USTAWKI", "UPDATING TRENER USTAWKI"),
						Foreground = Zloty,
						FontFamily = Styl.Tytulowa,
						FontWeight = FontWeights.Bold,
						FontSize = 20.0,
						Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
					});
					stos.Children.Add(_tekstPostepu);
					stos.Children.Add(_pasekPostepu);
					// Borderless, topmost and not activated, so it can sit over the game without
					// taking focus.
					_oknoPostepu = new Window
					{
						WindowStyle = WindowStyle.None,
						AllowsTransparency = true,
						Background = System.Windows.Media.Brushes.Transparent,
						Topmost = true,
						ShowInTaskbar = false,
						ShowActivated = false,
						ResizeMode = ResizeMode.NoResize,
						SizeToContent = SizeToContent.WidthAndHeight,
						Content = Styl.Ramka(stos, new Thickness(28.0, 22.0, 28.0, 26.0))
					};
					_oknoPostepu.WindowStartupLocation = WindowStartupLocation.CenterScreen;
					_oknoPostepu.Show();
				}
				_tekstPostepu.Text = tekst;
				_pasekPostepu.IsIndeterminate = ulamek < 0.0;
				if (ulamek >= 0.0)
				{
					_pasekPostepu.Value = ulamek;
				}
			}
			catch (Exception e)
			{
				Pliki.Loguj("Postep: " + e.Message);
			}
		}

		/// <summary>
		/// Writes the change history to a text file in the app folder and opens it in Notepad. The
		/// path is quoted so that folders with spaces still open.
		/// </summary>
		private void PokazZmiany()
		{
			try
			{
				System.IO.Directory.CreateDirectory(Pliki.Folder);
				var sciezka = System.IO.Path.Combine(Pliki.Folder, "co_nowego.txt");
				System.IO.File.WriteAllText(sciezka, Aktualizacje.HistoriaZmian(), new System.Text.UTF8Encoding(true));
				System.Diagnostics.Process.Start("notepad.exe", "\"" + sciezka + "\"");
			}
			catch (Exception e)
			{
				Pliki.Loguj("Co nowego: " + e.Message);
			}
		}

		/// <summary>
		/// Refreshes the tray menu item's text. It also shows a balloon once per newer version,
		/// because _powiadomionoOWersji remembers the last version announced. Aktualizacje.Wersja
		/// serves both as the running version in the text and as the threshold for what counts as
		/// newer.
		/// </summary>
		private void PowiadomOAktualizacji()
		{
			int dostepna = Aktualizacje.DostepnaWersja;
			if (_ikonaAktualizacja != null)
			{
				_ikonaAktualizacja.Text = dostepna > Aktualizacje.Wersja ? J.T("Zaktualizuj teraz do wersji ", "Update now to version ") + dostepna + J.T(" (restart Trenera)", " (restarts Trener Ustawki)") : J.T("Sprawdź aktualizacje (wersja ", "Check for updates (version ") + Aktualizacje.Wersja + ")";
			}
			if (dostepna > Aktualizacje.Wersja && dostepna != _powiadomionoOWersji && _ikona != null)
			{
				_powiadomionoOWersji = dostepna;
				_ikona.ShowBalloonTip(10000, J.T("Nowa wersja Trenera Ustawki (", "New Trener Ustawki version (") + dostepna + ")", J.T("Kliknij tutaj, żeby zaktualizować teraz - Trener zrestartuje się za kilka sekund. ", "Click here to update now – Trener Ustawki will restart in a few seconds. ") + J.T("Możesz też poczekać: zainstaluje się sam po tej grze (w menu, w kolejce albo przy wyborze bohatera).", "Or wait: it installs itself after this game (in the menu, in queue or at hero pick)."), System.Windows.Forms.ToolTipIcon.Info);
				_ostatniWidok = null;
			}
		}

		/// <summary>
		/// Returns true only in the game mode, during a running turn outside combat. The tier must
		/// be below 6, the upgrade cost known (not negative) and affordable, and health not known
		/// to be at or under the low threshold. Then the tier must lag the plan. Example: turn 5,
		/// tier 2, plan 3, gold 6, cost 5 gives true.
		/// </summary>
		private bool SugerujUlepszenie(StanGry s)
		{
			if (s == null || !s.WUstawce || s.Zakonczona || s.Tura <= 0 || s.Walka)
			{
				return false;
			}
			// A tier of 0 or less is treated as 1.
			int poziom = Math.Max(1, s.Poziom);
			if (poziom >= 6 || s.KosztUlepszenia < 0 || s.Zloto < s.KosztUlepszenia)
			{
				return false;
			}
			if (s.ZnamZycie && s.Zycie <= _notatki.ProgNiskiegoZycia)
			{
				return false;
			}
			return poziom < PlanNaKoniecTury(s.Tura);
		}

		/// <summary>
		/// Joins tribe codes into a comma-separated list of display names through Nazwa.
		/// </summary>
		private static string Plemiona(IEnumerable<string> p) => string.Join(", ", p.Select(x => Nazwa(x)).ToArray());

		/// <summary>
		/// Fills linie with the hero pick panel. The cache key joins the option values, whether
		/// hero data has loaded, and the duo flag. So the panel is rebuilt when data arrives or the
		/// mode changes, and otherwise the cached lines are copied.
		/// </summary>
		private void RysujWyborBohatera(StanGry s, List<Tuple<string, System.Windows.Media.Brush, bool>> linie)
		{
			var klucz = string.Join("|", s.OpcjeBohatera.Select(o => o.Value).ToArray()) + "|" + Bohaterowie.MamDane + "|" + s.Duo;
			if (klucz == _kluczOpcji && _liniePanelu != null)
			{
				linie.AddRange(_liniePanelu);
				return;
			}
			var cache = new List<Tuple<string, System.Windows.Media.Brush, bool>>();
			cache.Add(L(J.T("TRENER USTAWKI  -  wybór bohatera", "TRENER USTAWKI  -  hero pick"), Zloty, true));
			List<WpisHistorii> historia;
			try
			{
				// A history that cannot be loaded counts as no games, so the panel still shows.
				historia = Historia.Wczytaj();
			}
			catch (Exception)
			{
				historia = new List<WpisHistorii>();
			}
			// Sorts heroes by average place, best first. Heroes without stats get 99 and sink to
			// the end.
			var ranking = s.OpcjeBohatera.Select(o => new { Nazwa = o.Key, Stat = Bohaterowie.Znajdz(o.Value) }).OrderBy(o => o.Stat == null ? 99.0 : o.Stat.SrednieMiejsce).ToList();
			if (!Bohaterowie.MamDane)
			{
				cache.Add(L(J.T("Pobieram statystyki bohaterów... (potrzebny internet)", "Downloading hero statistics... (internet needed)"), Szary, false));
			}
			int miejsce = 0;
			foreach (var bohater in ranking)
			{
				miejsce++;
				cache.Add(L("", Bialy, false));
				if (bohater.Stat == null)
				{
					cache.Add(L(miejsce + ". " + bohater.Nazwa + J.T("  -  brak danych", "  -  no data"), Bialy, true));
				}
				else
				{
					// The first-ranked hero is green. Others are white when their average place is
					// at most 4.2 (2.3 in duo) and orange above that. For example, 4.5 in solo is
					// orange.
					var kolor = miejsce == 1 ? Zielony : (bohater.Stat.SrednieMiejsce <= (s.Duo ? 2.3 : 4.2) ? Bialy : Pomaranczowy);
					cache.Add(L(miejsce + ". " + bohater.Nazwa + J.T("  -  śr. miejsce ", "  -  avg. place ") + bohater.Stat.SrednieMiejsce.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")), kolor, true));
					// Takes up to three tribes with negative values, most negative first.
					var najlepsze = bohater.Stat.WplywPlemion.Where(k => k.Value < 0.0).OrderBy(k => k.Value).Take(3).Select(k => k.Key)
						.ToList();
					// Takes up to two tribes with values of at least 0.03, highest first. Values
					// from 0 up to 0.03 appear in neither list.
					var slabsze = bohater.Stat.WplywPlemion.Where(k => k.Value >= 0.03).OrderByDescending(k => k.Value).Take(2).Select(k => k.Key)
						.ToList();
					if (najlepsze.Count > 0)
					{
						cache.Add(L(J.T("    najlepiej z: ", "    best with: ") + Plemiona(najlepsze), Bialy, false));
					}
					if (slabsze.Count > 0)
					{
						cache.Add(L(J.T("    słabiej z: ", "    weaker with: ") + Plemiona(slabsze), Szary, false));
					}
				}
				// Your own games are matched by the option's key name, not by the value used for
				// the stats lookup.
				List<WpisHistorii> mojeGry = historia.Where(h => h.Bohater == bohater.Nazwa).ToList();
				if (mojeGry.Count > 0)
				{
					cache.Add(L(J.T("    Twoje gry: ", "    Your games: ") + mojeGry.Count + J.T(", śr. miejsce ", ", avg. place ") + mojeGry.Average(h => h.Miejsce).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")), Niebieski, false));
				}
			}
			cache.Add(L("", Bialy, false));
			cache.Add(L(J.T("Porównaj plemiona z banerem gry. Dane: Firestone", "Compare tribes with the game banner. Data: Firestone") + (s.Duo ? " (duo)" : "") + J.T(", ostatni patch", ", last patch") + (Bohaterowie.Aktualnosc != null ? " (" + Bohaterowie.Aktualnosc + ")" : "") + ".", Szary, false));
			_kluczOpcji = klucz;
			_liniePanelu = cache;
			linie.AddRange(cache);
		}

		/// <summary>
		/// Maps a turn to the tier planned by its end: turns up to 1 give 1, 2–4 give 2, 5–6 give
		/// 3, 7–8 give 4, 9–10 give 5, and later turns give 6. For example, turn 7 gives 4.
		/// </summary>
		private static int PlanNaKoniecTury(int tura)
		{
			if (tura <= 1)
			{
				return 1;
			}
			if (tura <= 4)
			{
				return 2;
			}
			if (tura <= 6)
			{
				return 3;
			}
			if (tura <= 8)
			{
				return 4;
			}
			if (tura <= 10)
			{
				return 5;
			}
			return 6;
		}

		private static string Stronnicy(int n) => n == 1 ? J.T("1 stronnika", "1 minion") : n + J.T(" stronników", " minions");

		/// <summary>
		/// Builds the leveling advice and picks its colour through kolor. Checks run in order: max
		/// tier first, then low health, then ahead of, on or behind the plan. The gold left after
		/// upgrading is appended at the end.
		/// </summary>
		private string RadaPoziomu(StanGry s, int poziom, out System.Windows.Media.Brush kolor)
		{
			int niski = _notatki.ProgNiskiegoZycia;
			int wysoki = _notatki.ProgWysokiegoZycia;
			int plan = PlanNaKoniecTury(s.Tura);
			string bazaPlanu = J.T("Plan: poziom ", "Plan: tier ") + plan + J.T(" do końca tej tury.", " by the end of this turn.");
			string reszta = null;
			bool stacNaUlepszenie = false;
			// The leftover gold is worked out only outside combat, with a known cost and gold,
			// below tier 6. Example: 7 gold, cost 4 leaves 3; with a minion cost of 3 that is "= 1
			// minion".
			if (!s.Walka && s.KosztUlepszenia >= 0 && s.Zloto >= 0 && poziom < 6)
			{
				int koszt = s.KosztUlepszenia;
				if (s.Zloto >= koszt)
				{
					stacNaUlepszenie = true;
					int zostanieZlota = s.Zloto - koszt;
					int ileStronnikow = zostanieZlota / _notatki.KosztStronnika;
					reszta = J.T("Po ulepszeniu zostanie ", "After upgrading you keep ") + zostanieZlota + " zł" + (ileStronnikow > 0 ? " = " + Stronnicy(ileStronnikow) + "." : J.T(" (bez zakupów).", " (no buys)."));
				}
			}
			if (poziom >= 6)
			{
				kolor = Zielony;
				return J.T("Masz maksymalny poziom. Wzmacniaj planszę.", "You are at max tier. Strengthen your board.");
			}
			string tekst;
			// Known low health takes priority over the plan comparison, so a lagging tier is not
			// urged while health is low.
			if (s.ZnamZycie && s.Zycie <= niski)
			{
				kolor = Czerwony;
				tekst = bazaPlanu + J.T("\nMało życia (", "\nLow health (") + s.Zycie + J.T("): najpierw wzmocnij planszę.\nPodnoś poziom tylko, jeśli od razu da to silniejszą planszę.", "): strengthen your board first.\nLevel up only if it gives a stronger board right away.");
			}
			else if (poziom > plan)
			{
				kolor = Zielony;
				tekst = bazaPlanu + J.T("\nJesteś przed planem – odświeżaj i wzmacniaj planszę.", "\nYou are ahead of plan – roll and strengthen your board.");
			}
			else if (poziom == plan)
			{
				kolor = Zielony;
				tekst = bazaPlanu + J.T("\nJesteś zgodnie z planem.", "\nYou are on plan.");
				if (s.ZnamZycie && s.Zycie >= wysoki)
				{
					tekst += J.T("\nDużo życia – możesz rozważyć szybszy poziom.", "\nHigh health – you can consider leveling faster.");
				}
			}
			else
			{
				kolor = Pomaranczowy;
				int zal = plan - poziom;
				// Example: plan 4 and tier 2 give zal 2, which reads "2 tiers behind plan".
				tekst = bazaPlanu + J.T("\nJesteś ", "\nYou are ") + zal + (zal == 1 ? J.T(" poziom", " tier") : J.T(" poziomy", " tiers")) + J.T(" za planem", " behind plan");
				tekst += stacNaUlepszenie ? J.T(" – stać cię na ulepszenie, podnieś w tej turze.", " – you can afford it, level up this turn.") : J.T(" – rozważ podniesienie w tej turze.", " – consider leveling this turn.");
				if (s.ZnamZycie && s.Zycie < wysoki)
				{
					tekst += J.T("\nŻycia średnio: podnoś, jeśli plansza wygrywa walki.", "\nMedium health: level up if your board wins fights.");
				}
			}
			if (reszta != null)
			{
				tekst = tekst + "\n" + reszta;
			}
			return tekst;
		}

		/// <summary>
		/// Turns a tribe code into a display name. Null or empty means a mixed board. Unknown codes
		/// keep their first letter and lowercase the rest, for example "KOBOLD" becomes "Kobold".
		/// Since empty strings are caught above, the default case always has at least one
		/// character.
		/// </summary>
		public static string Nazwa(string plemie)
		{
			switch (plemie)
			{
				case null:
				case "":
					return J.T("mieszana", "mixed");
				case "BEAST":
					return J.T("Bestie", "Beasts");
				case "DEMON":
					return J.T("Demony", "Demons");
				case "DRAGON":
					return J.T("Smoki", "Dragons");
				case "ELEMENTAL":
					return J.T("Żywiołaki", "Elementals");
				case "MECH":
					return J.T("Mechy", "Mechs");
				case "MURLOC":
					return J.T("Murloki", "Murlocs");
				case "NAGA":
					return J.T("Nagi", "Nagas");
				case "PIRATE":
					return J.T("Piraci", "Pirates");
				case "QUILBOAR":
					return J.T("Kolczozwierze", "Quilboar");
				case "UNDEAD":
					return J.T("Nieumarli", "Undead");
				case "ABERRATION":
					return J.T("Aberracje", "Aberrations");
				default:
					return plemie.Substring(0, 1) + plemie.Substring(1).ToLowerInvariant();
			}
		}

		/// <summary>
		/// Creates the tray icon with its menu, then shows at most one start-up balloon. The order
		/// is: game logging just enabled, then a finished update, then a normal start that is not
		/// an autostart. Any failure is logged and the window runs without an icon.
		/// </summary>
		private void UtworzIkone()
		{
			try
			{
				var menu = new System.Windows.Forms.ContextMenuStrip();
				var pokaz = new System.Windows.Forms.ToolStripMenuItem(J.T("Otwórz menu Trenera", "Open Trener Ustawki menu"));
				pokaz.Font = new System.Drawing.Font(pokaz.Font, System.Drawing.FontStyle.Bold);
				pokaz.Click += delegate
				{
					// Menu and mouse events come from Windows Forms, so opening the WPF menu is
					// queued on the window's Dispatcher.
					Dispatcher.BeginInvoke(new Action(PokazMenu));
				};
				menu.Items.Add(pokaz);
				var okienka = new System.Windows.Forms.ToolStripMenuItem(J.T("Pokaż okienka Trenera", "Show Trener Ustawki windows"));
				okienka.Click += delegate
				{
					PokazNaChwile();
				};
				menu.Items.Add(okienka);
				menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
				var zamknij = new System.Windows.Forms.ToolStripMenuItem(J.T("Zamknij Trenera", "Close Trener Ustawki"));
				zamknij.Click += delegate
				{
					Close();
				};
				menu.Items.Add(zamknij);
				_ikona = new System.Windows.Forms.NotifyIcon
				{
					Icon = IkonaProgramu(),
					Text = J.T("Trener Ustawki (kliknij: menu)", "Trener Ustawki (click: menu)"),
					ContextMenuStrip = menu,
					Visible = true
				};
				// Only the left button opens the menu here. The right button brings up the
				// ContextMenuStrip instead.
				_ikona.MouseClick += delegate(object s, System.Windows.Forms.MouseEventArgs e)
				{
					if (e.Button == System.Windows.Forms.MouseButtons.Left)
					{
						Dispatcher.BeginInvoke(new Action(PokazMenu));
					}
				};
				_ikona.BalloonTipClicked += delegate
				{
					// Clicking the balloon starts an update only when a newer version than this one is
					// known, so other balloons ignore clicks.
					if (Aktualizacje.DostepnaWersja > Aktualizacje.Wersja)
					{
						Aktualizacje.Sprawdz(true);
					}
				};
				if (LogiHearthstone.Wlacz())
				{
					_ikona.ShowBalloonTip(8000, "Trener Ustawki", J.T("Włączyłem zapis logu gry w Hearthstone. Jeśli gra jest włączona, uruchom ją ponownie.", "I enabled Hearthstone game logging. If the game is running, restart it."), System.Windows.Forms.ToolTipIcon.Info);
				}
				else if (_zaktualizowano)
				{
					string zmiany = J.T("Co nowego: ", "What's new: ") + string.Join(" ", Aktualizacje.CoNowego);
					// Long notes are cut to 247 characters plus "...", which keeps them at exactly
					// 250.
					if (zmiany.Length > 250)
					{
						zmiany = zmiany.Substring(0, 247) + "...";
					}
					_ikona.ShowBalloonTip(10000, J.T("Zaktualizowano pomyślnie do wersji ", "Successfully updated to version ") + Aktualizacje.Wersja, zmiany, System.Windows.Forms.ToolTipIcon.Info);
				}
				else if (!_autostart)
				{
					_ikona.ShowBalloonTip(4000, J.T("Trener Ustawki działa", "Trener Ustawki is running"), J.T("Kliknij ikonę Trenera przy zegarze, żeby otworzyć menu.", "Click the Trener Ustawki icon next to the clock to open the menu."), System.Windows.Forms.ToolTipIcon.Info);
				}
			}
			catch (Exception e)
			{
				Pliki.Loguj("Ikona: " + e);
			}
		}

		/// <summary>
		/// Sets a deadline 20 seconds from now in _pokazDo, then redraws at once.
		/// </summary>
		private void PokazNaChwile()
		{
			_pokazDo = DateTime.Now.AddSeconds(20.0);
			Odswiez();
		}

		/// <summary>
		/// Loads the tray icon by trying, in order, an ikona.ico next to the program, the icon tied
		/// to the running executable, and finally a drawn icon. The first two failures are logged
		/// or ignored, so a drawn icon is always the last resort.
		/// </summary>
		private static System.Drawing.Icon IkonaProgramu()
		{
			try
			{
				string plik = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ikona.ico");
				if (System.IO.File.Exists(plik))
				{
					return new System.Drawing.Icon(plik, System.Windows.Forms.SystemInformation.SmallIconSize);
				}
			}
			catch (Exception e)
			{
				Pliki.Loguj("Ikona programu: " + e.Message);
			}
			try
			{
				var zdjeta = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
				if (zdjeta != null)
				{
					return new System.Drawing.Icon(zdjeta, System.Windows.Forms.SystemInformation.SmallIconSize);
				}
			}
			catch (Exception)
			{
			}
			return NarysujIkone();
		}

		/// <summary>
		/// Draws a 32×32 gold circle with a dark outline and a centred bold "T". The GDI objects
		/// are disposed once the bitmap is turned into an icon handle.
		/// </summary>
		private static System.Drawing.Icon NarysujIkone()
		{
			using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(32, 32))
			{
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
				{
					using (System.Drawing.SolidBrush tlo = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(232, 192, 74)))
					{
						using (System.Drawing.Pen obw = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 90, 20), 2f))
						{
							using (System.Drawing.Font czcionka = new System.Drawing.Font("Segoe UI", 17f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
							{
								using (System.Drawing.StringFormat srodek = new System.Drawing.StringFormat
								{
									Alignment = System.Drawing.StringAlignment.Center,
									LineAlignment = System.Drawing.StringAlignment.Center
								})
								{
									g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
									g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
									g.FillEllipse(tlo, 1, 1, 29, 29);
									g.DrawEllipse(obw, 1, 1, 29, 29);
									g.DrawString("T", czcionka, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(0f, 1f, 32f, 32f), srodek);
								}
							}
						}
					}
				}
				return System.Drawing.Icon.FromHandle(bmp.GetHicon());
			}
		}
	}
}
