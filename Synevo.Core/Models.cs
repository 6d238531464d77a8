using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Synevo.Core;

public record Hiba(string? Cikk, string Uzenet, string? Mezo = null, string? Kod = null)
{
    /// <summary>
    /// Errors without an article print only the message, otherwise "article: message".
    /// </summary>
    public override string ToString() => Cikk is null ? Uzenet : $"{Cikk}: {Uzenet}";
}

public class Cikk
{
    public string Cim { get; set; }
    public DateTime? Datum { get; set; }
    public string Leiras { get; set; }// a meta description
    public string? Sablon { get; set; }
    public bool Kiemelt { get; set; }
    public List<string> Kategoriak { get; set; } = new();
    public List<string> Cimkek { get; set; } = new();
    public bool Piszkozat { get; set; }

    [YamlIgnore] public string Slug { get; set; } = "";
    [YamlIgnore] public string Mappa { get; set; } = "";// a .md mappája
    [YamlIgnore] public string MdFajl { get; set; } = "";// a .md teljes útvonala
    [YamlIgnore] public string Tartalom { get; set; } = "";// HTML-re rendezve
    [YamlIgnore] public string H1Cim { get; set; }// a törzs első H1 fejléce
    /// <summary>
    /// Null when the article has no images; otherwise each segment of the first image's name is
    /// escaped separately so the slashes stay path separators.
    /// </summary>
    [YamlIgnore] public string Borito => Kepek.Count == 0 ? null
        : string.Join('/', Generator.KicsiNev(Kepek[0]).Split('/').Select(Uri.EscapeDataString));
        // a hivatkozási útvonal, kódolva
    [YamlIgnore] public string Betekinto { get; set; } = "";
    [YamlIgnore] public List<string> Kepek { get; set; } = new();
    [YamlIgnore] public string Szoveg { get; set; } = "";
    /// <summary>A törzsben leírt helyi képek leírásai.</summary>
    [YamlIgnore] public List<(string Felirat, string Url)> KepLeirasok { get; set; } = new();
    [YamlIgnore] public DateTime? InfoIdo { get; set; }// a cikk-infósáv idejének forrása
}

/// <summary>Kategória: név és slug.</summary>
public record Kategoria(string Nev, string Slug);

/// <summary>Címke és a hozzá tartozó cikkek.</summary>
public record Cimke(string Nev, string Slug, List<Cikk> Cikkek)
{
    public int Meret { get; set; }
}

/// <summary>A webhely adatai.</summary>
public class Webhely
{
    public string Nev { get; set; } = "";
    public string Alcim { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Elso marks the first build; the lists hold output paths relative to the output root, with '/'
/// separators.
/// </summary>
public record Valtozasok(bool Elso, List<string> Uj, List<string> Modosult, List<string> Torolt)
{
    /// <summary>A megszűnt cikkek slugjai (törölt <c>slug/index.html</c>).</summary>
    public List<string> MegszuntCikkek => Torolt
        .Where(f => f.Count(ch => ch == '/') == 1 && f.EndsWith("/index.html"))
        .Select(f => f[..f.IndexOf('/')]).ToList();
}
