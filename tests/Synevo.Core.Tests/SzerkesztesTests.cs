/*
 * These tests check that the Generator's editing operations write to a temporary site's source
 * folder, and that a fresh scan reads the changes back. Each test builds its own Hely and writes
 * its input files. It then calls one operation and re-reads articles by slug through the Cikk
 * helper instead of reusing in-memory objects, so the assertions check what reached disk. Repeated
 * or invalid input is expected to be refused with an error and leave existing files unchanged.
 */
namespace Synevo.Core.Tests;

public class SzerkesztesTests
{
    /// <summary>
    /// Rescans the whole source on every call and keeps only the article list. Single fails the
    /// test if the slug matches no article or more than one.
    /// </summary>
    static Cikk Cikk(Hely h, string slug) => Generator.Ellenoriz(h.Forras).Item1.Single(c => c.Slug == slug);

    [Fact]
    public void CikkinfoMent_visszaolvashato_es_ures_cimet_nem_ment()
    {
        using var h = new Hely();
        h.Ir("sablonok/szeles.html", "<html><body>{{tartalom}}</body></html>");
        var info = h.Ir("cikkek/kert/cikkinfo.yml", "cim: Kert\n");
        h.Ir("cikkek/kert/a.md", "# Kert\n");
        var cikk = Cikk(h, "kert");
        (cikk.Cim, cikk.Datum, cikk.Leiras, cikk.Sablon, cikk.Kiemelt, cikk.Piszkozat) = ("Kert: ősszel", new DateTime(2026, 10, 5), "Lomb", "szeles", true, true);
        (cikk.Kategoriak, cikk.Cimkek) = (["Kert", "Ház"], ["avar"]);

        // A null result means the save succeeded; a non-null value is an error message.
        Assert.Null(Generator.CikkinfoMent(cikk));

        var ujra = Cikk(h, "kert");
        Assert.Equal(("Kert: ősszel", new DateTime(2026, 10, 5), "Lomb", "szeles", true, true), (ujra.Cim, ujra.Datum, ujra.Leiras, ujra.Sablon, ujra.Kiemelt, ujra.Piszkozat));
        Assert.Equal(["Kert", "Ház"], ujra.Kategoriak);
        Assert.Equal(["avar"], ujra.Cimkek);
        Assert.Contains("datum: 2026-10-05", File.ReadAllText(info));
        // The file content is captured before the blank-title save so the test can prove the
        // rejected save wrote nothing.
        var elotte = File.ReadAllText(info);
        ujra.Cim = " ";
        Assert.NotNull(Generator.CikkinfoMent(ujra));
        Assert.Equal(elotte, File.ReadAllText(info));
    }

    [Fact]
    public void UjCikk_letrehozza_es_ugyanazt_nem_engedi_ujra()
    {
        using var h = new Hely();

        // The slug comes from the title, so "Új kert!" becomes "uj-kert": the accent is stripped
        // and the punctuation dropped. The folder and the Markdown file both take that name, and
        // the file holds only a heading.
        var (md, hiba) = Generator.UjCikk(h.Forras, "Új kert!");

        Assert.Null(hiba);
        Assert.Equal(Path.Combine(h.Forras, "cikkek", "uj-kert", "uj-kert.md"), md);
        Assert.Equal("# Új kert!\n\n", File.ReadAllText(md!));
        var (cikkek, _, hibak) = Generator.Ellenoriz(h.Forras);
        Assert.Empty(hibak);
        Assert.Equal(("Új kert!", DateTime.Today), (cikkek[0].Cim, cikkek[0].Datum));
        // "új  kert" maps to the same slug despite its case and double space, so it is refused and
        // the error names the slug.
        var (masodik, ok) = Generator.UjCikk(h.Forras, "új  kert");
        Assert.Null(masodik);
        Assert.Contains("uj-kert", ok);
    }

