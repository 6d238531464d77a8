/*
 * Exercises Build end to end on a sample site from Minta. The runs are a first build into an empty
 * folder, a second after editing, adding and deleting articles, and a third with nothing changed.
 * Another test has a build fail and checks that it leaves the output untouched. The last test
 * starts an Elonezet on a free local port and expects it to serve the built pages, answer unknown
 * paths with 404 and a page that polls /__synevo, and report a new value there after a source file
 * changes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Synevo.Core.Tests;

public class GyartasTests
{
    /// <summary>Két cikk (az egyikben egy 800×600-as PNG), egy menüpont, címkék és egy piszkozat.</summary>
    static Hely Minta()
    {
        var h = new Hely();
        h.Ir("webhely.yml", "nev: Kertem\nalcim: Egy kert naplója\nurl: https://pelda.hu/\n");
        h.Ir("kategoriak.yml", "- Kert\n");
        h.Ir("cikkek/tavasz/cikkinfo.yml", "cim: Tavasz\ndatum: 2026-03-01\nkategoriak: [Kert]\ncimkek: [Virág]\n");
        h.Ir("cikkek/tavasz/a.md", "# Tavasz\n\n![Rózsa](kepek/rozsa.png)\n\nNyílik a rózsa.\n");
        // 800×600, so the shrunken copy must come out 400×300.
        using (var kep = new SKBitmap(800, 600))
        using (var png = kep.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(h.Ir("cikkek/tavasz/kepek/rozsa.png", ""), png.ToArray());
        h.Ir("cikkek/nyar/cikkinfo.yml", "cim: Nyár & tó\ndatum: 2026-06-01\nkategoriak: [Kert, Utazás]\ncimkek: [virág, tó]\n");
        h.Ir("cikkek/nyar/a.md", "# Nyár\n\nMeleg van.\n");
        // The draft links a missing image; its error must not stop the build, and it must produce
        // no page.
        h.Ir("cikkek/vazlat/cikkinfo.yml", "cim: Vázlat\npiszkozat: true\n");
        h.Ir("cikkek/vazlat/a.md", "![](nincs.png)\n");
        return h;
    }

    /// <summary>
    /// Sorted relative paths with forward slashes, comparable with the change lists.
    /// </summary>
    static List<string> Fajlok(string mappa) => Directory.GetFiles(mappa, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(mappa, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();

    [Fact]
    public void Build_legyartja_az_oldalt_es_jelenti_a_valtozasokat()
    {
        using var h = Minta();

        Assert.Empty(Generator.Build(h.Forras, h.Kimenet, false, out var v));

        Assert.True(v.Elso);
        // tó gives the slug to, Utazás gets a page though it is not in the menu, and the draft
        // appears nowhere.
        Assert.Equal(["404.html", "cimke/to/index.html", "cimke/virag/index.html", "index.html", "kategoria/kert/index.html",
            "kategoria/utazas/index.html", "nyar/index.html", "tavasz/index.html", "tavasz/kepek/rozsa-kicsi.png", "tavasz/kepek/rozsa.png"], v.Uj);
        Assert.Equal(v.Uj, Fajlok(h.Kimenet));
        string Olvas(string f) => File.ReadAllText(Path.Combine(h.Kimenet, f));
        // Every link inside the site leads to a file of the output.
        foreach (var f in v.Uj.Where(f => f.EndsWith(".html")))
            foreach (Match m in Regex.Matches(Olvas(f), "(?:href|src)=\"(/[^\"]*)\""))
            {
                // Links are unescaped, and folder links are resolved through their index.html.
                var cel = Path.Combine(h.Kimenet, Uri.UnescapeDataString(m.Groups[1].Value).TrimStart('/'));
                Assert.True(File.Exists(cel) || File.Exists(Path.Combine(cel, "index.html")), $"{f}: {m.Value}");
            }
        var fo = Olvas("index.html");
        // nyar is newer, so it is listed first.
        Assert.True(fo.IndexOf("href=\"/nyar/\"") < fo.IndexOf("href=\"/tavasz/\""));
        Assert.Contains("<img src=\"/tavasz/kepek/rozsa-kicsi.png\"", fo);
        Assert.Contains("Nyár &amp; tó", fo);
        // virág is on two articles and tó on one, so their sizes are 5 and 1.
        Assert.Contains("class=\"meret-5\" href=\"/cimke/virag/\"", fo);
        Assert.Contains("class=\"meret-1\" href=\"/cimke/to/\"", fo);
        var tavasz = Olvas("tavasz/index.html");
        Assert.Contains("<title>Tavasz | Kertem</title>", tavasz);
        Assert.Contains("href=\"https://pelda.hu/tavasz/\"", tavasz);
        Assert.Contains("<time>2026.03.01.</time> · <a href=\"/kategoria/kert/\">Kert</a>", tavasz);
        Assert.Contains("<img src=\"kepek/rozsa.png\" alt=\"Rózsa\"", tavasz);
        Assert.Contains("<a href=\"/cimke/virag/\">Virág</a>", tavasz);
        Assert.Contains("<a href=\"/\">", Olvas("404.html"));
        using (var kicsi = SKBitmap.Decode(Path.Combine(h.Kimenet, "tavasz/kepek/rozsa-kicsi.png")))
            Assert.Equal((400, 300), (kicsi.Width, kicsi.Height));

        // Second round: tavasz changes, osz is added and nyar is deleted.
        h.Ir("cikkek/tavasz/a.md", "# Tavasz\n\n![Rózsa](kepek/rozsa.png)\n\nMár virágzik.\n");
        h.Ir("cikkek/osz/cikkinfo.yml", "cim: Ősz\nkategoriak: [Kert]\n");
        h.Ir("cikkek/osz/a.md", "Hullik a levél.\n");
        Directory.Delete(Path.Combine(h.Forras, "cikkek/nyar"), true);

        Assert.Empty(Generator.Build(h.Forras, h.Kimenet, false, out v));

        Assert.False(v.Elso);
        // Pages listing tavasz or osz change. The tó tag and the Utazás category lived only on
        // nyar and go with it, while the unchanged 404 page and images are not reported.
        Assert.Equal(["osz/index.html"], v.Uj);
        Assert.Equal(["cimke/virag/index.html", "index.html", "kategoria/kert/index.html", "tavasz/index.html"], v.Modosult);
        Assert.Equal(["cimke/to/index.html", "kategoria/utazas/index.html", "nyar/index.html"], v.Torolt);
        Assert.Equal(["nyar"], v.MegszuntCikkek);
        // Emptied folders are removed as well.
        Assert.False(Directory.Exists(Path.Combine(h.Kimenet, "nyar")));
        Assert.False(Directory.Exists(Path.Combine(h.Kimenet, "cimke/to")));
        Assert.Contains("Már virágzik.", Olvas("tavasz/index.html"));

        // A rebuild with no source change writes, changes and deletes nothing.
        Assert.Empty(Generator.Build(h.Forras, h.Kimenet, false, out v));
        Assert.Empty(v.Uj.Concat(v.Modosult).Concat(v.Torolt));
    }

    [Fact]
    public void Build_hibanal_semmit_sem_ir()
    {
        using var h = Minta();
        Generator.Build(h.Forras, h.Kimenet, false);
        var elotte = Fajlok(h.Kimenet).Select(f => File.ReadAllText(Path.Combine(h.Kimenet, f))).ToList();
        // The edit to tavasz would change the output, but the folder without cikkinfo.yml makes
        // the build fail first.
        h.Ir("cikkek/tavasz/a.md", "# Tavasz\n\nMás szöveg.\n");
        h.Ir("cikkek/hibas/a.md", "Nincs cikkinfo.\n");

        var hibak = Generator.Build(h.Forras, h.Kimenet, false, out var v);

        Assert.Equal("nincs-cikkinfo", Assert.Single(hibak).Kod);
        Assert.Empty(v.Uj.Concat(v.Modosult).Concat(v.Torolt));
        // Every output file keeps its earlier content.
        Assert.Equal(elotte, Fajlok(h.Kimenet).Select(f => File.ReadAllText(Path.Combine(h.Kimenet, f))));
    }

    [Fact]
    public async Task Elonezet_kiszolgal_es_valtozaskor_ujragyart()
    {
        using var h = Minta();
        // Binding to port 0 gets a free port from the system; releasing it lets Elonezet bind it.
        var figyelo = new TcpListener(IPAddress.Loopback, 0);
        figyelo.Start();
        var port = ((IPEndPoint)figyelo.LocalEndpoint).Port;
        figyelo.Stop();
        using var elonezet = new Elonezet(h.Forras, h.Kimenet, port, _ => { });
        using var http = new HttpClient { BaseAddress = new Uri(elonezet.Cim) };

        Assert.Contains("href=\"/tavasz/\"", await http.GetStringAsync("/"));
        Assert.Contains("Nyílik a rózsa.", await http.GetStringAsync("/tavasz/"));
        var nincs = await http.GetAsync("/nincs-ilyen/");
        Assert.Equal(HttpStatusCode.NotFound, nincs.StatusCode);
        var szoveg = await nincs.Content.ReadAsStringAsync();
        Assert.Contains("Nincs ilyen oldal", szoveg);
        // The served 404 page is expected to carry the polling script.
        Assert.Contains("fetch('/__synevo')", szoveg);
        var verzio = await http.GetStringAsync("/__synevo");

        h.Ir("cikkek/tavasz/a.md", "# Tavasz\n\nMár virágzik.\n");
        var uj = verzio;
        // Polls up to 100 times at 100 ms intervals for the version to change after the edit.
        for (var i = 0; i < 100 && uj == verzio; i++)
        {
            await Task.Delay(100);
            uj = await http.GetStringAsync("/__synevo");
        }

        Assert.NotEqual(verzio, uj);
        Assert.Contains("Már virágzik.", await http.GetStringAsync("/tavasz/"));
    }
}
