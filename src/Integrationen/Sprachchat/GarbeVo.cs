// Standortdaten für Mumble im Sprachchat.
//
// Was dieses Programm tut:
//   Es holt im Takt deine Spielposition vom Server und schreibt sie in
//   den gemeinsamen Speicher "MumbleLink". Mumble liest ihn dort mit.
//   Der Zugangscode wird neben dem Programm in "zugangscode.txt" abgelegt.
//
// Datenfluss:
//   Server (/sprach/pos?code=...)   ->   gemeinsamer Speicher   ->   Mumble

using System;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// The class is a single static console program. It gets an access code, maps the shared MumbleLink
/// region, then polls the server in a loop. Each successful reply is copied into that region as a
/// pose, and a status screen is redrawn whenever its text changes.
/// </summary>
class GarbeVo
{
    // ---------------------------------------------------------------- Ziel
    const string ADRESSE    = "http://203.0.113.10/sprach/pos?code=";
    const string SPIEL      = "PelveVan";
    const string BESCHREIBUNG = "The Isle: Evrima — Abstandston über Mumble";

    // Der gemeinsame Puffer ist genau so breit, wie Mumble ihn erwartet.
    const int GROESSE = 5460;

    // Feldstellen nach der Mumble-Positionsdaten-Anleitung.
    // Alle Positionen sind Bytes. Fließkommazahlen haben 4 Bytes.
    const int O_VERSION   = 0;     // Vorlage/Versionsnummer
    /// <summary>
    /// Schreiben increments this counter and writes it last, after every other pose field.
    /// </summary>
    const int O_TICK      = 4;     // Zähler, Mumble merkt daran, dass etwas neu ist
    const int O_POS       = 8;     // Spielerposition (3 Zahlen)
    const int O_VORN      = 20;    // Blickrichtung
    const int O_OBEN      = 32;    // Oberseite des Ohrs
    /// <summary>
    /// Offsets advance by byte width. The name holds 256 UTF-16 characters, so 44 + 256 × 2 = 556,
    /// where the camera block starts. Likewise 592 + 512 = 1104.
    /// </summary>
    const int O_NAME      = 44;    // 256 Zeichen Unicode
    const int O_KAMERA_POS  = 556; // Hörerposition …
    const int O_KAMERA_VORN = 568;
    const int O_KAMERA_OBEN = 580; // … je Hörer gleich deiner Position
    const int O_IDENTITAET  = 592; // 256 Zeichen Unicode
    /// <summary>
    /// The length is a 4-byte uint, so the raw context starts at 1108. 1108 + 256 = 1364, where the
    /// description starts, and 1364 + 2048 × 2 = 5460, which equals GROESSE.
    /// </summary>
    const int O_KONTEXT_LAENGE = 1104;
    const int O_KONTEXT        = 1108; // rohe Bytes, kein Unicode
    const int O_BESCHREIBUNG   = 1364; // 2048 Zeichen Unicode

    /// <summary>
    /// Main assigns speicher and zugriff once, before GrundwerteSchreiben or Schreiben use them.
    /// All the write helpers depend on zugriff being set.
    /// </summary>
    static MemoryMappedFile speicher;
    static MemoryMappedViewAccessor zugriff;
    /// <summary>
    /// As a uint in the default unchecked context, the counter wraps from 4294967295 back to 0
    /// instead of throwing.
    /// </summary>
    static uint takt = 0;

