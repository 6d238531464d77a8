/*
 * Lists the Markdown articles found in the chosen source folder's cikkek subfolder, together with
 * their errors and warnings, and edits each article's metadata in a side form. It also builds the
 * output site and runs a local preview through Generator and Elonezet. Frissit is the hub: it
 * checks the folder on a worker thread and rebuilds the rows, filters, tag list and selection. It
 * runs again after every save, import, fix, rename or build, and whenever the window is activated.
 * While the form is dirty (piszkos), Frissit does nothing, so a reload cannot overwrite unsaved
 * edits. Ir writes every message to both a log file and the messages box.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Synevo.Core;

namespace Synevo.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// First entry of the category filter; Szuro treats it as "no category filter", so a real
	/// category with this exact name could not be filtered on.
	/// </summary>
	private const string MindenKategoria = "Minden kategória";
	
	/// <summary>A használati adatok: a tallózott mappák és a naplófájl (Windows: ...\Synevo\synevo.log).</summary>
	private static readonly string Mappa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synevo");
	
	/// <summary>
	/// Ir appends to this file; NaploMegnyit shows it in Explorer.
	/// </summary>
	private static readonly string NaploFajl = Path.Combine(Mappa, "synevo.log");
	
	/// <summary>
	/// Holds two lines: the source folder, then the output folder. The constructor reads them back
	/// and Ment rewrites the whole file.
	/// </summary>
	private static readonly string MappakFajl = Path.Combine(Mappa, "mappak.txt");
	
	/// <summary>
	/// Ir is also handed to Elonezet as a callback and marshals its UI part through the dispatcher,
	/// so its file appends are serialised with this lock.
	/// </summary>
	private static readonly Lock NaploZar = new();
	
	private static readonly Brush HibaSzin = new SolidColorBrush(Color.FromRgb(176, 0, 32));          // sötét piros, a hibákhoz
	private static readonly Brush FigyelmSzin = new SolidColorBrush(Color.FromRgb(138, 97, 0));       // sötét narancs, a figyelmeztetésekhez
	/// <summary>
	/// Javitas acts on exactly these two codes, so adding a code here needs matching handling
	/// there.
	/// </summary>
	private static readonly string[] Javithato = ["nincs-cikkinfo", "kep-mashol"];                    // ezeket a „Javítás” gomb kezeli

	/// <summary>
	/// The running preview server, or null while stopped; ElonezetValt toggles it and the Closed
	/// handler disposes it.
	/// </summary>
	private Elonezet? elonezet;
	/// <summary>
	/// Re-entrancy guard for Frissit: Activated can fire again while a reload is still awaiting its
	/// worker thread, and that second call just returns.
	/// </summary>
	private bool frissul;

	/// <summary>A listában szereplő cikk, amelynek az adatait éppen az űrlap mutatja (vagy null, ha nincs kijelölt cikk).</summary>
	private CikkSor? szerkesztett;

	/// <summary>
	/// Suggestions from the article text, followed by those from the user's habits; computed once
	/// per form load, then filtered against the typed tags on every keystroke.
	/// </summary>
	private List<string> szovegJavaslat = [];
	/// <summary>
	/// Sorted newest first. It is also the list's ItemsSource, so its default collection view
	/// carries the Szuro filter.
	/// </summary>
	private List<CikkSor> sorok = [];                                        // a teljes lista
	private List<Kategoria> kategoriaLista = [];
	/// <summary>
	/// Every tag used across the articles, grouped by Generator.Slug. Nev is the first spelling met
	/// and Db the number of uses; sorted by count, then by name.
	/// </summary>
	private List<(string Nev, string Slug, int Db)> cimkeLista = [];
	private List<string> sablonLista = [];
	private bool betoltes;                                                   // űrlapot épp töltünk, ne keletkezzen változás
	private bool piszkos;                                                    // mentetlen módosítás az űrlapon
	private List<string> eredetiKategoriak = [];                             // betöltéskor, ehhez mérjük a pipák változását

	public MainWindow()
	{
		// Controls exist only after InitializeComponent, so the folder boxes are filled after it.
		InitializeComponent();
		Directory.CreateDirectory(Mappa);
		if (File.Exists(MappakFajl))
		{
			var m = File.ReadAllLines(MappakFajl);
			// A file with fewer than two lines is ignored, and the boxes keep their initial text.
			if (m is [var forras, var kimenet, ..]) { (Forras.Text, Kimenet.Text) = (forras, kimenet); }
		}
		// Close is cancelled when the user picks Cancel, or when the requested save fails.
		Closing += (_, e) => e.Cancel = !MentetlenRendezve(true);                 // mentetlen módosításnál a bezárást is lehet megszakítani
		// Runs only once closing was allowed. It stops the preview server and stores the folder
		// paths.
		Closed += (_, _) => { elonezet?.Dispose(); Ment(); };
		// Harmless while nothing changed: Frissit returns at once if a reload is running, edits
		// are pending, or the folder has no cikkek subfolder.
		Activated += async (_, _) => await Frissit();                             // máshonnan (pl. Typorából) visszajövet frissül a lista
		KijelolesValtozott(this, new RoutedEventArgs());                          // kezdetben a jobb oldali panel üres
	}
	
	/// <summary>
	/// Overwrites the file with the two current paths, whether or not they are valid.
	/// </summary>
	private void Ment() => File.WriteAllLines(MappakFajl, [Forras.Text, Kimenet.Text]);

	public void Ir(string uzenet)
	{
		lock (NaploZar)
		{
			// A failed append is swallowed, so the message still reaches the window even without a
			// log line.
			try { File.AppendAllText(NaploFajl, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {uzenet}{Environment.NewLine}"); }
			catch (IOException) { }
		}
		// Invoke lets worker threads call Ir; the caller waits until the UI thread has appended
		// the text.
		Dispatcher.Invoke(() => { Uzenetek.AppendText(uzenet + Environment.NewLine); Uzenetek.ScrollToEnd(); });
	}

	// ------------------------------------------------------------- cikkek

	private async void ForrasTallozas(object sender, RoutedEventArgs e)
	{
		var d = new Microsoft.Win32.OpenFolderDialog { Title = "Az oldal mappája (amelyben a cikkek mappa van)" };
		if (d.ShowDialog(this) != true) { return; }
		Forras.Text = d.FolderName;
		if (Kimenet.Text == "")
		{
			// Defaults the output to a kesz-oldal folder beside the source, e.g. C:\web\oldal
			// gives C:\web\kesz-oldal. A root folder has no parent, so the folder itself is used
			// as the base.
			Kimenet.Text = Path.Combine(Path.GetDirectoryName(d.FolderName) ?? d.FolderName, "kesz-oldal");
		}
		await Frissit();
	}

	private async void ForrasValtozott(object sender, RoutedEventArgs e) => await Frissit();

	private void KimenetTallozas(object sender, RoutedEventArgs e)
	{
		var d = new Microsoft.Win32.OpenFolderDialog { Title = "Hova kerüljön a kész oldal?" };
		if (d.ShowDialog(this) == true) { Kimenet.Text = d.FolderName; }
	}

	/// <summary>
	/// The source counts as valid only when it contains a cikkek subfolder; otherwise the status
	/// bar explains the problem.
	/// </summary>
	private bool ForrasRendben()
	{
		if (Directory.Exists(Path.Combine(Forras.Text, "cikkek"))) { return true; }
		Allapot.Text = "Az oldal mappájában nincs cikkek mappa. Válaszd ki a helyes mappát a Tallózás gombbal.";
		return false;
	}

	/// <summary>
	/// Also requires an output folder. The paths are saved only when both checks pass, so builds
	/// and previews persist the folders.
	/// </summary>
	private bool Rendben()
	{
		if (!ForrasRendben()) { return false; }
		if (string.IsNullOrWhiteSpace(Kimenet.Text))
		{
			Allapot.Text = "Add meg, hova kerüljön a kész oldal.";
			return false;
		}

		Ment();
		return true;
	}

	/// <summary>Beolvassa a forrásszöveget és kitölti a listát. A beolvasás háttérszálon fut, hogy a felület ne akadjon meg.</summary>
	private async Task Frissit(string? kijelol = null)
	{
		var forras = Forras.Text;
		// Skipped while another reload runs, while the form has unsaved edits, or when the source
		// lacks a cikkek folder.
		if (frissul || piszkos || !Directory.Exists(Path.Combine(forras, "cikkek"))) { return; }
		frissul = true;
		try
		{
			// The rows are recreated, so the current selection is remembered by slug and restored
			// at the end.
			kijelol ??= (Lista.SelectedItem as CikkSor)?.Cikk.Slug;
			// The folder path is read before Task.Run, so the worker never touches a text box;
			// checking and warnings both run off the UI thread.
			var (cikkek, kategoriak, hibak, figy) = await Task.Run(() =>
			{
				var (c, k, h) = Generator.Ellenoriz(forras);
				return (c, k, h, Generator.Figyelmeztetesek(c, k));
			});
			if (piszkos) { return; }                 // a beolvasás közben kezdett el szerkeszteni
			// Messages are attached to rows by matching slug. Messages whose Cikk is null are
			// site-wide and are shown separately below.
			sorok = cikkek
				.Select(c => new CikkSor(c, [.. hibak.Where(h => h.Cikk == c.Slug)], [.. figy.Where(h => h.Cikk == c.Slug)]))
				.OrderByDescending(s => s.Datum)
				.ToList();
			kategoriaLista = kategoriak;
			sablonLista = Generator.CikkSablonok(forras);
			// Tags with equal Generator.Slug are grouped: if three articles use spellings with the
			// same slug, the first spelling met becomes Nev and Db is 3.
			cimkeLista = cikkek
				.SelectMany(c => c.Cimkek)
				.GroupBy(Generator.Slug)
				.Select(g => (Nev: g.First(), Slug: g.Key, Db: g.Count()))
				.OrderByDescending(t => t.Db).ThenBy(t => t.Nev)
				.ToList();

			// General errors come before general warnings. The block turns red if at least one
			// general error exists, otherwise orange, and is hidden when both lists are empty.
			var altalanos = hibak.Where(h => h.Cikk is null).Select(h => "HIBA: " + h)
				.Concat(figy.Where(h => h.Cikk is null).Select(h => "Figyelem: " + h)).ToList();
			AltalanosHibak.Text = string.Join(Environment.NewLine, altalanos);
			AltalanosHibak.Foreground = hibak.Any(h => h.Cikk is null) ? HibaSzin : FigyelmSzin;
			AltalanosHibak.Visibility = altalanos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

			// The rename combo's items come from the category and tag lists just rebuilt.
			AtnevezesFajtaValtozott(this, new RoutedEventArgs());

			var regiSzuro = KategoriaSzuro.SelectedItem as string;
			var szuroOpciok = new[] { MindenKategoria }.Concat(kategoriak.Select(k => k.Nev)).ToList();
			KategoriaSzuro.ItemsSource = szuroOpciok;
			// Keeps the previously chosen category if it still exists; otherwise the filter falls
			// back to all categories.
			KategoriaSzuro.SelectedItem = regiSzuro is not null && szuroOpciok.Contains(regiSzuro) ? regiSzuro : MindenKategoria;

			// Assigning a new collection gives the list a fresh, unsorted view. The sort
			// descriptions are therefore copied first and re-added afterwards, and the header
			// arrows are restored from them.
			var rendezes = Lista.Items.SortDescriptions.ToList();
			Lista.ItemsSource = sorok;
			CollectionViewSource.GetDefaultView(sorok).Filter = Szuro;
			foreach (var r in rendezes) { Lista.Items.SortDescriptions.Add(r); }
			foreach (var oszlop in Lista.Columns)
			{
				// A column without a matching description gets null, which clears its arrow.
				oszlop.SortDirection = rendezes.Where(r => r.PropertyName == oszlop.SortMemberPath).Select(r => (ListSortDirection?)r.Direction).FirstOrDefault();
			}
			// If the slug no longer exists (renamed or deleted article), the selection becomes
			// null.
			Lista.SelectedItem = sorok.FirstOrDefault(s => s.Cikk.Slug == kijelol);
			CikkekFul.Header = $"Cikkek ({sorok.Count}, hibás: {sorok.Count(s => s.Hibas)}, piszkozat: {sorok.Count(s => s.Piszkozat)})";
		}
		catch (Exception ex) { Ir("A cikkek beolvasása nem sikerült: " + ex.Message); }
		finally { frissul = false; }
	}

	/// <summary>
	/// All three conditions must hold. The search matches anywhere in the title, ignoring case and
	/// diacritics in the current culture, so "cafe" finds "Café".
	/// </summary>
	private bool Szuro(object o)
	{
		var s = (CikkSor)o;
		if (CsakHibas.IsChecked == true && !s.Hibas) { return false; }
		if (KategoriaSzuro.SelectedItem is string k && k != MindenKategoria && !s.Cikk.Kategoriak.Contains(k)) { return false; }
		var kif = Kereses.Text.Trim();
		return kif == ""
		    || CultureInfo.CurrentCulture.CompareInfo.IndexOf(s.Cim, kif, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
	}

	private void SzuroValtozott(object sender, RoutedEventArgs e)
	{
		// The handler can fire during window initialisation, before the list exists or has a
		// source.
		if (Lista?.ItemsSource is not null) { CollectionViewSource.GetDefaultView(Lista.ItemsSource).Refresh(); }
	}

	private void KijelolesValtozott(object sender, RoutedEventArgs e)
	{
		var s = Lista.SelectedItem as CikkSor;
		// Re-selecting the article being edited keeps the form and its pending edits without
		// asking.
		if (s?.Cikk.Slug == szerkesztett?.Cikk.Slug && piszkos) { return; }   // ugyanaz a cikk, mentetlen módosítással: nincs teendő
		// Pending edits are offered for saving with Yes/No only, because a selection change cannot
		// be cancelled. When nothing is pending, this returns at once.
		MentetlenRendezve(false);

		KijeloltCim.Text = s?.Cim ?? "Jelölj ki egy cikket a listában";
		CikkHibak.ItemsSource = s is null ? null : s.Hibak.Select(h => new { Uzenet = h.Uzenet, Szin = HibaSzin })
			.Concat(s.Figyelm.Select(h => new { Uzenet = "Figyelem: " + h.Uzenet, Szin = FigyelmSzin })).ToList();
		// True only for a selected article whose MdFajl is not empty.
		TyporaGomb.IsEnabled = s?.Cikk is { MdFajl: not "" };
		// Articles with errors cannot be previewed.
		CikkElonezetGomb.IsEnabled = s is not null && !s.Hibas;
		JavitasGomb.IsEnabled = s is not null && s.Hibak.Any(h => Javithato.Contains(h.Kod));
		MappaGomb.IsEnabled = s is not null;
		AdatlapBetolt(s);
	}

	// ------------------------------------------------------------- jobb oldali panel

	private void AdatlapBetolt(CikkSor? s)
	{
		// betoltes mutes AdatlapValtozott while the controls are filled, so loading never marks
		// the form dirty.
		betoltes = true;
		szerkesztett = s;
		var cikk = s?.Cikk;
		AdCim.Text = cikk?.Cim ?? "";
		AdDatum.SelectedDate = cikk?.Datum;
		AdSablon.ItemsSource = sablonLista;
		// An article without a template shows "alap".
		AdSablon.SelectedItem = cikk?.Sablon ?? "alap";
		AdKiemelt.IsChecked = cikk?.Kiemelt ?? false;
		AdPiszkozat.IsChecked = cikk?.Piszkozat ?? false;
		List<KatElem> kats = [];
		if (cikk is not null)
		{
			// Menu categories are ticked by slug match, so a differently spelled name still ticks
			// its entry. Names matching no menu entry are appended already ticked with a marker,
			// so saving keeps them.
			var bejelolt = cikk.Kategoriak.Select(Generator.Slug).ToHashSet();
			var nincsmenu = cikk.Kategoriak.Where(k => !kategoriaLista.Any(m => m.Slug == Generator.Slug(k)));
			kats.AddRange(kategoriaLista.Select(k => new KatElem(k.Nev, k.Nev, bejelolt.Contains(k.Slug))));
			kats.AddRange(nincsmenu.Select(k => new KatElem(k, k + " (nincs a menüben)", true)));
		}
		AdKategoriak.ItemsSource = kats;
		// Baseline for KategoriaPipa: the ticks only count as a change while they differ from this
		// list.
		eredetiKategoriak = KatValasztott();
		KatSzoveg();
		AdCimkek.Text = cikk is null ? "" : string.Join(", ", cikk.Cimkek);
		AdLeiras.Text = cikk?.Leiras ?? "";
		// kijelölés nélkül és hibás cikkinfónál az űrlap nem szerkeszthető
		var szerkesztheto = s is not null && !s.Hibak.Any(h => h.Kod == "hibas-cikkinfo");
		foreach (var w in new FrameworkElement[] { AdCim, AdDatum, AdSablon, AdKiemelt, AdPiszkozat,
			AdKategoriak, AdCimkek, CimkeJavaslat, AdLeiras })
		{
			w.IsEnabled = szerkesztheto;
		}
		// Cleared after filling, because change events from the controls could otherwise have set
		// it.
		piszkos = false;
		MentesGomb.IsEnabled = ElvetesGomb.IsEnabled = false;
		betoltes = false;
		// a címkejavaslat: a szövegből és a korábban használtakból
		if (cikk is null)
		{
			szovegJavaslat = [];
		}
		else
		{
			// Suggestions use the article and every loaded article, so the habitual part reflects
			// the whole site.
			var (szoveg, szokas) = Generator.CimkeJavaslat(cikk, sorok.Select(x => x.Cikk).ToList());
			szovegJavaslat = [.. szoveg, .. szokas];
		}
		CimkeJavaslatFrissit();
	}

	private void AdatlapValtozott(object sender, RoutedEventArgs e)
	{
		// Ignores events raised while the form is being filled, or while no article is selected.
		if (betoltes || szerkesztett is null) { return; }
		piszkos = true;
		MentesGomb.IsEnabled = ElvetesGomb.IsEnabled = true;
	}

	/// <summary>
	/// Returns the names of the ticked entries in list order: menu categories first, then unknown
	/// ones.
	/// </summary>
	private List<string> KatValasztott()
		=> (AdKategoriak.ItemsSource as List<KatElem> ?? []).Where(k => k.Bejelolt).Select(k => k.Nev).ToList();

	private void KatSzoveg()
	{
		var v = KatValasztott();
		AdKategoriak.Text = v.Count == 0 ? "– nincs kiválasztva –" : string.Join(", ", v);
	}

	private void KategoriaPipa(object sender, RoutedEventArgs e)
	{
		// Writes the checkbox state back into its KatElem, because KatValasztott reads the model,
		// not the controls.
		if (sender is CheckBox { DataContext: KatElem k } c) { k.Bejelolt = c.IsChecked == true; }
		KatSzoveg();
		// Compared in order with the baseline, so ticking and then unticking the same box leaves
		// the form clean.
		if (!KatValasztott().SequenceEqual(eredetiKategoriak)) { AdatlapValtozott(sender, e); }
	}

	private void KategoriaSorValasztva(object sender, RoutedEventArgs e)
	{
		if (AdKategoriak.SelectedIndex == -1) { return; }
		// Deferred through the dispatcher so it runs after the current selection change completes;
		// the summary text is then restored.
		Dispatcher.BeginInvoke(() => { AdKategoriak.SelectedIndex = -1; KatSzoveg(); });
	}

	private void CimkekValtozott(object sender, RoutedEventArgs e)
	{
		AdatlapValtozott(sender, e);
		CimkeJavaslatFrissit();
	}

	private void CimkeJavaslatFrissit()
	{
		CimkeJavaslat.Children.Clear();
		if (szerkesztett is null) { return; }
		// The text after the last comma is the tag being typed; "alma, ba" gives gepelt as the
		// slug of " ba", and megvan holds the slugs of both parts.
		var reszek = AdCimkek.Text.Split(',');
		var gepelt = Generator.Slug(reszek[^1]);
		var megvan = reszek[..^1].Select(Generator.Slug).Append(gepelt).ToHashSet();
		void Sor(string felirat, IEnumerable<string> nevek, bool csere)
		{
			var panel = new WrapPanel();
			foreach (var nev in nevek)
			{
				var g = new Button { Content = nev, Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(0, 0, 6, 4), FontSize = 12 };
				g.Click += (_, _) =>
				{
					// csere replaces the typed fragment; otherwise the suggestion is appended
					// after it. With "alma, ba", picking "banán" from the habitual row gives
					// "alma, banán, ", and from the text row "alma, ba, banán, ".
					var elobb = string.Join(",", csere ? reszek[..^1] : reszek).Trim().TrimEnd(',').Trim();
					AdCimkek.Text = (elobb == "" ? "" : elobb + ", ") + nev + ", ";
					AdCimkek.Focus(); AdCimkek.CaretIndex = AdCimkek.Text.Length;   // a vessző és szóköz beszúrva, újat lehet gépelni
				};
				panel.Children.Add(g);
			}
			// A row with no buttons is not shown, label included.
			if (panel.Children.Count == 0) { return; }
			panel.Children.Insert(0, new TextBlock { Text = felirat, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 8, 0), FontSize = 12 });
			CimkeJavaslat.Children.Add(panel);
		}
		// a javasolt címkék közül azok, amelyek még nincsenek beírva
		Sor("A szövegből:", szovegJavaslat.Where(n => !megvan.Contains(Generator.Slug(n))), false);
		// Habitual tags must start with the typed slug; at most 12 are shown, most used first.
		Sor("Eddig használt:", cimkeLista.Where(t => !megvan.Contains(t.Slug) && t.Slug.StartsWith(gepelt)).Take(12).Select(t => t.Nev), true);
	}

	/// <summary>Az űrlapot visszaírja a cikkinfo-ba. Hibás adatnál nem ment semmit.</summary>
	private bool AdatlapMent()
	{
		// Nothing is being edited, so there is nothing to save and callers may continue.
		if (szerkesztett is null) { return true; }
		var cikk = szerkesztett.Cikk;
		// The in-memory article is changed before the save is attempted, so a failed save leaves
		// the rejected values in it.
		cikk.Cim = AdCim.Text;
		cikk.Datum = AdDatum.SelectedDate;
		cikk.Sablon = AdSablon.SelectedItem as string;
		cikk.Kiemelt = AdKiemelt.IsChecked == true;
		cikk.Piszkozat = AdPiszkozat.IsChecked == true;
		cikk.Kategoriak = KatValasztott();
		// Tags are split on commas with empty pieces dropped. Duplicates by slug are removed,
		// keeping the first spelling.
		cikk.Cimkek = AdCimkek.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).DistinctBy(Generator.Slug).ToList();
		cikk.Leiras = AdLeiras.Text;
		// Returns an error text, or null on success.
		var hiba = Generator.CikkinfoMent(cikk);
		// The dirty flag stays set when saving fails, so the form keeps the rejected values.
		if (hiba is not null)
		{
			Allapot.Text = "Nem mentettem: " + hiba;
			Ir("HIBA: " + cikk.Slug + ": " + hiba);
			return false;
		}
		piszkos = false;
		Ir("Mentve: " + cikk.Slug);
		Allapot.Text = "Mentve: " + szerkesztett.Cim;
		return true;
	}

	private async void AdatlapMentes(object sender, RoutedEventArgs e)
	{
		// The slug is captured before saving so Frissit can reselect the article. After a failed
		// save, piszkos is still set and Frissit returns at once.
		var slug = szerkesztett?.Cikk.Slug;
		AdatlapMent();
		await Frissit(slug);
	}

	private async void AdatlapElvetes(object sender, RoutedEventArgs e)
	{
		// Reloading the form clears piszkos, which lets the following Frissit run.
		AdatlapBetolt(szerkesztett);
		await Frissit();   // sikertelen mentés után a cikk adatai a lemezről töltődnek újra
	}

	/// <summary>Mentetlen módosítás esetén kérdez. Visszatérés: folytatható-e a művelet (nem mondott Mégsem-et, és a kért mentés nem hiúsult meg).
	/// Bezárásnál (<paramref name="megszakithato"/> = true) a Mégsem megszakítja a bezárást.</summary>
	private bool MentetlenRendezve(bool megszakithato)
	{
		// Clean form or no article: nothing to ask.
		if (!piszkos || szerkesztett is null) { return true; }
		var valasz = MessageBox.Show(this, $"A(z) „{szerkesztett.Cim}” cikk adatai nincsenek elmentve. Elmented?",
			"MD2HTML generátor", megszakithato ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Question);
		if (valasz == MessageBoxResult.Cancel) { return false; }
		// a sikertelen mentés a bezárást (és az átnevezést) megszakítja
		if (valasz == MessageBoxResult.Yes && !AdatlapMent() && megszakithato) { return false; }
		// After No, or after a failed save on a selection change, the edits are dropped by
		// clearing the flag.
		piszkos = false;
		// Queued rather than awaited, so the reload runs after the current selection handling has
		// finished.
		if (!megszakithato) { Dispatcher.InvokeAsync(() => Frissit()); }   // másik cikk kijelölésénél a lista az új kijelöléshez igazodik
		return true;
	}

	// ------------------------------------------------------------- alulsó gombok

	private async void UjCikk(object sender, RoutedEventArgs e)
	{
		if (!ForrasRendben()) { return; }
		if (string.IsNullOrWhiteSpace(UjCim.Text))
		{
			Allapot.Text = "Írd be az új cikk címét a gomb melletti mezőbe.";
			return;
		}
		// Returns the new .md path, or null together with an error text.
		var (md, hiba) = Generator.UjCikk(Forras.Text, UjCim.Text);
		if (md is null)
		{
			Allapot.Text = "Az új cikk nem jött létre: " + hiba;
			return;
		}
		Ir("Új cikk: " + md);
		UjCim.Clear();
		// An article's slug is the name of its folder, so this selects the new row.
		await Frissit(Path.GetFileName(Path.GetDirectoryName(md)));
		Megnyit(md);
		Allapot.Text = "Az új cikk megnyílt Typorában. A kategóriát jobb oldalt, az adatlapon jelöld be.";
	}

	private async void Behozas(object sender, RoutedEventArgs e)
	{
		if (!ForrasRendben()) { return; }
		var d = new Microsoft.Win32.OpenFileDialog { Title = "Régi cikk(ek) kiválasztása", Filter = "Markdown cikk (*.md)|*.md", Multiselect = true };
		if (d.ShowDialog(this) != true) { return; }
		var forras = Forras.Text;
		string? utolso = null;
		var db = 0;
		var hibaDb = 0;
		foreach (var f in d.FileNames)
		{
			// Files are imported one at a time on a worker thread; one file's errors do not stop
			// the rest.
			var (md, hibak) = await Task.Run(() => Generator.Importal(forras, f));
			foreach (var h in hibak) { Ir("HIBA: " + h); }
			hibaDb += hibak.Count;
			if (md is not null)
			{
				db++;
				// The last successful import is the one selected after the reload.
				utolso = Path.GetFileName(Path.GetDirectoryName(md));
				Ir("Behozva: " + f + " → " + md);
			}
		}
		await Frissit(utolso);
		Allapot.Text = $"{db} cikk behozva" + (hibaDb > 0 ? $", {hibaDb} hiba (részletek az Üzenetek fülön)" : "") + ". A kategóriát jobb oldalt, az adatlapon jelöld be.";
	}

	private async void Javitas(object sender, RoutedEventArgs e)
	{
		if (Lista.SelectedItem is not CikkSor s) { return; }
		var cikk = s.Cikk;
		// Creates a missing cikkinfo first, then brings misplaced images into the article folder.
		// The result lists the images that could not be found.
		var nincs = await Task.Run(() =>
		{
			if (s.Hibak.Any(h => h.Kod == "nincs-cikkinfo")) { Generator.CikkinfoLetrehoz(cikk.Mappa); }
			return s.Hibak.Any(h => h.Kod == "kep-mashol") ? Generator.KepekBehozasa(cikk.Mappa, cikk.MdFajl, cikk.Mappa) : [];
		});
		foreach (var k in nincs) { Ir($"HIBA: {cikk.Slug}: nem található kép: {k}"); }
		await Frissit(cikk.Slug);
		Allapot.Text = nincs.Count > 0
			? $"{nincs.Count} kép az eredeti helyén sincs meg; ezeket kézzel kell a cikk mappájába másolni."
			: "Javítva. Ami még a listában maradt, azt kézzel kell rendezni.";
	}

	private void TyporaMegnyit(object sender, RoutedEventArgs e)
	{
		if (Lista.SelectedItem is CikkSor { Cikk.MdFajl: not "" } s) { Megnyit(s.Cikk.MdFajl); }
	}

	private void Megnyit(string fajl)
	{
		// UseShellExecute opens the file with the program associated with .md; Win32Exception is
		// thrown when no program is associated.
		try { Process.Start(new ProcessStartInfo(fajl) { UseShellExecute = true }); }
		catch (Win32Exception)
		{
			Allapot.Text = "A .md fájlokhoz nincs program rendelve. Nyisd meg Typorában (Fájl → Megnyitás), vagy állítsd be a Windowsban, hogy a .md fájlokat a Typora nyissa.";
		}
	}

	private void CikkMappa(object sender, RoutedEventArgs e)
	{
		if (Lista.SelectedItem is CikkSor s) { Process.Start("explorer.exe", s.Cikk.Mappa); }
	}

	/// <summary>A kijelölt cikket megnyitja a böngészőben; ha az előnézet nem fut, előbb elindítja.</summary>
	private async void CikkElonezet(object sender, RoutedEventArgs e)
	{
		if (Lista.SelectedItem is not CikkSor s) { return; }
		if (elonezet is null && !await ElonezetIndit()) { return; }
		// Preview URL is the server base plus the escaped slug and a slash, e.g. slug "elso cikk"
		// gives "elso%20cikk/".
		Process.Start(new ProcessStartInfo(elonezet!.Cim + Uri.EscapeDataString(s.Cikk.Slug) + "/") { UseShellExecute = true });
	}

	private async void Gyartas(object sender, RoutedEventArgs e)
	{
		if (!Rendben()) { return; }
		var forras = Forras.Text;
		var kimenet = Kimenet.Text;
		GyartasGomb.IsEnabled = false;
		Uzenetek.Clear();
		Allapot.Text = "Gyártás…";
		var ido = Stopwatch.StartNew();
		try
		{
			// An out value cannot leave the lambda directly, so it is returned in a tuple with the
			// error list.
			var (hibak, v) = await Task.Run(() => (Generator.Build(forras, kimenet, false, out var valt), valt));
			if (hibak.Count == 0)
			{
				Ir($"Kész: {kimenet} ({ido.ElapsedMilliseconds} ms)");
				Allapot.Text = "Kész, hiba nélkül. " + ValtozasokMutat(v);
			}
			else
			{
				foreach (var h in hibak) { Ir("HIBA: " + h); }
				Allapot.Text = $"{hibak.Count} hiba, a kész oldal nem változott. A hibás cikkek pirosak a listában; javítsd őket, és nyomd meg újra a Gyártást.";
			}
		}
		catch (Exception ex)
		{
			Ir("VÁRATLAN HIBA: " + ex);
			Allapot.Text = "Váratlan hiba történt. A Napló gombbal megnyitható fájlt küldd el.";
		}
		finally { GyartasGomb.IsEnabled = true; }
		// Runs even after a failed build, so the list's error marks match the latest check.
		await Frissit();
	}

	/// <summary>A feltöltendő és a törölhető fájlok listáját kiírja az Eszközök fülre és a naplóba; az állapotsor szövegét adja vissza.</summary>
	private string ValtozasokMutat(Valtozasok v)
	{
		// Each vanished URL is logged at once. In the changed-files case it is repeated in the
		// list.
		foreach (var c in v.MegszuntCikkek) { Ir($"FIGYELEM: megszűnt a(z) /{c}/ webcím (átnevezett, törölt vagy piszkozattá tett cikk); a rá mutató régi linkek nem működnek."); }
		List<string> sorok = [];
		if (v.Elso) { sorok.Add("Első gyártás: a kész oldal mappájának teljes tartalmát fel kell tölteni."); }
		else if (v.Uj.Count + v.Modosult.Count + v.Torolt.Count == 0) { sorok.Add("Nincs változás a legutóbbi gyártáshoz képest, nincs mit feltölteni."); }
		else
		{
			// New and modified files both need uploading, e.g. 2 new and 3 modified give "(5
			// fájl)".
			sorok.Add($"Feltöltendő ({v.Uj.Count + v.Modosult.Count} fájl):");
			sorok.AddRange(v.Uj.Select(f => "  " + f + "   (új)"));
			sorok.AddRange(v.Modosult.Select(f => "  " + f));
			if (v.Torolt.Count > 0)
			{
				sorok.Add("");
				sorok.Add($"Törölhető a tárhelyről ({v.Torolt.Count} fájl):");
				sorok.AddRange(v.Torolt.Select(f => "  " + f));
			}
			foreach (var c in v.MegszuntCikkek)
			{
				sorok.Add("");
				sorok.Add($"FIGYELEM: megszűnt a(z) /{c}/ webcím; a rá mutató régi linkek nem működnek.");
			}
		}
		ValtozasLista.Text = $"Gyártás: {DateTime.Now:yyyy.MM.dd. HH:mm}{Environment.NewLine}" + string.Join(Environment.NewLine, sorok);
		Ir(string.Join(Environment.NewLine, sorok));
		return v.Elso
			? "A „Kész oldal mappája” teljes tartalmát kell feltölteni."
			: $"Feltöltendő: {v.Uj.Count + v.Modosult.Count} fájl, törölhető: {v.Torolt.Count} (lista az Eszközök fülön)." + (v.MegszuntCikkek.Count > 0 ? $" FIGYELEM: {v.MegszuntCikkek.Count} cikk webcíme megszűnt." : "");
	}

	// ------------------------------------------------------------- eszközök fül

	private void AtnevezesFajtaValtozott(object sender, RoutedEventArgs e)
	{
		// Null while the window is still being built. The typed text is kept, because replacing
		// ItemsSource can change it.
		if (AtnevRegi is null) { return; }
		var beirt = AtnevRegi.Text;
		AtnevRegi.ItemsSource = AtnevKategoria.IsChecked == true ? kategoriaLista.Select(k => k.Nev).ToList() : cimkeLista.Select(t => t.Nev).ToList();
		AtnevRegi.Text = beirt;
	}

	private async void Atnevezes(object sender, RoutedEventArgs e)
	{
		// Pending edits must be settled first; Cancel or a failed save aborts the rename.
		if (!ForrasRendben() || !MentetlenRendezve(true)) { return; }
		var kat = AtnevKategoria.IsChecked == true;
		var regi = AtnevRegi.Text.Trim();
		var uj = AtnevUj.Text.Trim();
		if (regi == "" || uj == "")
		{
			Allapot.Text = "Add meg a régi és az új nevet is.";
			return;
		}
		// Counts articles carrying the old name, matched by slug, for the confirmation text.
		var db = sorok.Count(s => (kat ? s.Cikk.Kategoriak : s.Cikk.Cimkek).Any(n => Generator.Slug(n) == Generator.Slug(regi)));
		var nevtipus = kat ? "kategóriát" : "címkét";
		var valasz = MessageBox.Show(this, $"A(z) „{regi}” {nevtipus} „{uj}” névre írom át {db} cikkben" + (kat ? " és a menüben (kategoriak.yml)" : "") + ". Ha az új név már létezik, a kettő összevonódik. Mehet?",
			"MD2HTML generátor", MessageBoxButton.YesNo, MessageBoxImage.Question);
		if (valasz != MessageBoxResult.Yes) { return; }
		var forras = Forras.Text;
		var (modosult, hibak) = await Task.Run(() => Generator.Atnevez(forras, kat, regi, uj));
		foreach (var h in hibak) { Ir("HIBA: " + h); }
		Ir($"Átnevezés: {regi} → {uj}, {modosult} cikk módosult");
		Allapot.Text = $"{modosult} cikk módosult" + (hibak.Count > 0 ? $", {hibak.Count} hiba (részletek az Üzenetek fülön)." : ".");
		AtnevUj.Clear();
		await Frissit();
	}

	// ------------------------------------------------------------- gombok

	private async void ElonezetValt(object sender, RoutedEventArgs e)
	{
		if (elonezet is not null)
		{
			// Disposing stops the server, and null lets the next click start a new one.
			elonezet.Dispose();
			elonezet = null;
			ElonezetGomb.Content = "Előnézet";
			Allapot.Text = "Az előnézet leállt.";
			return;
		}
		if (await ElonezetIndit()) { Process.Start(new ProcessStartInfo(elonezet!.Cim) { UseShellExecute = true }); }
	}

	private async Task<bool> ElonezetIndit()
	{
		if (!Rendben()) { return false; }
		var forras = Forras.Text;
		// Preview output goes to a sibling folder, e.g. C:\web\kesz-oldal\ becomes
		// C:\web\kesz-oldal-elonezet. Trailing separators are trimmed so the suffix does not
		// create a subfolder.
		var kimenet = Kimenet.Text.TrimEnd('\\', '/') + "-elonezet";
		ElonezetGomb.IsEnabled = false;
		Uzenetek.Clear();
		try
		{
			// Tries ports 5055 through 5064. An HttpListenerException on 5055–5063 moves on to the
			// next port; on 5064 it reaches the outer catch. So after the loop elonezet is always
			// set.
			var port = 5055;
			while (port < 5065 && elonezet is null)
			{
				try { elonezet = await Task.Run(() => new Elonezet(forras, kimenet, port, Ir)); }
				catch (System.Net.HttpListenerException) when (port < 5064) { }
				port++;
			}
			ElonezetGomb.Content = "Előnézet leállítása";
			Allapot.Text = "Az előnézet fut: " + elonezet!.Cim + " Ha egy cikket elmentesz, a böngésző magától frissül.";
			return true;
		}
		catch (Exception ex)
		{
			Ir("Az előnézet nem indul: " + ex.Message);
			Allapot.Text = "Az előnézet nem indult el, a részletek az Üzenetek fülön és a naplóban.";
			return false;
		}
		finally { ElonezetGomb.IsEnabled = true; }
	}

	private void KimenetMegnyit(object sender, RoutedEventArgs e)
	{
		if (Directory.Exists(Kimenet.Text)) { Process.Start("explorer.exe", Kimenet.Text); }
		else { Allapot.Text = "A kész oldal még nem készült el: nyomd meg a Gyártást."; }
	}

	private void NaploMegnyit(object sender, RoutedEventArgs e)
	{
		// The /select argument opens Explorer with the log file highlighted.
		if (File.Exists(NaploFajl)) { Process.Start("explorer.exe", "/select,\"" + NaploFajl + "\""); }
		else { Allapot.Text = "Még nincs napló."; }
	}
}
