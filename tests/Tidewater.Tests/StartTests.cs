/*
 * Checks what start-up registers: the terminal's tides and Dredger pages, the scan id that the two
 * Dredger prefabs share, and that the art and sound assets load and report themselves in the log.
 */
using System.Linq;
using Example;
using Tidewater.Dredger;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void TerminalHasTidesOnceAfterAwake()
    {
        // Running the terminal's Awake a second time must still leave exactly one "tides" keyword.
        TerminalPatch_AwakeAgain();
        Assert.Single(Host.Terminal.terminalNodes.allKeywords, k => k.word == "tides");
        Assert.StartsWith("TIDEWATER TIDE TABLE", Host.Terminal.Type("tides"));
    }

    [Fact]
    public void TerminalShowsTheDredgersFileAndBothDredgersShareItsScanId()
    {
        Assert.StartsWith("DREDGER", Host.Terminal.Type("dredger"));
        var inside = DredgerPrefab.InsideRoot.GetComponentInChildren<ScanNodeProperties>(true).creatureScanID;
        // Both the inside and the sea Dredger prefab carry creature scan id 0.
        Assert.Equal((0, 0), (inside, DredgerPrefab.SeaRoot.GetComponentInChildren<ScanNodeProperties>(true).creatureScanID));
    }

    [Fact]
    public void PlaceholderArtLoads()
    {
        Game.Landed();
        Assert.Contains(Game.Log, l => l.EndsWith("air tank assets: model True, icon True, sounds True/True/True/True/True"));
        Assert.Contains(Game.Log, l => l.Contains("sounds: foghorn 0.5 s, surf 0.5 s, 4 gull clips"));
        // The gull clip is half a second long, the same length the log reports.
        Assert.Equal(0.5f, Sound.Wav("gull_call.wav").length, 3);
    }

    /// <summary>
    /// Invokes the terminal's non-public instance Awake on the host's terminal through reflection.
    /// </summary>
    static void TerminalPatch_AwakeAgain() => typeof(Terminal).GetMethod("Awake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Host.Terminal, null);
}
