/*
 * Checks JournalFiles against folders built in a temp directory. Ordered must sort journal file
 * names by start stamp and then part number. LatestSession must walk Continued links back from the
 * newest file. CommanderName must read the name from that session.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The journal ordering and session rules that the upload pass, live feed and sync rest on.
public class JournalFilesTests : IDisposable
{
    readonly TempDir temp = new TempDir();

    public void Dispose() { temp.Dispose(); }

    /// <summary>
    /// Reduces full paths to bare file names, so the expectations do not depend on the temp folder.
    /// </summary>
    string[] Names(string[] paths) { return paths.Select(Path.GetFileName).ToArray(); }

    [Fact]
    public void OrderedSortsByStartThenPartWithBothStampFormsAndUndatedNamesFirst()
    {
        // Mixes both stamp forms, parts 9 and 10 of the same start, an invalid month 13, undated
        // names, and a .json and a .txt file that must be left out.
        foreach (var name in new[] { "Journal.2026-01-02T090000.10.log", "Journal.2026-01-02T090000.9.log", "Journal.2026-01-02T080000.01.log",
            "Journal.170101120000.01.log", "JournalAlpha.log", "Journal.bad.log", "Journal.2026-13-02T090000.01.log", "Status.json", "Journal.2026-01-02T070000.01.txt" })
            temp.Write("j/" + name, "\n");
        // Undated and unparseable names come first. The 12-digit stamp sorts before the 2026 ones,
        // and part 9 sorts before part 10, so the comparison is numeric, not textual.
        Assert.Equal(new[] { "Journal.bad.log", "JournalAlpha.log", "Journal.2026-13-02T090000.01.log", "Journal.170101120000.01.log",
            "Journal.2026-01-02T080000.01.log", "Journal.2026-01-02T090000.9.log", "Journal.2026-01-02T090000.10.log" }, Names(JournalFiles.Ordered(temp["j"])));
    }

    [Fact]
    public void LatestSessionFollowsContinuedPartsBackAndStopsAtABrokenChain()
    {
        Directory.CreateDirectory(temp["j"]);
        // An empty folder gives an empty session rather than an error.
        Assert.Empty(JournalFiles.LatestSession(temp["j"]));
        // Gives the first session file about 300 lines between its header and its closing
        // Continued line. That file also starts with a BOM and ends with a blank line.
        var padding = string.Concat(Enumerable.Repeat("{\"event\":\"Music\",\"MusicTrack\":\"Exploration\"}\n", 300));
        // An older session with no Continued ending, whose commander Old must not be picked up.
        temp.Write("j/Journal.2026-01-01T080000.01.log", "{\"event\":\"Fileheader\"}\n{\"event\":\"Commander\",\"Name\":\"Old\"}\n");
        var first = temp.Write("j/Journal.2026-01-02T100000.01.log", "\uFEFF{\"event\":\"Fileheader\"}\n{\"event\":\"LoadGame\",\"Commander\":\"Nova\"}\n" + padding + "{\"event\":\"Continued\",\"Part\":2}\n\n");
        var second = temp.Write("j/Journal.2026-01-02T120000.02.log", "{\"event\":\"Fileheader\",\"part\":2}\n{\"event\":\"Continued\",\"Part\":3}\n");
        temp.Write("j/Journal.2026-01-02T140000.03.log", "{\"event\":\"Fileheader\",\"part\":3}\n");
        // File 01 ends with Continued Part 2 and file 02 ends with Continued Part 3, so all three
        // form one session.
        Assert.Equal(new[] { "Journal.2026-01-02T100000.01.log", "Journal.2026-01-02T120000.02.log", "Journal.2026-01-02T140000.03.log" },
            Names(JournalFiles.LatestSession(temp["j"])));
        // The name comes from LoadGame in the session's first file, not from the older Commander
        // event.
        Assert.Equal("Nova", JournalFiles.CommanderName(temp["j"]));

        // Each ending breaks the link from file 02 to file 03: a part number that does not match,
        // a Shutdown, and a truncated Continued line. In each case only file 03 remains.
        foreach (var ending in new[] { "{\"event\":\"Continued\",\"Part\":4}\n", "{\"event\":\"Shutdown\"}\n", "{\"event\":\"Continued\",\"Pa" })
        {
            File.WriteAllText(second, "{\"event\":\"Fileheader\",\"part\":2}\n" + ending);
            Assert.Equal(new[] { "Journal.2026-01-02T140000.03.log" }, Names(JournalFiles.LatestSession(temp["j"])));
        }
        // File 03 alone contains no commander event, so the name is empty.
        Assert.Equal("", JournalFiles.CommanderName(temp["j"]));
        temp.Write("j/Journal.2026-01-02T150000.01.log", "{\"event\":\"Continued\",\"Part\":2}\n");
        temp.Write("j/Journal.2026-01-02T160000.01.log", "{\"event\":\"Fileheader\"}\n");
        // The 15:00 file ends with Continued Part 2, yet the newest file, a .01 part whose header
        // has no part, stands alone.
        Assert.Equal(new[] { "Journal.2026-01-02T160000.01.log" }, Names(JournalFiles.LatestSession(temp["j"])));
        // A folder that does not exist gives an empty name instead of throwing.
        Assert.Equal("", JournalFiles.CommanderName(temp["missing"]));
    }
}