    /// <summary>
    /// Main returns 1 without a code and 2 when the region cannot be mapped. Otherwise it loops
    /// without end until the process is stopped.
    /// </summary>
    static int Main(string[] args)
    {
        Console.Title = "GarbeVo — Sprachchat";
        Console.OutputEncoding = Encoding.UTF8;

        // ------------------------------------------------------------ Code
        string code = CodeHolen(args);
        // CodeHolen returns null when console input has ended, or an empty string when nothing
        // usable was entered.
        if (string.IsNullOrEmpty(code))
        {
            Melden("Ohne Zugangscode geht es nicht. Hol ihn dir im Discord mit /sprachchat.");
            Warten();
            return 1;
        }

        // -------------------------------------------------- gemeinsamer Puffer
        try
        {
            // CreateOrOpen attaches to an existing region of that name if one is already there.
            // This way the same bytes are shared with the reading process.
            speicher = MemoryMappedFile.CreateOrOpen("MumbleLink", GROESSE);
            zugriff  = speicher.CreateViewAccessor(0, GROESSE);
        }
        catch (Exception e)
        {
            Melden("Der gemeinsame Speicher für Mumble ließ sich nicht anlegen:");
            Melden("  " + e.Message);
            Warten();
            return 2;
        }
        // This must follow the assignment of zugriff. It runs once per start, before the first
        // poll.
        GrundwerteSchreiben();

        // ------------------------------------------------------------ Netz
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.DefaultConnectionLimit = 4;

        // zuletzt starts empty, so the first status text always differs from it and is drawn.
        string zuletzt = "";
        // This counts consecutive failed polls, and any successful fetch resets it to 0.
        int fehler = 0;

        // --------------------------------------------------------- Schleife
        while (true)
        {
            string antwort = null;
            string status  = null;   // menschlich verständlich

            try
            {
                // When the GARBEVO_ADRESSE variable is set, it replaces the base address. The
                // escaped code is appended directly, because the base ends in "code=".
                antwort = Abrufen((Environment.GetEnvironmentVariable("GARBEVO_ADRESSE") ?? ADRESSE) + Uri.EscapeDataString(code));
                fehler = 0;
            }
            catch (WebException e)
            {
                // e.Response is present only when the server answered with an error status.
                // Timeouts and refused connections leave it null and fall through to the
                // unreachable message.
                var reaktion = e.Response as HttpWebResponse;
                if (reaktion != null && reaktion.StatusCode == HttpStatusCode.Forbidden)
                    status = "Der Zugangscode wird nicht anerkannt. Neuen holen mit /sprachchat.";
                else if (reaktion != null && reaktion.StatusCode == HttpStatusCode.BadRequest)
                    status = "Der Zugangscode fehlt oder ist unvollständig.";
                else
                    status = "Der Server ist gerade nicht erreichbar.";
                if (e.Response != null) e.Response.Close();   // gibt die Verbindung frei
                fehler++;
            }
            catch (Exception e)
            {
                status = "Unerwartet: " + e.Message;
                fehler++;
            }

            string anzeige;

            if (status != null)
            {
                anzeige = "  Verbindung   " + status;
                // The extra line appears from the fourth consecutive failure onward, since fehler
                // must exceed 3.
                if (fehler > 3)
                    anzeige += "\n  Mumble       keine Positionsdaten";
            }
            else if (WertLesen(antwort, "gefunden") != "true")
            {
                // TextLesen yields "" for a missing key, so no parenthesised reason is appended in
                // that case.
                string grund = TextLesen(antwort, "grund");
                anzeige = "  Verbindung   steht\n"
                        + "  Im Spiel     nein" + (grund.Length > 0 ? " (" + grund + ")" : "") + "\n"
                        + "  Mumble       keine Positionsdaten — alle hören sich gleich laut";
            }
            else
            {
                // Each of these is null when the key is missing, when it has fewer than three
                // numbers, or when one of the first three numbers fails to parse.
                float[] pos   = ZahlenLesen(antwort, "position");
                float[] vorn  = ZahlenLesen(antwort, "vorn");
                float[] oben  = ZahlenLesen(antwort, "oben");
                string name   = TextLesen(antwort, "name");
                string art    = TextLesen(antwort, "art");
                string ident  = TextLesen(antwort, "identitaet");
                string kontext = TextLesen(antwort, "kontext");

                if (pos != null && vorn != null)
                {
                    // Position and facing are both required. Only the up vector falls back to (0,
                    // 1, 0).
                    if (oben == null) oben = new float[] { 0, 1, 0 };
                    Schreiben(pos, vorn, oben, ident, kontext);
                    // The display order is z / x / y, each rounded to a whole number. For example,
                    // [10.4, 3.6, -7] shows as "-7 / 10 / 4".
                    anzeige = "  Verbindung   steht\n"
                            + "  Im Spiel     " + name + (art.Length > 0 ? " · " + art : "") + "\n"
                            + "  Standort     " + pos[2].ToString("0", CultureInfo.InvariantCulture)
                            + " / " + pos[0].ToString("0", CultureInfo.InvariantCulture)
                            + " / " + pos[1].ToString("0", CultureInfo.InvariantCulture) + "\n"
                            + "  Mumble       Positionsdaten werden übergeben";
                }
                else
                    anzeige = "  Verbindung   steht\n  Antwort      unvollständig";
            }

            // The screen is redrawn only when the text changes, so an unchanged state is not
            // cleared and reprinted every half second.
            if (anzeige != zuletzt)
            {
                Anzeigen(anzeige);
                zuletzt = anzeige;
            }

            // The loop waits 3 s after a failed fetch and 0.5 s after any answer, including "not
            // in game" or an incomplete reply.
            Thread.Sleep(status != null ? 3000 : 500);
        }
    }

    // ---------------------------------------------------------------- Anzeige

