namespace Synevo.Core.Tests;

/// <summary>Egy ideiglenes webhely-mappa a tesztekhez; a végén törlődik.</summary>
public sealed class Hely : IDisposable
{
    public string Gyoker { get; } = Directory.CreateTempSubdirectory("synevo-").FullName;
    public string Forras => Path.Combine(Gyoker, "forras");
    public string Kimenet => Path.Combine(Gyoker, "kesz");

    public Hely() => Directory.CreateDirectory(Path.Combine(Forras, "cikkek"));

    /// <summary>Fájlt ír a forrás mappába, a szükséges mappákkal együtt.</summary>
    public string Ir(string ut, string szoveg)
    {
        var teljes = Path.Combine(Forras, ut);
        Directory.CreateDirectory(Path.GetDirectoryName(teljes)!);
        File.WriteAllText(teljes, szoveg);
        return teljes;
    }

    public void Dispose() => Directory.Delete(Gyoker, true);
}
