// The start: the plug-in loaded as BepInEx does, a host session on the ship, a landing on a Tidewater moon,
// frames through part of the day, and the word "tides" typed at the terminal. The plug-in's log goes to stdout.
using System;
using UnityEngine;

namespace Example;

public static class Program
{
    public static void Main()
    {
        Host.LoadPlugin();
        Host.BuildShip();
        Host.HostSession();
        Frames.Run(2f);
        Host.Land();
        // Two in-game hours: the day clock runs 18 hours over 1080 s.
        Frames.Run(120f, 0.1f);
        Console.WriteLine("> tides");
        Console.WriteLine(Host.Terminal.Type("tides"));
        foreach (var e in Frames.Exceptions) Console.WriteLine("exception: " + e);
    }
}