    static void Anzeigen(string zustand)
    {
        // Das Fenster dient nur der Auskunft. Es schließt man mit Strg+C
        // oder durch Schließen des Fensters.
        try { Console.Clear(); } catch { Console.WriteLine(); }
        // Console.Clear can throw when no real console is attached. In that case the catch above
        // writes only a blank line, and the block is appended below the previous one.
        Console.WriteLine();
        Console.WriteLine("   PelveVan · Sprachchat");
        Console.WriteLine("   " + new string('-', 52));
        Console.WriteLine();
        Console.WriteLine(zustand);
        Console.WriteLine();
        Console.WriteLine("   " + new string('-', 52));
        Console.WriteLine("   Hörst du alle gleich laut? Dann fehlen die Werte in");
        Console.WriteLine("   Mumble → Konfiguration → Einstellungen → Audioausgabe:");
        Console.WriteLine();
        Console.WriteLine("     Minimale Lautstärke   0 %      <- der wichtigste");
        Console.WriteLine("     Minimale Entfernung   20       (Meter)");
        Console.WriteLine("     Maximale Entfernung   200      (Meter)");
        Console.WriteLine();
        Console.WriteLine("   Anleitung: 203.0.113.10/sprachchat/");
        Console.WriteLine("   " + new string('-', 52));
        Console.WriteLine("   Fenster offen lassen, solange du spielst. Ende: Strg+C.");
    }

    /// <summary>
    /// Melden prints a blank line and then the indented message. Main uses it for the fatal cases
    /// before calling Warten.
    /// </summary>
    static void Melden(string text)
    {
        Console.WriteLine();
        Console.WriteLine("   " + text);
    }

    static void Warten()
    {
        Console.WriteLine();
        Console.WriteLine("   Zum Schließen eine Taste drücken.");
        // ReadKey throws when input is redirected. The exception is swallowed so that Main still
        // returns its exit code.
        try { Console.ReadKey(true); } catch { }
    }

    // ------------------------------------------------------------- Zugangscode

    static string CodeHolen(string[] args)
    {
        // A non-blank first argument takes precedence over the stored file and overwrites it.
        if (args.Length > 0 && args[0].Trim().Length > 0)
        {
            CodeSichern(args[0].Trim());
            return args[0].Trim();
        }

        string datei = CodeDatei();
        if (File.Exists(datei))
        {
            // A file that is empty or contains only whitespace is ignored, and the user is asked
            // for the code instead.
            string gelesen = File.ReadAllText(datei, Encoding.UTF8).Trim();
            if (gelesen.Length > 0) return gelesen;
        }

        Console.WriteLine();
        Console.WriteLine("   PelveVan · Sprachchat");
        Console.WriteLine("   " + new string('-', 52));
        Console.WriteLine();
        Console.WriteLine("   Beim ersten Start brauche ich deinen Zugangscode.");
        Console.WriteLine("   Du bekommst ihn im Discord mit dem Befehl /sprachchat.");
        Console.WriteLine();
        Console.Write("   Code: ");
        string eingabe = Console.ReadLine();
        // ReadLine returns null at the end of input, and Main then reports the missing code.
        if (eingabe == null) return null;
        eingabe = eingabe.Trim();
        // A blank entry is not saved, so the prompt appears again on the next start.
        if (eingabe.Length > 0) CodeSichern(eingabe);
        return eingabe;
    }

    static string CodeDatei()
    {
        // The file sits next to the executing assembly, not in the current working directory.
        string ordner = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        return Path.Combine(ordner, "zugangscode.txt");
    }

    static void CodeSichern(string code)
    {
        // UTF8Encoding(false) writes the code without a byte-order mark.
        try { File.WriteAllText(CodeDatei(), code, new UTF8Encoding(false)); }
        catch { /* ohne Schreibrecht wird der Code beim nächsten Start erneut abgefragt */ }
    }

    // -------------------------------------------------------------- Netz

    static string Abrufen(string adresse)
    {
        // Both timeouts are 6000 ms. Any failure is thrown to the loop in Main, which sorts it by
        // exception type.
        var anfrage = (HttpWebRequest)WebRequest.Create(adresse);
        anfrage.Timeout = 6000;
        anfrage.ReadWriteTimeout = 6000;
        anfrage.UserAgent = "GarbeVo/1.0";
        anfrage.KeepAlive = true;        // eine offene Verbindung statt Neuaufbau je Abruf

        // GetResponse throws WebException for error statuses. The response and the reader are both
        // disposed when the body has been read.
        using (var reaktion = anfrage.GetResponse())
        using (var strom = new StreamReader(reaktion.GetResponseStream(), Encoding.UTF8))
            return strom.ReadToEnd();
    }

