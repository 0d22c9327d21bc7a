using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tidewater.Tests;

/// <summary>The plug-in, started once per test run the way the example starts it: loaded, the ship built, a host session.</summary>
public sealed class Game
{
    /// <summary>Every line written to stdout: the plug-in's log.</summary>
    public static readonly System.Collections.Generic.List<string> Log = new();

    public Game()
    {
        System.Console.SetOut(new Tee(System.Console.Out));
        // A fixed seed and the save's salt, so the days' tides are the same on every run.
        Random.InitState(7);
        ES3.Save("TidewaterSalt", 822959691, "LCSaveFile1");
        Host.LoadPlugin();
        Plugin.Xmas.TestDate.Value = "02-01";
        Host.BuildShip();
        Host.HostSession();
        Frames.Run(1f);
    }

    /// <summary>On the moon, with the day's clock at the given time; lands first when in orbit.</summary>
    public static void Landed(float globalTime = 100f)
    {
        if (!StartOfRound.Instance.shipHasLanded) Host.Land(globalTime);
        TimeOfDay.Instance.globalTime = globalTime;
        Frames.Run(4f);
    }

    /// <summary>Runs a step with this process as client <paramref name="id"/> of another host (the session restarted), then hosts again.</summary>
    public static void AsClient(ulong id, System.Action step)
    {
        Host.Network.Shutdown();
        Frames.Run(1f);
        Host.Network.StartClient(id);
        try { step(); }
        finally
        {
            Host.Network.Shutdown();
            Frames.Run(1f);
            Host.HostSession();
            Frames.Run(1f);
        }
    }
}

sealed class Tee(System.IO.TextWriter to) : System.IO.StringWriter
{
    public override void WriteLine(string line) { lock (Game.Log) Game.Log.Add(line); to.WriteLine(line); }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Game> { }
