// Prüfungen für GarbeVo, je Aufgabe eine, über den Einstieg des Programms (Main).
//
// Als Spielserver dient ein HttpListener auf 127.0.0.1; GARBEVO_ADRESSE zeigt darauf.
// Main fragt endlos ab: jeder Lauf bekommt einen eigenen Faden und wird am Ende
// abgebrochen. Die Läufe teilen Konsole und Speicher, darum alles in einer Klasse.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the GarbeVo program through its entry point against a local HttpListener, which records
/// each request's query code and arrival time and answers with the status and body currently held
/// in the volatile fields. The constructor starts the listener on a free port and exports
/// GARBEVO_ADRESSE. Starten runs Main on a background thread, and Anhalten aborts it; Dispose also
/// calls Anhalten before closing the listener. On the first request, console output is redirected
/// into a StringWriter, and the tests poll that text through Warten. The prompt case runs as a
/// separate mono process instead.
/// </summary>
public class GarbeVoTests : IDisposable
{
    static readonly Assembly PROGRAMM = Assembly.Load("GarbeVo");
    static readonly string CODE_DATEI = Path.Combine(Path.GetDirectoryName(PROGRAMM.Location), "zugangscode.txt");

    readonly HttpListener server = new HttpListener();
    readonly List<string> codes = new List<string>();       // je Anfrage der übergebene Code
    readonly List<DateTime> zeiten = new List<DateTime>();  // je Anfrage der Zeitpunkt
    readonly StringWriter fenster = new StringWriter();     // was das Fenster zeigt
    volatile int status = 200;
    volatile string antwort = "{}";
    Thread lauf;

    public GarbeVoTests()
    {
        // Binding to port 0 lets the system pick a free port, which is then released and reused
        // for the HttpListener prefix.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        int port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        // The address ends in "code=", so the program only has to append its code; Bedienen reads
        // the code back from the query string.
        Environment.SetEnvironmentVariable("GARBEVO_ADRESSE", "http://127.0.0.1:" + port + "/sprach/pos?code=");
        new Thread(Bedienen) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Ends a run still going when a test fails before its own Anhalten, so the next test's
        // Main does not keep polling.
        if (lauf != null) Anhalten();
        server.Close();
    }

    // ------------------------------------------------------------ Aufgaben

    [Fact]
    public void Zugangscode_aus_Argument_Datei_und_Abfrage()
    {
        // Deleting the file first means the file can only come from this run's argument.
        File.Delete(CODE_DATEI);
        Starten("abc-123");
        Warten(() => Angefragt("abc-123"));
        Anhalten();
        Assert.Equal("abc-123", File.ReadAllText(CODE_DATEI));

        // Clearing the recorded codes means the next match can only come from the run without an
        // argument, which has to take the code from the file.
        lock (codes) codes.Clear();
        Starten();
        Warten(() => Angefragt("abc-123"));
        Anhalten();

        // Die Abfrage als eigener Vorgang: Main ersetzt beim Start die Konsoleneingabe.
        File.Delete(CODE_DATEI);
        using (var vorgang = Abfragen("getippt"))
        {
            Warten(() => Angefragt("getippt"));
            vorgang.Kill();
        }
        Assert.Equal("getippt", File.ReadAllText(CODE_DATEI));

        File.Delete(CODE_DATEI);
        using (var vorgang = Abfragen(""))
        {
            // Empty input must end the process by itself with exit code 1 and must not create the
            // file.
            Assert.True(vorgang.WaitForExit(10000));
            Assert.Contains("Ohne Zugangscode geht es nicht.", vorgang.StandardOutput.ReadToEnd());
            Assert.Equal(1, vorgang.ExitCode);
        }
        Assert.False(File.Exists(CODE_DATEI));
    }

    [Fact]
    public void Fenster_zeigt_im_Spiel_nicht_im_Spiel_und_unvollstaendige_Antwort()
    {
        antwort = "{\"gefunden\": true, \"name\": \"Garbe\", \"art\": \"Carnotaurus\","
                + " \"position\": [1520.5, 42, -880.25], \"vorn\": [0, 0, 1]}";
        Starten("rex-4711");
        WartenAuf("  Im Spiel     Garbe · Carnotaurus");
        // The expected line lists the third, first and second coordinates rounded to whole
        // numbers, for example -880.25 to -880 and 1520.5 to 1521.
        WartenAuf("  Standort     -880 / 1521 / 42");
        Warten(() => Angefragt("rex-4711", 3));
        // Requests two and three must lie less than 1.5 s apart.
        lock (codes) Assert.True((zeiten[2] - zeiten[1]).TotalSeconds < 1.5, "Abfrage nicht im 500-ms-Takt");

        antwort = "{\"gefunden\": false, \"grund\": \"nicht auf dem Server\"}";
        WartenAuf("  Im Spiel     nein (nicht auf dem Server)");

        // The answer has "gefunden" but lacks "art" and "vorn", which the program must report as
        // incomplete.
        antwort = "{\"gefunden\": true, \"name\": \"Garbe\", \"position\": [1, 2, 3]}";
        WartenAuf("  Antwort      unvollständig");
    }

    [Fact]
    public void Fehler_403_400_Ausfall_und_keine_Daten_nach_mehr_als_drei()
    {
        status = 403;
        Starten("rex-4711");
        WartenAuf("Der Zugangscode wird nicht anerkannt.");
        status = 400;
        WartenAuf("Der Zugangscode fehlt oder ist unvollständig.");
        status = 503;
        WartenAuf("Der Server ist gerade nicht erreichbar.");
        // After three failed requests, the message about missing position data must not appear
        // yet.
        Assert.DoesNotContain("keine Positionsdaten", Fenster());

        WartenAuf("  Mumble       keine Positionsdaten");
        lock (codes)
        {
            // The text appears on the fourth failed request; the last status, 503, is still set at
            // that point.
            Assert.Equal(4, codes.Count);
            // The gap between the first two requests shows that a failure delays the next request
            // by about 3 s.
            Assert.True((zeiten[1] - zeiten[0]).TotalSeconds > 2.9, "Wiederholung vor 3 s");
        }
    }