    // ---------------------------------------------------- Antwort zerlegen
    // Die Antwort hat feste Schlüsselnamen; ein schmaler Leser genügt und
    // hält das Programm ohne zusätzliche Bibliothek lauffähig.

    static string WertLesen(string json, string schluessel)
    {
        // WertLesen captures the unquoted token up to a comma, a closing brace or whitespace, then
        // strips quotes. For example, "gefunden": true, yields "true". A missing key yields "".
        Match m = Regex.Match(json ?? "", "\"" + schluessel + "\"\\s*:\\s*([^,}\\s]+)");
        return m.Success ? m.Groups[1].Value.Trim('"') : "";
    }

    static string TextLesen(string json, string schluessel)
    {
        // TextLesen matches a quoted string that may contain escaped characters, but it unescapes
        // only \" and \\. So "A \"B\"" becomes A "B", while a sequence like \n stays as it is.
        Match m = Regex.Match(json ?? "", "\"" + schluessel + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : "";
    }

    static float[] ZahlenLesen(string json, string schluessel)
    {
        // ZahlenLesen takes the bracket contents, splits them on commas and parses them with the
        // invariant culture, so "." is the decimal point. For example, [1.5, 2, 3, 4] gives {1.5,
        // 2, 3}, with the extra values ignored.
        Match m = Regex.Match(json ?? "", "\"" + schluessel + "\"\\s*:\\s*\\[([^\\]]*)\\]");
        if (!m.Success) return null;
        string[] teile = m.Groups[1].Value.Split(',');
        if (teile.Length < 3) return null;
        float[] werte = new float[3];
        for (int n = 0; n < 3; n++)
            if (!float.TryParse(teile[n].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out werte[n]))
                return null;
        return werte;
    }

    // ------------------------------------------------------- gemeinsamer Puffer

    // Einmal je Start: Versionsnummer und die beiden Anzeigenamen aus der Anleitung.
    static void GrundwerteSchreiben()
    {
        // The version field is written as the uint 2. The name and description that follow are
        // fixed for the whole run.
        zugriff.Write(O_VERSION, (uint)2);
        TextSchreiben(O_NAME, SPIEL, 256);
        TextSchreiben(O_BESCHREIBUNG, BESCHREIBUNG, 2048);
    }

    static void Schreiben(float[] pos, float[] vorn, float[] oben, string identitaet, string kontext)
    {
        // The three vectors occupy 12 bytes each, at 8, 20 and 32.
        VektorSchreiben(O_POS,        pos);
        VektorSchreiben(O_VORN,       vorn);
        VektorSchreiben(O_OBEN,       oben);
        VektorSchreiben(O_KAMERA_POS, pos);     // dieselbe Position für den Hörer,
        VektorSchreiben(O_KAMERA_VORN, vorn);   // damit man an der Stelle hört
        VektorSchreiben(O_KAMERA_OBEN, oben);   // an der man steht

        TextSchreiben(O_IDENTITAET, identitaet, 256);

        // The context is capped at 255 bytes, and all 256 slots are rewritten. A 300-byte context
        // therefore stores length 255, copies bytes 0 to 254 and zeroes byte 255, while a shorter
        // one clears what an earlier write left behind.
        byte[] kontextBytes = Encoding.UTF8.GetBytes(kontext ?? "");
        int laenge = Math.Min(kontextBytes.Length, 255);
        zugriff.Write(O_KONTEXT_LAENGE, (uint)laenge);
        for (int n = 0; n < 256; n++)
            zugriff.Write(O_KONTEXT + n, n < laenge ? kontextBytes[n] : (byte)0);

        takt++;
        zugriff.Write(O_TICK, takt);
    }

    static void VektorSchreiben(int stelle, float[] werte)
    {
        // Each float is 4 bytes, so x, y and z go to +0, +4 and +8.
        zugriff.Write(stelle,     werte[0]);
        zugriff.Write(stelle + 4, werte[1]);
        zugriff.Write(stelle + 8, werte[2]);
    }

    // Unicode-Text in fester Breite; endet immer mit der Endkennung, rest wird genullt.
    static void TextSchreiben(int stelle, string text, int zeichen)
    {
        text = text ?? "";
        // Text is cut to one character less than the width to leave room for the terminator. With
        // a width of 256, a 300-character text keeps 255 characters plus \0, which makes 512
        // bytes.
        if (text.Length > zeichen - 1) text = text.Substring(0, zeichen - 1);
        byte[] bytes = Encoding.Unicode.GetBytes(text + "\0");
        // All zeichen × 2 bytes are written, so the zeros after the text overwrite any longer
        // value written before.
        for (int n = 0; n < zeichen * 2; n++)
            zugriff.Write(stelle + n, n < bytes.Length ? bytes[n] : (byte)0);
    }
}
