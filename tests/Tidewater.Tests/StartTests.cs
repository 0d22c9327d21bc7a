using System.Linq;
using Example;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void TerminalHasTidesOnceAfterAwake()
    {
        TerminalPatch_AwakeAgain();
        Assert.Single(Host.Terminal.terminalNodes.allKeywords, k => k.word == "tides");
        Assert.StartsWith("TIDEWATER TIDE TABLE", Host.Terminal.Type("tides"));
    }

    static void TerminalPatch_AwakeAgain() => typeof(Terminal).GetMethod("Awake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Host.Terminal, null);
}