    [Fact]
    public void Importal_atmasolja_a_cikket_es_a_kepeit()
    {
        using var h = new Hely();
        var regi = Path.Combine(h.Gyoker, "regi");
        Directory.CreateDirectory(Path.Combine(regi, "mashol"));
        File.WriteAllText(Path.Combine(regi, "kep 1.png"), "1");
        var tavoli = Path.Combine(regi, "mashol", "b.png");
        File.WriteAllText(tavoli, "2");
        var fajl = Path.Combine(regi, "jegyzet.md");
        // The three links cover an escaped relative image, an absolute path outside the folder and
        // a missing file. Only the absolute link is rewritten to a bare name and copied. The
        // missing one stays in the text and yields the single error.
        File.WriteAllText(fajl, $"# Régi kert\n\n![a](kep%201.png)\n\n![b]({tavoli})\n\n![c](nincs.png)\n");
        var ido = new DateTime(2020, 5, 6, 7, 8, 9);
        File.SetLastWriteTime(fajl, ido);

        var (md, hibak) = Generator.Importal(h.Forras, fajl);

        Assert.Equal(Path.Combine(h.Forras, "cikkek", "regi-kert", "regi-kert.md"), md);
        Assert.Contains("nincs.png", Assert.Single(hibak).Uzenet);
        Assert.Equal("# Régi kert\n\n![a](kep%201.png)\n\n![b](b.png)\n\n![c](nincs.png)\n", File.ReadAllText(md!));
        // The source file's last write time is carried over, and its date becomes the article
        // date.
        Assert.Equal(ido, File.GetLastWriteTime(md!));
        Assert.Equal("2", File.ReadAllText(Path.Combine(h.Forras, "cikkek", "regi-kert", "b.png")));
        var cikk = Cikk(h, "regi-kert");
        Assert.Equal(("Régi kert", ido.Date), (cikk.Cim, cikk.Datum));
        Assert.Equal(["kep 1.png", "b.png"], cikk.Kepek);
        // Importing the same file again is refused, and the error names the source file rather
        // than a slug.
        var (ujra, hiba) = Generator.Importal(h.Forras, fajl);
        Assert.Null(ujra);
        Assert.Equal("jegyzet.md", Assert.Single(hiba).Cikk);
    }

    [Fact]
    public void Javitas_cikkinfot_ir_es_behozza_a_mashol_levo_kepet()
    {
        using var h = new Hely();
        var kint = h.Ir("kepek/kint.png", "x");
        h.Ir("cikkek/tavasz/a.md", $"# Tavaszi munkák\n\n![Ásó]({kint})\n");
        var cikk = Cikk(h, "tavasz");
        var hibak = Generator.Ellenoriz(h.Forras).Item3;
        // Before the repair, the scan reports exactly these two codes in this order.
        Assert.Equal(["nincs-cikkinfo", "kep-mashol"], hibak.Select(x => x.Kod));

        // Ahogy a Javítás gomb hívja.
        Generator.CikkinfoLetrehoz(cikk.Mappa);
        // An empty result means every outside image was copied and relinked. The title then comes
        // from the Markdown heading, because the created cikkinfo supplies it.
        Assert.Empty(Generator.KepekBehozasa(cikk.Mappa, cikk.MdFajl, cikk.Mappa));

        Assert.Empty(Generator.Ellenoriz(h.Forras).Item3);
        Assert.Equal("Tavaszi munkák", Cikk(h, "tavasz").Cim);
        Assert.Equal(["kint.png"], Cikk(h, "tavasz").Kepek);
    }

    [Fact]
    public void Atnevez_cimket_es_kategoriat_osszevonva()
    {
        using var h = new Hely();
        var menu = h.Ir("kategoriak.yml", "- Kert\n- Udvar\n");
        h.Ir("cikkek/a/cikkinfo.yml", "cim: A\nkategoriak: [Kert, udvar]\ncimkek: [Virág, tó]\n");
        h.Ir("cikkek/b/cikkinfo.yml", "cim: B\nkategoriak: [Udvar]\ncimkek: [virag]\n");
        h.Ir("cikkek/c/cikkinfo.yml", "cim: C\ncimkek: [tó]\n");
        // This cikkinfo is malformed YAML, so every rename reports it as an error but still
        // updates the other articles.
        h.Ir("cikkek/d/cikkinfo.yml", "cim: [D\n");

        // Matching ignores case and accents, so "virág" hits both "Virág" and "virag". The count
        // of 2 is articles changed (a and b); c is untouched.
        var (db, hibak) = Generator.Atnevez(h.Forras, false, "virág", "Rózsa");

        Assert.Equal(2, db);
        Assert.Equal("d", Assert.Single(hibak).Cikk);
        Assert.Equal(["Rózsa", "tó"], Cikk(h, "a").Cimkek);
        Assert.Equal(["Rózsa"], Cikk(h, "b").Cimkek);

        (db, hibak) = Generator.Atnevez(h.Forras, true, "Udvar", "Kert");

        // Renaming Udvar to Kert merges a's two categories into one Kert. The menu file drops
        // Udvar rather than listing Kert twice.
        Assert.Equal(2, db);
        Assert.Single(hibak);
        Assert.Equal(["Kert"], Cikk(h, "a").Kategoriak);
        Assert.Equal(["Kert"], Cikk(h, "b").Kategoriak);
        Assert.Equal(["tó"], Cikk(h, "c").Cimkek);
        Assert.Equal("- Kert\n", File.ReadAllText(menu));
    }
}
