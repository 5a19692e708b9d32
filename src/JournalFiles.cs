/*
 * Finds the journal log files in a folder, orders them by the timestamp and part number in each
 * file name, and picks the trailing files that make up the newest session. CommanderName reads
 * that session in order and looks near the start of each file for the first Commander or LoadGame
 * event.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class JournalFiles
{
    /// <summary>
    /// Accepts names of the form Journal.&lt;stamp&gt;.&lt;part&gt;.log, where stamp is either
    /// yyyy-MM-ddTHHmmss or twelve digits read as yyMMddHHmmss after a "20" prefix. A name that
    /// does not match, or a stamp or part that fails to parse, leaves started at DateTime.MinValue
    /// and part at 0, so such files sort first.
    /// </summary>
    private static Entry Describe(string path)
    {
        Entry entry = new Entry { path = path };
        Match match = Regex.Match(
            Path.GetFileName(path),
            @"\AJournal\.(?<stamp>\d{4}-\d{2}-\d{2}T\d{6}|\d{12})\.(?<part>\d+)\.log\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success)
        {
            string stamp = match.Groups["stamp"].Value;
            bool legacy = stamp.Length == 12;
            DateTime.TryParseExact(
                legacy ? "20" + stamp : stamp,
                legacy ? "yyyyMMddHHmmss" : "yyyy-MM-dd'T'HHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out entry.started);
            long.TryParse(match.Groups["part"].Value, out entry.part);
        }
        return entry;
    }

    internal static string[] Ordered(string folder)
    {
        // Files with equal time and part fall back to an ordinal path comparison, which gives a
        // fixed order.
        return Directory.GetFiles(folder, "Journal*.log")
            .Select(Describe)
            .OrderBy(e => e.started)
            .ThenBy(e => e.part)
            .ThenBy(e => e.path, StringComparer.Ordinal)
            .Select(e => e.path)
            .ToArray();
    }

    internal static string CommanderName(string folder)
    {
        try
        {
            foreach (string file in LatestSession(folder))
            {
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // One Read of up to 64 KiB is made per file, and only the first 100 lines of
                    // it are checked. The method returns "" if no file has a matching event or if
                    // the folder cannot be read.
                    byte[] bytes = new byte[65536];
                    int count = stream.Read(bytes, 0, bytes.Length);
                    string text = Encoding.UTF8.GetString(bytes, 0, count);
                    foreach (string line in text.Split('\n').Take(100))
                    {
                        try
                        {
                            // A line that fails to parse, including one cut off at the 64 KiB
                            // boundary, throws ArgumentException (InvalidOperationException under
                            // Mono) and is skipped.
                            var row = OverlayJson.Obj(OverlayJson.New().DeserializeObject(line.TrimStart('\uFEFF')));
                            string kind = OverlayJson.Str(row, "event");
                            if (kind == "Commander" || kind == "LoadGame")
                                return OverlayJson.Str(row, "Name", OverlayJson.Str(row, "Commander"));
                        }
                        catch (ArgumentException) { }
                        catch (InvalidOperationException) { }
                    }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return "";
    }

    /// <summary>
    /// LatestSession uses this to confirm that a file hands over to the given part. It is true only
    /// if the file's last non-blank line is a Continued event whose Part equals part. Only the
    /// final 8 KiB are read, and any read or parse failure gives false.
    /// </summary>
    private static bool ContinuesTo(string file, long part)
    {
        try
        {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long position = Math.Max(0, stream.Length - 8192);
                stream.Position = position;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    if (position > 0)
                    {
                        // The seek can land mid-line, so the text up to the first newline is
                        // discarded. A tail with no newline at all holds no whole line.
                        int start = text.IndexOf('\n');
                        if (start < 0) return false;
                        text = text.Substring(start + 1);
                    }
                    string last = text.Split('\n').LastOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    if (last == null) return false;
                    // A truncated or non-JSON last line throws ArgumentException (or, under Mono,
                    // InvalidOperationException), which counts as not continued.
                    var row = OverlayJson.Obj(OverlayJson.New().DeserializeObject(last.TrimStart('\uFEFF')));
                    return OverlayJson.Str(row, "event") == "Continued" &&
                        OverlayJson.Num(row, "Part") == part;
                }
            }
        }
        catch (IOException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Returns the trailing run of Ordered files that forms one continued session, or an empty
    /// array for an empty folder. Example: with parts 1, 2 and 3, where parts 1 and 2 each end with
    /// a Continued event naming the next part, all three are returned; if part 2 lacks that line,
    /// only part 3 is returned.
    /// </summary>
    internal static string[] LatestSession(string folder)
    {
        string[] files = Ordered(folder);
        if (files.Length == 0) return files;
        int first = files.Length - 1;
        Entry current = Describe(files[first]);
        // A part of 1, or 0 from an unparsed name, starts a session, so the walk stops there.
        while (first > 0 && current.part > 1)
        {
            Entry previous = Describe(files[first - 1]);
            if (previous.part != current.part - 1 || !ContinuesTo(previous.path, current.part)) break;
            first -= 1;
            current = previous;
        }
        return files.Skip(first).ToArray();
    }

    private sealed class Entry
    {
        internal string path;
        internal DateTime started;
        internal long part;
    }
}
