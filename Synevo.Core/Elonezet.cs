/*
 * Serves a built site on a local HTTP port and rebuilds it when the source tree changes, so open
 * pages reload themselves. The constructor builds once, starts the listener and a background
 * serving loop, then routes file-watcher events through a 300 ms timer to Gyart. Gyart runs an
 * incremental Generator.Build under a lock and increments verzio only after a build with no
 * errors. Valaszol returns that number at /__synevo for the injected polling script, and maps
 * other paths to files under kimenet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Synevo.Core;

/// <summary>
/// Előnézeti szerver: a kimenetet szolgálja ki helyi porton és a források
/// változásakor újragyártja.
/// </summary>
public sealed class Elonezet : IDisposable
{
    public string Cim { get; }
    readonly HttpListener http = new();
    readonly Lock zar = new();
    readonly Action<string> naplo;
    readonly FileSystemWatcher figyelo;
    readonly Timer idozito;
    int verzio;

    /// <summary>Minden HTML-be beillesztett frissítő-kód: a böngésző 1 másodpercenként
    /// lekéri a verziót, és változásnál újratölt.</summary>
    const string Frissito = "<script>let gv;setInterval(async()=>{try{const v=await(await fetch('/__synevo')).text();if(gv&&v!==gv)location.reload();gv=v}catch{}},1000)</script>";

    readonly string forras;
    readonly string kimenet;

    public Elonezet(string forras, string kimenet, int port, Action<string> naplo)
    {
        this.forras = forras;
        // Stored as a full path with no trailing separator, so the containment check in Valaszol
        // can append exactly one separator.
        this.kimenet = Path.GetFullPath(kimenet).TrimEnd('\\', '/');
        this.naplo = naplo;
        Cim = $"http://localhost:{port}/";

        // Building before the listener starts means the first request already finds output.
        Gyart();
        http.Prefixes.Add(Cim);
        http.Start();
        _ = Task.Run(Kiszolgal);

        // This constructor leaves the timer unscheduled. Each Change call restarts a 300 ms
        // one-shot countdown, so a burst of file events leads to one build 300 ms after the last
        // event.
        idozito = new Timer(_ => Gyart());
        figyelo = new FileSystemWatcher(forras) { IncludeSubdirectories = true };
        void valtozott(object _, FileSystemEventArgs _2) => idozito.Change(300, Timeout.Infinite);
        figyelo.Changed += valtozott;
        figyelo.Created += valtozott;
        figyelo.Deleted += valtozott;
        figyelo.Renamed += valtozott;
        // A watcher error can mean events were lost, so it schedules a rebuild as well.
        figyelo.Error += (_, _) => idozito.Change(300, Timeout.Infinite);
        figyelo.EnableRaisingEvents = true;
    }

    void Gyart()
    {
        // Stops the timer from starting a build while another build is still running.
        lock (zar)
        {
            var ido = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var hibak = Generator.Build(forras, kimenet, inkrementalis: true);
                if (hibak.Count == 0)
                {
                    // A failed build leaves verzio unchanged, so browsers do not reload and keep
                    // showing the previous output.
                    Interlocked.Increment(ref verzio);
                    naplo($"{DateTime.Now:HH:mm:ss} kész ({ido.ElapsedMilliseconds} ms)");
                }
                else
                    naplo($"{DateTime.Now:HH:mm:ss} {hibak.Count} hiba, az előnézet a korábbi állapotot mutatja:\n  " + string.Join("\n  ", hibak));
            }
            catch (Exception hiba)
            {
                naplo($"{DateTime.Now:HH:mm:ss} a gyártás megszakadt: {hiba.Message}");
            }
        }
    }

    async Task Kiszolgal()
    {
        while (http.IsListening)
        {
            HttpListenerContext k;
            // Closing the listener in Dispose makes this await throw, which ends the loop.
            try { k = await http.GetContextAsync(); }
            catch { break; }
            // Requests are answered one at a time on this loop.
            try { Valaszol(k); }
            catch (Exception hiba)
            {
                naplo("előnézet: " + hiba.Message);
                // The response may already be closed, so a failed Abort is ignored.
                try { k.Response.Abort(); } catch { }
            }
        }
    }

    void Valaszol(HttpListenerContext k)
    {
        // The path is unescaped before it is resolved, so encoded dot segments are resolved and
        // checked like plain ones.
        var pont = Uri.UnescapeDataString(k.Request.Url!.AbsolutePath);
        if (pont == "/__synevo")
        {
            Kuld(k.Response, 200, "text/plain", Encoding.UTF8.GetBytes(verzio.ToString()));
            return;
        }
        // For example, "/../x" resolves to the parent of kimenet, fails the check below and gets
        // 403.
        var ut = Path.GetFullPath(Path.Combine(kimenet, pont.TrimStart('/')));
        // csak a kimeneten belül: a „../” miatt semmi máshoz nem nyúlunk
        if (!ut.StartsWith(kimenet.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && ut != kimenet)
        {
            Kuld(k.Response, 403, "text/plain", "tiltott"u8.ToArray());
            return;
        }
        // A directory request such as "/blog/" serves "blog/index.html".
        if (Directory.Exists(ut)) ut = Path.Combine(ut, "index.html");
        var statusz = 200;
        // Missing files fall back to the site's own 404.html with status 404.
        if (!File.Exists(ut)) { ut = Path.Combine(kimenet, "404.html"); statusz = 404; }
        if (!File.Exists(ut)) { Kuld(k.Response, 404, "text/plain", "nincs ilyen oldal"u8.ToArray()); return; }

        var tipus = Tipusok.GetValueOrDefault(Path.GetExtension(ut), "application/octet-stream");
        byte[] tartalom;
        // Only HTML gets the reload script. It is inserted before every "</body>", and pages
        // without that tag get none.
        if (tipus.StartsWith("text/html"))
        {
            var szoveg = File.ReadAllText(ut)
                .Replace("</body>", Frissito + "</body>");
            tartalom = Encoding.UTF8.GetBytes(szoveg);
        }
        else
            tartalom = File.ReadAllBytes(ut);
        Kuld(k.Response, statusz, tipus, tartalom);
    }

    static void Kuld(HttpListenerResponse v, int statusz, string tipus, byte[] tartalom)
    {
        v.StatusCode = statusz;
        v.ContentType = tipus;
        // Prevents the browser from caching files, so a reload fetches the rebuilt output.
        v.Headers["Cache-Control"] = "no-store";
        v.ContentLength64 = tartalom.Length;
        v.OutputStream.Write(tartalom);
        v.Close();
    }

    /// <summary>
    /// Closing the listener also ends the serving loop.
    /// </summary>
    public void Dispose() { figyelo.Dispose(); idozito.Dispose(); http.Close(); }

    /// <summary>
    /// Extensions are compared without regard to case, so ".PNG" maps to image/png. Unlisted
    /// extensions are served as application/octet-stream.
    /// </summary>
    static readonly Dictionary<string, string> Tipusok = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".xml"] = "application/xml; charset=utf-8", [".svg"] = "image/svg+xml",
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".ico"] = "image/x-icon",
    };
}
