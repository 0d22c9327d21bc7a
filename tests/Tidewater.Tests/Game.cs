using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tidewater.Tests;

/// <summary>The plug-in, started once per test run the way the example starts it: loaded, the ship built, a host session.</summary>
public sealed class Game
{
    public Game()
    {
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
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Game> { }
