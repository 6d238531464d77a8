/*
 * Tests reading and checking against small source folders written through Hely. Ellenoriz gets one
 * folder per error kind beside a valid article, Figyelmeztetesek gets incomplete data,
 * CimkeJavaslat gets a hand-made article list, and Slug gets sample strings. Each test writes its
 * fixture, calls Generator once and asserts on the returned articles, categories and messages.
 */
namespace Synevo.Core.Tests;

public class EllenorzesTests
{
    /// <summary>
    /// Each cikkek folder triggers one kind of error; kert is the valid article that the detailed
    /// asserts inspect.
    /// </summary>
    [Fact]
    public void Ellenoriz_a_cikkeket_es_a_hibaikat_adja()
    {
        using var h = new Hely();
        // The unclosed [ makes kategoriak.yml invalid YAML, hence the empty menu and the
        // site-level error asserted below.
        h.Ir("kategoriak.yml", "- Kert\n- [Ház\n");
        h.Ir("cikkek/nincs-md/cikkinfo.yml", "cim: Nincs md\n");
        h.Ir("cikkek/nincs-info/a.md", "# Nincs info\n");
        h.Ir("cikkek/hibas-info/cikkinfo.yml", "cim: [Hibás\n");
        h.Ir("cikkek/hibas-info/a.md", "szöveg\n");
        h.Ir("cikkek/ures-cim/cikkinfo.yml", "cim: ''\n");
        h.Ir("cikkek/ures-cim/a.md", "szöveg\n");
        h.Ir("cikkek/rossz-sablon/cikkinfo.yml", "cim: Sablon\nsablon: nincs-ilyen\n");
        h.Ir("cikkek/rossz-sablon/a.md", "szöveg\n");
        h.Ir("cikkek/hianyzo-kep/cikkinfo.yml", "cim: Kép\n");
        h.Ir("cikkek/hianyzo-kep/a.md", "![kép](kepek/sehol.png)\n");
        // An existing image outside the article folder, linked by the path Ir returns, must give
        // kep-mashol.
        var kint = h.Ir("kint.png", "x");
        h.Ir("cikkek/mashol/cikkinfo.yml", "cim: Máshol\n");
        h.Ir("cikkek/mashol/a.md", $"![kép]({kint})\n");
        h.Ir("cikkek/kert/cikkinfo.yml", "cim: Kert tavasszal\ndatum: 2026-03-01\nkategoriak:\n- Kert\ncimkek:\n- virág\n");
        h.Ir("cikkek/kert/kepek/virág 1.png", "x");
        // b.md sorts after a.md, so a.md is the article text.
        h.Ir("cikkek/kert/b.md", "nem ez");
        // The same image is linked twice, once %-escaped and once with ./ and a raw accent, to
        // check that both resolve to one Kepek entry.
        h.Ir("cikkek/kert/a.md", "# Kert tavasszal\n\n![Virág](kepek/vir%C3%A1g%201.png)\n\nA kertben **sok** a munka. "
            + string.Concat(Enumerable.Repeat("Ásás, gereblyézés és vetés. ", 10)) + "\n\n![](./kepek/virág%201.png)\n");

        var (cikkek, kategoriak, hibak) = Generator.Ellenoriz(h.Forras);

        // Folders come back in ordinal name order.
        Assert.Equal(["hianyzo-kep", "hibas-info", "kert", "mashol", "nincs-info", "nincs-md", "rossz-sablon", "ures-cim"], cikkek.Select(c => c.Slug));
        Assert.Empty(kategoriak);
        Assert.Contains(hibak, x => x.Cikk is null && x.Uzenet.Contains("kategoriak.yml"));
        Assert.Equal("", cikkek.Single(c => c.Slug == "nincs-md").MdFajl);
        // The info is readable, so the missing .md is the only error for this folder.
        Assert.Single(hibak, x => x.Cikk == "nincs-md");
        Assert.Contains(hibak, x => x.Cikk == "nincs-info" && x.Kod == "nincs-cikkinfo");
        Assert.Contains(hibak, x => x.Cikk == "hibas-info" && x.Kod == "hibas-cikkinfo" && x.Uzenet.Contains("1. sor"));
        Assert.Contains(hibak, x => x.Cikk == "ures-cim" && x.Mezo == "cim");
        Assert.Contains(hibak, x => x.Cikk == "rossz-sablon" && x.Mezo == "sablon");
        Assert.Contains(hibak, x => x.Cikk == "hianyzo-kep" && x.Uzenet.Contains("kepek/sehol.png"));
        Assert.Contains(hibak, x => x.Cikk == "mashol" && x.Kod == "kep-mashol");
        Assert.DoesNotContain(hibak, x => x.Cikk == "kert");

        var kert = cikkek.Single(c => c.Slug == "kert");
        Assert.EndsWith("a.md", kert.MdFajl);
        Assert.Equal(["Kert"], kert.Kategoriak);
        // datum from cikkinfo.yml wins over the .md's write time.
        Assert.Equal(new DateTime(2026, 3, 1), kert.InfoIdo);
        Assert.Equal("Kert tavasszal", kert.H1Cim);
        Assert.Contains("<strong>sok</strong>", kert.Tartalom);
        Assert.Equal(["kepek/virág 1.png"], kert.Kepek);
        Assert.Equal([("Virág", "kepek/virág 1.png"), ("", "./kepek/virág 1.png")], kert.KepLeirasok);
        Assert.StartsWith("Virág", kert.Szoveg);
        Assert.DoesNotContain("Kert tavasszal", kert.Szoveg);
        // The heading is gone and the image alt text opens the plain text. The cut falls on a
        // space, so the preview ends on a whole word plus the ellipsis.
        Assert.StartsWith("Virág A kertben sok a munka. Ásás,", kert.Betekinto);
        Assert.EndsWith("vetés.…", kert.Betekinto);
        Assert.InRange(kert.Betekinto.Length, 150, 201);
        // The expected cover keeps the link's %-escaped spelling, with the -kicsi suffix placed as
        // KicsiNev does.
        Assert.Equal("kepek/vir%C3%A1g%201-kicsi.png", kert.Borito);
    }