    [Fact]
    public void Mumble_Link_mit_Grundwerten_Position_Kamera_und_Takt()
    {
        antwort = "{\"gefunden\": true, \"name\": \"Garbe\", \"position\": [1.5, 2.5, 3.5],"
                + " \"vorn\": [0, 0, 1], \"identitaet\": \"Garbe#7\", \"kontext\": \"Insel-3\"}";
        Starten("rex-4711");
        WartenAuf("Positionsdaten werden übergeben");

        using (var speicher = MemoryMappedFile.OpenExisting("MumbleLink"))
        using (var zugriff = speicher.CreateViewAccessor(0, 5460))
        {
            Assert.Equal(2u, zugriff.ReadUInt32(0));
            Assert.Equal("PelveVan", Text(zugriff, 44, 256));
            Assert.Equal("The Isle: Evrima — Abstandston über Mumble", Text(zugriff, 1364, 2048));
            // Three vectors: position, forward from "vorn", and the fixed up vector (0, 1, 0).
            Assert.Equal(new float[] { 1.5f, 2.5f, 3.5f, 0, 0, 1, 0, 1, 0 }, Zahlen(zugriff, 8));
            Assert.Equal(Zahlen(zugriff, 8), Zahlen(zugriff, 556));
            Assert.Equal("Garbe#7", Text(zugriff, 592, 256));
            // The context length counts the 7 UTF-8 bytes of "Insel-3", without the trailing zero.
            Assert.Equal(7u, zugriff.ReadUInt32(1104));
            var kontext = new byte[8];
            zugriff.ReadArray(1108, kontext, 0, 8);
            Assert.Equal("Insel-3\0", Encoding.UTF8.GetString(kontext));

            uint takt = zugriff.ReadUInt32(4);
            // The counter at offset 4 has to keep rising while the program runs.
            Warten(() => zugriff.ReadUInt32(4) > takt);
        }
    }

    // ------------------------------------------------------------ Helfer

    void Bedienen()
    {
        while (server.IsListening)
        {
            HttpListenerContext anfrage;
            // GetContext throws once Dispose closes the listener, and that ends this thread.
            try { anfrage = server.GetContext(); } catch { return; }
            // The same lock guards both lists for Angefragt and the assertions in the tests.
            lock (codes)
            {
                // Main hat seine Konsole eingerichtet; ab hier wird das Fenster mitgelesen.
                if (codes.Count == 0) Console.SetOut(fenster);
                codes.Add(anfrage.Request.QueryString["code"]);
                zeiten.Add(DateTime.Now);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(antwort);
            // The body is sent with every status, including error codes.
            anfrage.Response.StatusCode = status;
            anfrage.Response.OutputStream.Write(bytes, 0, bytes.Length);
            anfrage.Response.Close();
        }
    }

    void Starten(params string[] args)
    {
        lauf = new Thread(() =>
        {
            // Main takes a single string[] parameter, so the arguments are wrapped once; Starten()
            // passes an empty array.
            try { PROGRAMM.EntryPoint.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException) { }
        }) { IsBackground = true };
        lauf.Start();
    }

    void Anhalten()
    {
        // Join waits until the aborted thread has ended, and clearing lauf keeps Dispose from
        // aborting it a second time.
        lauf.Abort();
        lauf.Join();
        lauf = null;
    }

    // Erster Start ohne Code in einem eigenen mono-Vorgang, mit der Eingabe an der Abfrage.
    static Process Abfragen(string eingabe)
    {
        var start = new ProcessStartInfo("mono", "\"" + PROGRAMM.Location + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        var vorgang = Process.Start(start);
        vorgang.StandardInput.WriteLine(eingabe);
        // Closing input after one line means that any further read at the prompt sees the end of
        // input.
        vorgang.StandardInput.Close();
        return vorgang;
    }

    bool Angefragt(string code, int mal = 1)
    {
        lock (codes) return codes.FindAll(c => c == code).Count >= mal;
    }

    string Fenster()
    {
        // The lock is taken on the current Console.Out object while the captured text is copied.
        lock (Console.Out) return fenster.ToString();
    }

    void WartenAuf(string text)
    {
        Warten(() => Fenster().Contains(text));
    }

    static void Warten(Func<bool> bedingung)
    {
        var uhr = Stopwatch.StartNew();
        while (!bedingung())
        {
            // The check runs every 50 ms and fails the test after 20 s.
            Assert.True(uhr.Elapsed.TotalSeconds < 20, "nach 20 s noch nicht eingetreten");
            Thread.Sleep(50);
        }
    }

    static string Text(MemoryMappedViewAccessor zugriff, int stelle, int zeichen)
    {
        var bytes = new byte[zeichen * 2];
        zugriff.ReadArray(stelle, bytes, 0, bytes.Length);
        // Each character takes two bytes as UTF-16, and the text is cut at the first zero, so the
        // field must contain one.
        string text = Encoding.Unicode.GetString(bytes);
        return text.Substring(0, text.IndexOf('\0'));
    }

    static float[] Zahlen(MemoryMappedViewAccessor zugriff, int stelle)
    {
        // Nine floats, three vectors of three, starting at the given offset.
        var werte = new float[9];
        zugriff.ReadArray(stelle, werte, 0, 9);
        return werte;
    }
}
