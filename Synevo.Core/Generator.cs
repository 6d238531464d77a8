/*
 * Turns a site folder into a static website and edits that folder. Ellenoriz reads kategoriak.yml,
 * webhely.yml, the template names and each cikkek subfolder (cikkinfo.yml plus its first .md) into
 * Cikk objects, and adds any problems it finds to one Hiba list that the caller owns. Build runs
 * Ellenoriz and returns before touching the output if any non-draft error remains. Otherwise it
 * renders every page and image into an in-memory map of output path to bytes, then writes only new
 * or changed files and deletes the ones no longer produced. The editing methods write cikkinfo.yml
 * through the same YAML settings the reader uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using SkiaSharp;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.Converters;
using YamlDotNet.Serialization.NamingConventions;

namespace Synevo.Core;

/// <summary>
/// A webhely mappájának beolvasása és ellenőrzése, a kész oldal gyártása és a cikkek
/// adatainak írása.
/// </summary>
public static class Generator
{
    /// <summary>Typora tables and task lists need the advanced extensions; the precise source
    /// locations let image links be rewritten in place.</summary>
    static readonly MarkdownPipeline Csovezetek = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().UsePreciseSourceLocation().Build();

    // A dátum "yyyy-MM-dd" alakban, helyi időként: így nem csúszik el egy napot.
    static readonly DateTimeConverter DatumAlak = new(DateTimeKind.Local, null, false, "yyyy-MM-dd");
    /// <summary>
    /// CamelCase naming maps YAML keys such as cim, datum and kategoriak to the Cim, Datum and
    /// Kategoriak properties. Reader and writer share the date converter, so a date read from
    /// cikkinfo.yml is written back in the same yyyy-MM-dd form.
    /// </summary>
    static readonly IDeserializer YamlOlvaso = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).WithTypeConverter(DatumAlak).Build();
    /// <summary>
    /// OmitNull leaves null properties out of the written YAML, so a Cikk without a Datum or Sablon
    /// produces no datum or sablon key.
    /// </summary>
    static readonly ISerializer YamlIro = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).WithTypeConverter(DatumAlak)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build();

    /// <summary>
    /// Lowercases the text, strips accents and turns every run of other characters into one hyphen,
    /// trimmed at both ends: " --ŐS és Ű 2026-- " becomes "-os-es-u-2026-" and then "os-es-u-2026".
    /// Letters with no a–z base after decomposition vanish, so a title written only in them yields
    /// "", which callers treat as no usable slug. Names are compared through this method
    /// throughout, so "Kert" and "kert " count as one.
    /// </summary>
    public static string Slug(string s)
    {
        // FormD splits á into a + accent, and the accents are dropped.
        var sb = new StringBuilder();
        foreach (var ch in s.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return Regex.Replace(sb.ToString(), "[^a-z0-9]+", "-").Trim('-');
    }

    /// <summary>A kép kicsinyített változatának útvonala: <c>kepek/a.jpg</c> → <c>kepek/a-kicsi.jpg</c>.</summary>
    public static string KicsiNev(string kep)
    {
        var pont = kep.LastIndexOf('.');
        // With no dot after the last slash the suffix goes at the end (kepek.v2/a becomes
        // kepek.v2/a-kicsi); otherwise it goes before the extension. With neither a dot nor a
        // slash both indexes are -1, so the first branch applies.
        return pont <= kep.LastIndexOf('/') ? kep + "-kicsi" : kep[..pont] + "-kicsi" + kep[pont..];
    }

    public static List<string> CikkSablonok(string forras)
    {
        var mappa = Path.Combine(forras, "sablonok");
        var nevek = Directory.Exists(mappa) ? Directory.GetFiles(mappa, "*.html").Select(f => Path.GetFileNameWithoutExtension(f)) : [];
        // alap always comes first, even without an alap.html, because pages fall back to the
        // built-in template. The other *.html names follow in ordinal order, and a missing
        // sablonok folder leaves just ["alap"].
        return ["alap", .. nevek.Where(n => n != "alap").Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Every folder under cikkek yields a Cikk, however broken, so callers see all slugs alongside
    /// the errors. An unreadable kategoriak.yml gives an empty menu and one error with no article.
    /// </summary>
    public static (List<Cikk>, List<Kategoria>, List<Hiba>) Ellenoriz(string forras)
    {
        List<Hiba> hibak = [];
        var menu = YamlOlvas<List<string>>(Path.Combine(forras, "kategoriak.yml"), null, hibak) ?? [];
        // The result is discarded; the call only records errors from an unreadable webhely.yml.
        WebhelyOlvas(forras, hibak);
        var sablonok = CikkSablonok(forras);
        List<Cikk> cikkek = [];
        foreach (var mappa in CikkMappak(forras))
        {
            var (cikk, olvashato) = CikkinfoOlvas(mappa, hibak);
            // olvashato is false when cikkinfo.yml is missing or unreadable. The title and
            // template checks are skipped then, since they would only judge the empty default
            // Cikk.
            if (olvashato && string.IsNullOrWhiteSpace(cikk.Cim))
                hibak.Add(new Hiba(cikk.Slug, "Nincs címe a cikknek.", "cim"));
            // A null Sablon means the default template. Only a named template missing from
            // CikkSablonok is an error, and "alap" always passes.
            if (olvashato && cikk.Sablon is not null && !sablonok.Contains(cikk.Sablon))
                hibak.Add(new Hiba(cikk.Slug, $"Nincs „{cikk.Sablon}” nevű sablon a sablonok mappában.", "sablon"));
            // Runs even when the info is unreadable, so a missing .md or image is still reported
            // for that folder.
            MarkdownOlvas(cikk, hibak);
            cikkek.Add(cikk);
        }
        // Categories keep their kategoriak.yml order. Each gets its Slug, which Figyelmeztetesek
        // and Build match article categories against.
        return (cikkek, menu.Select(n => new Kategoria(n, Slug(n))).ToList(), hibak);
    }

    /// <summary>
    /// Reports gaps that Build does not check. All name comparisons go through Slug, so an article
    /// category "kert" matches the menu entry "Kert". Image warnings carry no field code, and the
    /// final loop reports menu entries that no article uses, with no article name.
    /// </summary>
    public static List<Hiba> Figyelmeztetesek(List<Cikk> cikkek, List<Kategoria> kategoriak)
    {
        var menu = kategoriak.Select(k => k.Slug).ToHashSet();
        List<Hiba> figy = [];
        foreach (var c in cikkek)
        {
            if (string.IsNullOrWhiteSpace(c.Leiras)) figy.Add(new Hiba(c.Slug, "Nincs leírása (ezt mutatják a keresők).", "leiras"));
            if (c.Kategoriak.Count == 0) figy.Add(new Hiba(c.Slug, "Nincs kategóriája.", "kategoriak"));
            foreach (var k in c.Kategoriak.Where(k => !menu.Contains(Slug(k))))
                figy.Add(new Hiba(c.Slug, $"A(z) „{k}” kategória nincs a menüben (kategoriak.yml).", "kategoriak"));
            foreach (var (_, url) in c.KepLeirasok.Where(k => string.IsNullOrWhiteSpace(k.Felirat)))
                figy.Add(new Hiba(c.Slug, $"Nincs leírása a képnek: {url}"));
        }
        foreach (var k in kategoriak.Where(k => !cikkek.Any(c => c.Kategoriak.Any(n => Slug(n) == k.Slug))))
            figy.Add(new Hiba(null, $"A(z) „{k.Nev}” menüpontba egy cikk sem tartozik."));
        return figy;
    }

    /// <summary>
    /// Returns two lists of other articles' tags, each holding up to ten. The first has tags whose
    /// slug starts a word of this article's title and text; the second has tags used by articles
    /// sharing a category, minus the first list. Tags are grouped by slug and this article's own
    /// tags are excluded. Groups rank by how often they occur, ties keep first-seen order, and the
    /// first spelling is returned.
    /// </summary>
    public static (List<string>, List<string>) CimkeJavaslat(Cikk cikk, List<Cikk> cikkek)
    {
        var masok = cikkek.Where(c => c.Slug != cikk.Slug).ToList();
        var sajat = cikk.Cimkek.Select(Slug).ToHashSet();
        // A címke a szöveg egy szavának elején áll, ha a szöveg slugjában "-" után következik.
        var szoveg = "-" + Slug(cikk.Cim + " " + cikk.Szoveg);
        var kategoriak = cikk.Kategoriak.Select(Slug).ToHashSet();
        List<string> Javasol(IEnumerable<Cikk> honnan, Func<string, bool> jo) => honnan
            .SelectMany(c => c.Cimkek).GroupBy(Slug)
            .Where(g => g.Key != "" && !sajat.Contains(g.Key) && jo(g.Key))
            .OrderByDescending(g => g.Count()).Take(10).Select(g => g.First()).ToList();
        // With title "Tavasz a Kertben" and text "Metszés és rózsák.", szoveg is
        // "-tavasz-a-kertben-metszes-es-rozsak". Here "-kert" and "-rozsa" match as word starts
        // and "-metszes" as a whole word, while "-teto" does not, so kert, rozsa and metszes
        // qualify.
        var szovegbol = Javasol(masok, s => szoveg.Contains("-" + s));
        // The two lists are shown together, so the second leaves out what the first offers.
        var rokonokbol = Javasol(masok.Where(c => c.Kategoriak.Any(k => kategoriak.Contains(Slug(k)))),
            s => !szovegbol.Any(n => Slug(n) == s));
        return (szovegbol, rokonokbol);
    }

    /// <summary>
    /// Same build, with the change report discarded.
    /// </summary>
    public static List<Hiba> Build(string forras, string kimenet, bool inkrementalis) => Build(forras, kimenet, inkrementalis, out _);

    /// <summary>
    /// inkrementalis only affects copied files (images and template-folder assets): an existing
    /// output copy at least as new as its source is kept without being read. Pages are always
    /// regenerated and then compared byte by byte.
    /// </summary>
    public static List<Hiba> Build(string forras, string kimenet, bool inkrementalis, out Valtozasok valtozasok)
    {
        var (cikkek, menu, hibak) = Ellenoriz(forras);
        // Drafts are not published, so their errors do not stop the build.
        var piszkozatok = cikkek.Where(c => c.Piszkozat).Select(c => c.Slug).ToHashSet();
        // Errors with no article (site files) are never filtered out; only those of draft slugs
        // are.
        hibak = hibak.Where(h => h.Cikk is null || !piszkozatok.Contains(h.Cikk)).ToList();
        valtozasok = new Valtozasok(false, [], [], []);
        // Returning here leaves the output folder untouched, with an empty change report.
        if (hibak.Count > 0) return hibak;
        var webhely = WebhelyOlvas(forras, hibak);
        // Featured articles come first (true sorts above false when descending), then newest
        // InfoIdo. This order is reused by the home, tag and category lists.
        var kiadott = cikkek.Where(c => !c.Piszkozat).OrderByDescending(c => c.Kiemelt).ThenByDescending(c => c.InfoIdo).ToList();

        // Minden kimeneti fájl a tartalmával; null: a kimenetben levő kép friss, marad.
        var fajlok = new SortedDictionary<string, byte[]?>(StringComparer.Ordinal);
        // Records a copied file. In incremental mode, an output file whose write time is not older
        // than the source's is stored as null, meaning keep it as is; the shrunken copy is also
        // judged against the original image's time. Otherwise the bytes are read, and shrunk when
        // kicsi is set.
        void Masol(string cel, string forrasFajl, bool kicsi)
        {
            var ut = Path.Combine(kimenet, cel);
            fajlok[cel] = inkrementalis && File.Exists(ut) && File.GetLastWriteTimeUtc(ut) >= File.GetLastWriteTimeUtc(forrasFajl) ? null
                : kicsi ? Kicsinyit(File.ReadAllBytes(forrasFajl)) : File.ReadAllBytes(forrasFajl);
        }
        // Built once and shared by every page. Names are escaped and links use the slug.
        var menuHtml = string.Join("\n", menu.Select(k => $"<a href=\"/kategoria/{k.Slug}/\">{Kodol(k.Nev)}</a>"));
        void Oldal(string ut, string? sablon, string cim, string? leiras, string tartalom)
        {
            var sablonFajl = Path.Combine(forras, "sablonok", (sablon ?? "alap") + ".html");
            // Every value is HTML-escaped except menu and tartalom, which are already HTML.
            var ertekek = new Dictionary<string, string>
            {
                ["webhely"] = Kodol(webhely.Nev), ["alcim"] = Kodol(webhely.Alcim), ["cim"] = Kodol(cim), ["leiras"] = Kodol(leiras),
                ["menu"] = menuHtml, ["tartalom"] = tartalom, ["url"] = Kodol((webhely.Url ?? "").TrimEnd('/') + "/" + ut.Replace("index.html", "")),
            };
            // One pass, so a placeholder inside an article's text stays as it is.
            var html = Regex.Replace(File.Exists(sablonFajl) ? File.ReadAllText(sablonFajl) : AlapSablon, @"\{\{(\w+)\}\}",
                m => ertekek.GetValueOrDefault(m.Groups[1].Value, m.Value));
            // A placeholder with no value, such as {{valami}}, stays as written. The page is
            // stored as UTF-8 bytes, the form the write step compares against existing files.
            fajlok[ut] = Encoding.UTF8.GetBytes(html);
        }

        foreach (var c in kiadott)
        {
            // The date comes first, then each category linked by slug, e.g.
            // <time>2026.03.01.</time> · <a href="/kategoria/kert/">Kert</a>.
            var info = $"<p class=\"info\"><time>{c.InfoIdo:yyyy.MM.dd.}</time>"
                + string.Concat(c.Kategoriak.Select(k => $" · <a href=\"/kategoria/{Slug(k)}/\">{Kodol(k)}</a>")) + "</p>\n";
            // Omitted when the article has no tags.
            var cimkek = c.Cimkek.Count == 0 ? "" : "<p class=\"cimkek\">"
                + string.Join(" ", c.Cimkek.Select(t => $"<a href=\"/cimke/{Slug(t)}/\">{Kodol(t)}</a>")) + "</p>\n";
            Oldal($"{c.Slug}/index.html", c.Sablon, c.Cim, c.Leiras, info + c.Tartalom + cimkek);
            // Image paths are relative to the article folder, so kepek/rozsa.png is written as
            // tavasz/kepek/rozsa.png plus the shrunken tavasz/kepek/rozsa-kicsi.png.
            foreach (var k in c.Kepek)
            {
                Masol($"{c.Slug}/{k}", Path.Combine(c.Mappa, k), false);
                Masol($"{c.Slug}/{KicsiNev(k)}", Path.Combine(c.Mappa, k), true);
            }
        }

        // A címkefelhő: a méret 1-től 5-ig nő a cikkek számával.
        var cimkeLista = kiadott.SelectMany(c => c.Cimkek).GroupBy(Slug).Where(g => g.Key != "")
            .Select(g => new Cimke(g.First(), g.Key, kiadott.Where(c => c.Cimkek.Any(t => Slug(t) == g.Key)).ToList()))
            .OrderBy(t => t.Slug, StringComparer.Ordinal).ToList();
        // DefaultIfEmpty(1) keeps Max from throwing when no article has a tag.
        var legtobb = cimkeLista.Select(t => t.Cikkek.Count).DefaultIfEmpty(1).Max();
        // Integer scaling from 1 for a single article up to 5 for the most used. With counts 2 and
        // 1, legtobb is 2, so 1+(2-1)*4/1 = 5 and 1+0 = 1; with legtobb 4, a count of 2 gives
        // 1+4/3 = 2. When every tag has one article the divisor stays 1 and all get size 1.
        foreach (var t in cimkeLista) t.Meret = 1 + (t.Cikkek.Count - 1) * 4 / Math.Max(1, legtobb - 1);
        // No heading and no cloud at all when there are no tags.
        var felho = cimkeLista.Count == 0 ? "" : "<h2>Címkék</h2>\n<p class=\"cimkefelho\">"
            + string.Join("\n", cimkeLista.Select(t => $"<a class=\"meret-{t.Meret}\" href=\"/cimke/{t.Slug}/\">{Kodol(t.Nev)}</a>")) + "</p>\n";
        // The home page lists every published article and uses the site subtitle as its
        // description.
        Oldal("index.html", null, "Kezdőlap", webhely.Alcim, Lista(kiadott) + felho);
        foreach (var t in cimkeLista)
            Oldal($"cimke/{t.Slug}/index.html", null, t.Nev, null, $"<h1>Címke: {Kodol(t.Nev)}</h1>\n" + Lista(t.Cikkek));
        // Category pages come from the menu and from every category a published article uses,
        // grouped by slug. An unused menu entry still gets an empty page, and a category missing
        // from the menu gets one too. The menu spelling wins because it is listed first.
        foreach (var g in menu.Select(k => k.Nev).Concat(kiadott.SelectMany(c => c.Kategoriak)).GroupBy(Slug).Where(g => g.Key != ""))
            Oldal($"kategoria/{g.Key}/index.html", null, g.First(), null,
                $"<h1>{Kodol(g.First())}</h1>\n" + Lista(kiadott.Where(c => c.Kategoriak.Any(k => Slug(k) == g.Key))));
        Oldal("404.html", null, "Nincs ilyen oldal", null, "<h1>Nincs ilyen oldal</h1>\n<p>A keresett oldal nem létezik. <a href=\"/\">Vissza a kezdőlapra</a></p>\n");
        var sablonMappa = Path.Combine(forras, "sablonok");
        if (Directory.Exists(sablonMappa))
            foreach (var f in Directory.GetFiles(sablonMappa, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(sablonMappa, f).Replace('\\', '/');
                // Files directly in sablonok that end in .html are templates and are not copied.
                // Anything else, including .html files in subfolders, is copied under the same
                // relative path, e.g. sablonok/css/a.css to css/a.css.
                if (rel.Contains('/') || !rel.EndsWith(".html")) Masol(rel, f, false);
            }

        // Összevetés a kimenettel: csak az új és a módosult fájl íródik, a már nem gyártott törlődik.
        var teljes = Path.GetFullPath(kimenet).TrimEnd('\\', '/');
        // An output folder that is missing or empty counts as the first build, so nothing existing
        // is compared or deleted.
        var elso = !Directory.Exists(teljes) || !Directory.EnumerateFileSystemEntries(teljes).Any();
        var meglevo = elso ? [] : Directory.GetFiles(teljes, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(teljes, f).Replace('\\', '/')).ToHashSet();
        // Null entries are keys of fajlok, so a kept image is not deleted.
        var torolt = meglevo.Where(f => !fajlok.ContainsKey(f)).Order(StringComparer.Ordinal).ToList();
        foreach (var f in torolt)
        {
            File.Delete(Path.Combine(teljes, f));
            // After each deletion, empty parent folders are removed upward until the root or a
            // non-empty folder: deleting cimke/to/index.html removes cimke/to but stops at cimke
            // while other tags remain. The loop halts at the root because teljes had its trailing
            // separator trimmed, matching what GetDirectoryName returns.
            for (var d = Path.GetDirectoryName(Path.Combine(teljes, f))!; d != teljes && !Directory.EnumerateFileSystemEntries(d).Any(); d = Path.GetDirectoryName(d)!)
                Directory.Delete(d);
        }
        List<string> uj = [], modosult = [];
        foreach (var (f, tartalom) in fajlok)
        {
            var ut = Path.Combine(teljes, f);
            // Skips null entries (fresh images) and existing files whose bytes already match, so
            // an unchanged rebuild writes nothing.
            if (tartalom is null || meglevo.Contains(f) && File.ReadAllBytes(ut).AsSpan().SequenceEqual(tartalom)) continue;
            (meglevo.Contains(f) ? modosult : uj).Add(f);
            // Creates any missing folder, e.g. osz/ for a new article.
            Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
            File.WriteAllBytes(ut, tartalom);
        }
        // Elso is true only when the output was missing or empty before this build.
        valtozasok = new Valtozasok(elso, uj, modosult, torolt);
        return hibak;
    }

    // ------------------------------------------------------------- szerkesztés

    public static string? CikkinfoMent(Cikk cikk)
    {
        // Returns null when saved, otherwise an error text. A blank title is refused before
        // writing, and IO or permission exceptions come back as their message instead of
        // propagating.
        if (string.IsNullOrWhiteSpace(cikk.Cim)) return "a cím nem lehet üres.";
        // Serialized with YamlIro and overwrites the existing file.
        try { File.WriteAllText(Path.Combine(cikk.Mappa, "cikkinfo.yml"), YamlIro.Serialize(cikk)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        return null;
    }

    /// <summary>
    /// Creates a first cikkinfo.yml. The title comes from the first .md's level-1 heading, else the
    /// folder name; the date is that .md's last-write day, or none when there is no .md.
    /// </summary>
    public static void CikkinfoLetrehoz(string mappa)
    {
        var md = ElsoMd(mappa);
        CikkinfoMent(new Cikk
        {
            Mappa = mappa,
            Cim = (md is null ? null : ElsoCim(md)) ?? Path.GetFileName(mappa),
            Datum = md is null ? null : File.GetLastWriteTime(md).Date,
        });
    }

    /// <summary>
    /// Creates cikkek/&lt;slug&gt;/&lt;slug&gt;.md with the title as heading, plus a cikkinfo.yml
    /// dated today; "Kert tavasszal" gives cikkek/kert-tavasszal/kert-tavasszal.md. Returns the .md
    /// path, or null and the reason from UjMappa.
    /// </summary>
    public static (string?, string?) UjCikk(string forras, string cim)
    {
        var (mappa, hiba) = UjMappa(forras, cim);
        if (mappa is null) return (null, hiba);
        var md = Path.Combine(mappa, Path.GetFileName(mappa) + ".md");
        File.WriteAllText(md, $"# {cim.Trim()}\n\n");
        CikkinfoMent(new Cikk { Mappa = mappa, Cim = cim.Trim(), Datum = DateTime.Today });
        return (md, null);
    }

    /// <summary>
    /// Imports an outside .md as a new article named after its first heading or file name, bringing
    /// its local images along. Missing images are returned as errors keyed by the new folder name.
    /// </summary>
    public static (string?, List<Hiba>) Importal(string forras, string fajl)
    {
        var (mappa, hiba) = UjMappa(forras, ElsoCim(fajl) ?? Path.GetFileNameWithoutExtension(fajl));
        if (mappa is null) return (null, [new Hiba(Path.GetFileName(fajl), hiba!)]);
        var md = Path.Combine(mappa, Path.GetFileName(mappa) + ".md");
        File.Copy(fajl, md);
        // Image links are resolved from the original file's folder, since the copy sits elsewhere.
        var hibak = KepekBehozasa(Path.GetDirectoryName(Path.GetFullPath(fajl))!, md, mappa)
            .Select(k => new Hiba(Path.GetFileName(mappa), $"Nem található kép: {k}")).ToList();
        // Runs after KepekBehozasa may have rewritten the copy, and before CikkinfoLetrehoz, which
        // takes the date from this write time. Without it, the article would be dated the import
        // day.
        File.SetLastWriteTime(md, File.GetLastWriteTime(fajl));
        CikkinfoLetrehoz(mappa);
        return (md, hibak);
    }

    /// <summary>
    /// Copies each local image that exists but lies outside celMappa into celMappa under its bare
    /// file name, overwriting any same-named file, and points the link at the copy; ../fotok/a
    /// b.png becomes a%20b.png. Images already inside stay as they are. Returns the links whose
    /// files were not found, in document order, and rewrites the .md only if a link changed.
    /// </summary>
    public static List<string> KepekBehozasa(string mappa, string mdFajl, string celMappa)
    {
        var szoveg = File.ReadAllText(mdFajl);
        var uj = new StringBuilder(szoveg);
        List<string> nincs = [];
        // From the end backwards, so a changed link does not move the ones before it.
        foreach (var (kep, url) in HelyiKepek(Markdown.Parse(szoveg, Csovezetek)).Reverse())
        {
            var ut = Path.GetFullPath(Path.Combine(mappa, url));
            // Insert(0) undoes the reversed walk, keeping document order.
            if (!File.Exists(ut)) nincs.Insert(0, url);
            else if (!Bent(celMappa, ut))
            {
                File.Copy(ut, Path.Combine(celMappa, Path.GetFileName(ut)), true);
                // UrlSpan comes from the precise source locations, so only the URL text is
                // replaced and the rest of the link stays.
                uj.Remove(kep.UrlSpan.Start, kep.UrlSpan.Length).Insert(kep.UrlSpan.Start, Uri.EscapeDataString(Path.GetFileName(ut)));
            }
        }
        if (uj.ToString() != szoveg) File.WriteAllText(mdFajl, uj.ToString());
        return nincs;
    }

    /// <summary>
    /// Renames a category or tag in every readable cikkinfo.yml that has it, and for categories in
    /// kategoriak.yml too. Returns how many articles were saved and the errors met.
    /// </summary>
    public static (int, List<Hiba>) Atnevez(string forras, bool kategoria, string regi, string uj)
    {
        // Matching is by slug, so regi "kert" also renames "Kert". If uj equals a name already
        // present, the two merge: renaming "Ház" to "Kert" in [Kert, Ház] gives [Kert, Kert], and
        // DistinctBy leaves [Kert].
        var slug = Slug(regi);
        // Null when no name matches; otherwise the names renamed, uj once.
        List<string>? Csere(List<string> nevek) => nevek.Any(n => Slug(n) == slug)
            ? nevek.Select(n => Slug(n) == slug ? uj : n).DistinctBy(Slug).ToList() : null;
        List<Hiba> hibak = [];
        var db = 0;
        foreach (var mappa in CikkMappak(forras))
        {
            var (cikk, olvashato) = CikkinfoOlvas(mappa, hibak);
            // Unreadable articles are skipped; CikkinfoOlvas has already recorded why.
            var nevek = olvashato ? Csere(kategoria ? cikk.Kategoriak : cikk.Cimkek) : null;
            if (nevek is null) continue;
            if (kategoria) cikk.Kategoriak = nevek; else cikk.Cimkek = nevek;
            var hiba = CikkinfoMent(cikk);
            if (hiba is null) db++; else hibak.Add(new Hiba(cikk.Slug, hiba));
        }
        var menuFajl = Path.Combine(forras, "kategoriak.yml");
        var menu = kategoria ? YamlOlvas<List<string>>(menuFajl, null, hibak) : null;
        // The menu is rewritten only when it held the old name; a missing or unreadable
        // kategoriak.yml is left alone.
        if (menu is not null && Csere(menu) is { } ujMenu) File.WriteAllText(menuFajl, YamlIro.Serialize(ujMenu));
        return (db, hibak);
    }

    // ------------------------------------------------------------- olvasás

    static T? YamlOlvas<T>(string fajl, string? cikk, List<Hiba> hibak) where T : class
    {
        // A missing file gives null without any error, so callers choose whether absence counts as
        // an error.
        try { return File.Exists(fajl) ? YamlOlvaso.Deserialize<T>(File.ReadAllText(fajl)) : null; }
        catch (YamlException e)
        {
            // Reports the file name, the line where parsing failed and the inner cause, e.g. "(1.
            // sor)" for a broken first line. Kod hibas-cikkinfo is set only for article files.
            hibak.Add(new Hiba(cikk, $"A(z) {Path.GetFileName(fajl)} nem olvasható ({e.Start.Line}. sor): {(e.InnerException ?? e).Message}",
                Kod: cikk is null ? null : "hibas-cikkinfo"));
            return null;
        }
    }

    /// <summary>
    /// Returns absolute, ordinal-sorted folder paths; each folder's name is its article's slug.
    /// cikkek must exist, since Directory.GetDirectories throws otherwise.
    /// </summary>
    static IEnumerable<string> CikkMappak(string forras)
        => Directory.GetDirectories(Path.Combine(Path.GetFullPath(forras), "cikkek")).Order(StringComparer.Ordinal);

    /// <summary>A cikk .md fájlja: név szerint az első, vagy null.</summary>
    static string? ElsoMd(string mappa) => Directory.GetFiles(mappa, "*.md").Order(StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// A missing or unreadable webhely.yml falls back to a default Webhely.
    /// </summary>
    static Webhely WebhelyOlvas(string forras, List<Hiba> hibak)
        => YamlOlvas<Webhely>(Path.Combine(forras, "webhely.yml"), null, hibak) ?? new Webhely();

    /// <summary>A cikk adatai a cikkinfo.yml-ből; a második érték hamis, ha az hiányzik vagy nem olvasható.</summary>
    static (Cikk, bool) CikkinfoOlvas(string mappa, List<Hiba> hibak)
    {
        var slug = Path.GetFileName(mappa);
        var fajl = Path.Combine(mappa, "cikkinfo.yml");
        // Any error added below, whether a missing file or bad YAML, makes the count differ and
        // marks the info unreadable.
        var db = hibak.Count;
        // A missing file is reported here because YamlOlvas returns null for it silently.
        if (!File.Exists(fajl)) hibak.Add(new Hiba(slug, "Nincs cikkinfo.yml a mappában.", Kod: "nincs-cikkinfo"));
        var cikk = YamlOlvas<Cikk>(fajl, slug, hibak) ?? new Cikk();
        // An empty "kategoriak:" reads as null.
        cikk.Kategoriak ??= [];
        cikk.Cimkek ??= [];
        // Slug and folder come from the path, overriding whatever the YAML held.
        cikk.Slug = slug;
        cikk.Mappa = mappa;
        return (cikk, hibak.Count == db);
    }

    static void MarkdownOlvas(Cikk cikk, List<Hiba> hibak)
    {
        // "" rather than null marks a missing .md.
        cikk.MdFajl = ElsoMd(cikk.Mappa) ?? "";
        if (cikk.MdFajl == "")
        {
            hibak.Add(new Hiba(cikk.Slug, "Nincs .md fájl a mappában."));
            return;
        }
        var doc = Markdown.Parse(File.ReadAllText(cikk.MdFajl), Csovezetek);
        cikk.Tartalom = doc.ToHtml(Csovezetek);
        var h1 = doc.Descendants<HeadingBlock>().FirstOrDefault(h => h.Level == 1);
        cikk.H1Cim = h1 is null ? null : SimaSzoveg(h1).Trim();
        // Every local image link is recorded with its alt text, duplicates included, for the
        // warnings. Only images found inside the folder go into Kepek, once per normalized path,
        // so ./kepek/a.png and kepek/a.png count as one.
        foreach (var (kep, url) in HelyiKepek(doc))
        {
            cikk.KepLeirasok.Add((SimaSzoveg(kep).Trim(), url));
            var ut = Path.GetFullPath(Path.Combine(cikk.Mappa, url));
            if (!File.Exists(ut)) hibak.Add(new Hiba(cikk.Slug, $"Nem található kép: {url}"));
            else if (!Bent(cikk.Mappa, ut)) hibak.Add(new Hiba(cikk.Slug, $"A kép nem a cikk mappájában van: {url}", Kod: "kep-mashol"));
            else
            {
                var rel = Path.GetRelativePath(cikk.Mappa, ut).Replace('\\', '/');
                if (!cikk.Kepek.Contains(rel)) cikk.Kepek.Add(rel);
            }
        }
        // Removed only after Tartalom was rendered, so the page keeps its heading while Szoveg and
        // Betekinto leave it out.
        h1?.Parent?.Remove(h1);
        // Plain text includes image alt text, so an opening image labelled Virág makes the text
        // start with "Virág".
        cikk.Szoveg = SimaSzoveg(doc).Trim();
        var s = Regex.Replace(cikk.Szoveg, @"\s+", " ");
        // Over 200 characters, the preview is cut at the last space at or before index 200, or at
        // 200 when there is none, and then gets "…". For example, 250 characters with a space at
        // index 195 give 195 characters plus the ellipsis, so the preview is at most 201
        // characters.
        var vag = s.Length <= 200 ? -1 : s.LastIndexOf(' ', 200);
        cikk.Betekinto = s.Length <= 200 ? s : s[..(vag > 0 ? vag : 200)].TrimEnd() + "…";
        // The info date wins; without one, the .md's last-write time is used.
        cikk.InfoIdo = cikk.Datum ?? File.GetLastWriteTime(cikk.MdFajl);
    }

    /// <summary>A .md fájl első egyes szintű fejlécének szövege, vagy null.</summary>
    static string? ElsoCim(string md)
    {
        var h1 = Markdown.Parse(File.ReadAllText(md), Csovezetek).Descendants<HeadingBlock>().FirstOrDefault(h => h.Level == 1);
        // Null when there is no level-1 heading or its text is blank.
        return h1 is null || SimaSzoveg(h1).Trim() is not { Length: > 0 } cim ? null : cim;
    }

    /// <summary>Új cikk mappája a címből: null és az ok, ha a slug üres vagy a mappa már létezik.</summary>
    static (string?, string?) UjMappa(string forras, string cim)
    {
        var slug = Slug(cim);
        if (slug == "") return (null, "a címben nincs betű vagy szám, nem lesz belőle webcím.");
        // The folder is created at once, so a second call with the same title fails with the
        // already-exists message.
        var mappa = Path.Combine(Path.GetFullPath(forras), "cikkek", slug);
        if (Directory.Exists(mappa)) return (null, $"már van {slug} nevű cikk.");
        Directory.CreateDirectory(mappa);
        return (mappa, null);
    }

    /// <summary>A dokumentum helyi képei a %-kódolásukat feloldó címükkel.</summary>
    static IEnumerable<(LinkInline, string)> HelyiKepek(MarkdownDocument doc)
        => doc.Descendants<LinkInline>()
            .Where(l => l.IsImage && !string.IsNullOrEmpty(l.Url) && !Regex.IsMatch(l.Url, "^(https?|data):", RegexOptions.IgnoreCase))
            .Select(l => (l, Uri.UnescapeDataString(l.Url!)));

    /// <summary>
    /// Adding the separator keeps cikkek/kert2 from counting as inside cikkek/kert, and the
    /// comparison ignores case. ut is expected to be a full path.
    /// </summary>
    static bool Bent(string mappa, string ut)
        => ut.StartsWith(Path.GetFullPath(mappa).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Markdown-részlet sima szövegként, HTML nélkül.</summary>
    static string SimaSzoveg(MarkdownObject o)
    {
        // Block and inline HTML are disabled and escaping is off, so only text reaches the writer:
        // **sok** becomes sok, and an image gives its alt text. Setup attaches the pipeline's
        // extension renderers, such as tables.
        var iro = new StringWriter();
        var r = new HtmlRenderer(iro) { EnableHtmlForBlock = false, EnableHtmlForInline = false, EnableHtmlEscape = false };
        Csovezetek.Setup(r);
        r.Render(o);
        return iro.ToString();
    }

    // ------------------------------------------------------------- gyártás

    // Only the HTML special characters are encoded, accented letters stay readable.
    static string Kodol(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>Cikklista: kiskép, cím, dátum és betekintő.</summary>
    static string Lista(IEnumerable<Cikk> cikkek) => "<ul class=\"cikklista\">\n" + string.Concat(cikkek.Select(c =>
    {
        // The slug is URL-escaped and the cover path is appended after it, giving e.g.
        // /tavasz/kepek/rozsa-kicsi.png.
        var cim = "/" + Uri.EscapeDataString(c.Slug) + "/";
        return $"<li>{(c.Borito is null ? "" : $"<img src=\"{cim}{c.Borito}\" alt=\"\">")}<a href=\"{cim}\">{Kodol(c.Cim)}</a>"
            + $" <time>{c.InfoIdo:yyyy.MM.dd.}</time>\n<p>{Kodol(c.Betekinto)}</p></li>\n";
    })) + "</ul>\n";

    /// <summary>A kép legfeljebb 400 pixel széles változata a saját formátumában; amit a SkiaSharp
    /// nem tud olvasni vagy írni (GIF, SVG), az változatlan marad.</summary>
    static byte[] Kicsinyit(byte[] kep)
    {
        // An unrecognized format gives a null codec, and images 400 px wide or narrower are not
        // enlarged; both cases return the input bytes.
        using var codec = SKCodec.Create(new MemoryStream(kep));
        if (codec is null || codec.Info.Width <= 400) return kep;
        using var eredeti = SKBitmap.Decode(codec);
        // The height keeps the ratio using integer math and is at least 1: 800×600 becomes
        // 400×300.
        using var kicsi = eredeti?.Resize(new SKImageInfo(400, Math.Max(1, codec.Info.Height * 400 / codec.Info.Width)),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var adat = kicsi?.Encode(codec.EncodedFormat, 85);
        // If decoding, resizing or encoding fails, the original bytes are returned.
        return adat?.ToArray() ?? kep;
    }

    /// <summary>A beépített „alap” sablon; a sablonok/alap.html felülírja.</summary>
    const string AlapSablon = """
        <!DOCTYPE html>
        <html lang="hu">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>{{cim}} | {{webhely}}</title>
        <meta name="description" content="{{leiras}}">
        <link rel="canonical" href="{{url}}">
        <style>
        body{max-width:48rem;margin:0 auto;padding:1rem;font-family:system-ui,sans-serif;line-height:1.6;color:#222}
        header a{color:inherit;text-decoration:none}nav a{margin-right:1rem;color:#06c}img{max-width:100%}
        .cikklista{list-style:none;padding:0}.cikklista li{margin:1.5rem 0;overflow:hidden}.cikklista img{float:left;width:8rem;margin-right:1rem}
        .info,.cimkek,time{color:#666;font-size:.9rem}.meret-1{font-size:.8rem}.meret-2{font-size:1rem}.meret-3{font-size:1.2rem}.meret-4{font-size:1.4rem}.meret-5{font-size:1.7rem}
        </style>
        </head>
        <body>
        <header><h2><a href="/">{{webhely}}</a></h2><p>{{alcim}}</p><nav>{{menu}}</nav></header>
        <main>
        {{tartalom}}
        </main>
        </body>
        </html>

        """;
}