    /// <summary>
    /// jo has all its data; hianyos lacks a description, a category and image alt text; mashol uses
    /// Utazás, which is not in the menu; and no article uses the Ház menu entry.
    /// </summary>
    [Fact]
    public void Figyelmeztetesek_a_hianyos_adatokra()
    {
        using var h = new Hely();
        h.Ir("kategoriak.yml", "- Kert\n- Ház\n");
        // [kert] matches the menu entry Kert by slug, so there is no category warning.
        h.Ir("cikkek/jo/cikkinfo.yml", "cim: Jó\nleiras: Rendben\nkategoriak: [kert]\n");
        h.Ir("cikkek/jo/a.md", "![Virág](v.png)\n");
        h.Ir("cikkek/jo/v.png", "x");
        h.Ir("cikkek/hianyos/cikkinfo.yml", "cim: Hiányos\n");
        h.Ir("cikkek/hianyos/a.md", "![](v.png)\n");
        h.Ir("cikkek/hianyos/v.png", "x");
        h.Ir("cikkek/mashol/cikkinfo.yml", "cim: Máshol\nleiras: Van\nkategoriak: [Utazás]\n");
        h.Ir("cikkek/mashol/a.md", "szöveg\n");

        var (cikkek, kategoriak, _) = Generator.Ellenoriz(h.Forras);
        var figy = Generator.Figyelmeztetesek(cikkek, kategoriak);

        Assert.DoesNotContain(figy, f => f.Cikk == "jo");
        Assert.Contains(figy, f => f.Cikk == "hianyos" && f.Mezo == "leiras");
        Assert.Contains(figy, f => f.Cikk == "hianyos" && f.Mezo == "kategoriak");
        Assert.Contains(figy, f => f.Cikk == "hianyos" && f.Uzenet.Contains("v.png"));
        Assert.Single(figy, f => f.Cikk == "mashol" && f.Uzenet.Contains("Utazás"));
        Assert.Single(figy, f => f.Cikk is null && f.Uzenet.Contains("Ház"));
    }

    /// <summary>
    /// The own tag tavasz is excluded even though article a spells it Tavasz. Kert precedes rózsa
    /// because equal counts keep first-seen order.
    /// </summary>
    [Fact]
    public void CimkeJavaslat_a_szovegbol_es_a_rokon_cikkekbol()
    {
        Cikk Uj(string slug, string[] kat, string[] cimkek) => new() { Slug = slug, Cim = slug, Kategoriak = [.. kat], Cimkek = [.. cimkek] };
        var cikk = new Cikk { Slug = "ez", Cim = "Tavasz a Kertben", Szoveg = "Metszés és rózsák.", Kategoriak = ["Kert"], Cimkek = ["tavasz"] };
        List<Cikk> cikkek = [cikk,
            Uj("a", ["Ház"], ["Kert", "Tavasz", "rózsa", "tető"]),
            Uj("b", ["Ház"], ["kert", "fűtés"]),
            Uj("c", ["kert"], ["metszés", "Gyümölcs", "tető", "rózsa"]),
            Uj("d", ["Kert"], ["gyümölcs"])];

        var (szovegbol, rokon) = Generator.CimkeJavaslat(cikk, cikkek);

        Assert.Equal(["Kert", "rózsa", "metszés"], szovegbol);
        Assert.Equal(["Gyümölcs", "tető"], rokon);
    }

    [Fact]
    public void Slug_ekezet_es_irasjel_nelkul()
    {
        Assert.Equal("arvizturo-tukorfurogep", Generator.Slug("Árvíztűrő tükörfúrógép!"));
        Assert.Equal("kert", Generator.Slug("kert "));
        // Leading and trailing separators disappear, and ő and ű lose their double acute.
        Assert.Equal("os-es-u-2026", Generator.Slug(" --ŐS és Ű 2026-- "));
    }
}
