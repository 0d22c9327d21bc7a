/*
 * Builds the Tidewater tab in Mod Menu. It holds buttons that spawn a Dredger at the channel den
 * or ahead of the local player, buttons that move the day's clock to the next low or high water, a
 * sea level offset choice, holiday rows, and rows bound to the mod's config entries. Each enabled
 * callback returns null when its action can run, or a reason string otherwise; NotHere is the
 * shared gate, passing only for the host after landing on Tidewater. The tide skip takes its
 * target minute from NextMark and pushes the moved clock to clients with SyncTimeClientRpc. The
 * offset choice writes the config and resends the day through Net.Broadcast.
 */
using GameNetcodeStuff;
using ModMenu;
using System;
using System.Runtime.CompilerServices;
using Tidewater.Dredger;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater;

// Mod Menu rows: Dredger spawns, tide skips, the sea level offset and the mod's settings.
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    const string Tab = "Tidewater";

    /// <summary>
    /// NoInlining keeps this method's references to ModMenu types in its own body, so the JIT
    /// resolves them only when this method runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        var tab = Tab;

        MenuApi.Button(tab, "Spawn Dredger at the sea den", SpawnAtDen, showFlash: true, closeMenu: true,
            enabled: () =>
            {
                // The checks run in order: in a game as a landed host, then the channel map built,
                // then the channel having any cells. The first check that fails supplies the
                // reason shown on the button.
                var where = NotHere();
                if (where != null) return where;
                if (!Channel.Built) return "the channel isn't mapped yet";
                return Channel.Cells == 0 ? "no deep channel today" : null;
            },
            tooltip: "in the deep channel outside, where the day's sea Dredger lives");

        MenuApi.Button(tab, "Spawn Dredger by you", SpawnByMe, showFlash: true, closeMenu: true,
            enabled: NotHere,
            tooltip: "a few metres ahead: the culvert kind inside, the sea kind outside (it wants water)");

        // Each skip button is enabled only while NextMark finds a mark of that kind later today,
        // so the button greys out once the day's last one has passed.
        MenuApi.Button(tab, "Tide: skip to next low water", () => Skip(high: false), showFlash: true, closeMenu: true,
            enabled: () => SkipBlocked(false), tooltip: "moves the clock on for everyone");
        MenuApi.Button(tab, "Tide: skip to next high water", () => Skip(high: true), showFlash: true, closeMenu: true,
            enabled: () => SkipBlocked(true), tooltip: "moves the clock on for everyone");

        // The chosen index picks from the parallel array of metres; for example "-1 m" is index 3
        // and passes -1f. The row is disabled wherever Plugin.Xmas reports a client.
        MenuApi.Choice(tab, "Sea level offset", new[] { "0 m", "+1 m", "+2 m", "-1 m" },
            i => SetOffset(new[] { 0f, 1f, 2f, -1f }[i]),
            enabled: () => Plugin.Xmas.IsClient ? "the host decides" : null,
            tooltip: "Debug > SeaLevelOffset, testing: raises every water level, for everyone");

        HolidayShared.HolidayMenu.Register(tab, Plugin.Xmas);

        // The getter reads the config entry, and the setter writes it and returns the flash text
        // for the new state.
        MenuApi.Toggle(tab, "Snowfall",
            () => Plugin.Snowfall.Value,
            on => {
                Plugin.Snowfall.Value = on;
                return on ? "snowfall on: light snow round you outdoors while Christmas is on"
                          : "snowfall off";
            },
            tooltip: "Holiday > Snowfall, just for you: light snow outdoors on Tidewater while"
                + " Christmas is on");

        // If RegisterSettings throws, the rows registered above stay in place, and the log names
        // the exception type.
        try { RegisterSettings(); }
        catch (Exception e) { Plugin.Log.LogInfo("Tidewater: settings rows need Mod Menu 0.3.6 or later (" + e.GetType().Name + ")"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]   // MenuApi.Setting/Tuning need 0.3.6
    static void RegisterSettings()
    {
        var tab = Tab;

        // The same config entries BepInEx writes into the config file, so editing the file and these agree.
        MenuApi.Setting(tab, Plugin.FloodInterior, "Tide: flood the interior", false,
            tooltip: "the lower facility floors fill with the tide in your game (the host's value also"
                + " decides the culvert Dredger); from the next landing");
        MenuApi.Setting(tab, Plugin.ItemsFloat, "Items: float under water", true, tooltip: "dropped items under the waterline float up, for everyone");
        MenuApi.Setting(tab, Plugin.ItemsDrift, "Items: drift with the tide", true, tooltip: "floating items drift with the tide, for everyone");
        MenuApi.Setting(tab, Plugin.LowWaterScrap, "Items: low-water wrecks", true,
            tooltip: "wrecks and tide pools on the mudflats with better scrap; from the next landing");

        MenuApi.Setting(tab, Plugin.DredgerInside, "Dredger: culvert Dredger", true,
            tooltip: "a Dredger in a culvert silt trap inside on some days; from the next landing");
        MenuApi.Setting(tab, Plugin.DredgerSea, "Dredger: sea Dredger", true, tooltip: "a Dredger in the deep channel every day, in place of the eel; from the next landing");
        MenuApi.Setting(tab, Plugin.DredgerKillable, "Dredger: can be killed", true);
        MenuApi.Setting(tab, Plugin.DredgerHearsTanks, "Dredger: hears air tanks", true, tooltip: "it hears an air tank's regulator within 8 m");

        MenuApi.Setting(tab, Plugin.SwimAssist, "Swim assist", false, tooltip: "only you: in deep water hold Jump to rise slowly, let go to sink slowly");
        MenuApi.Setting(tab, Plugin.TideWarnings, "Tide warnings", false, tooltip: "only you: foghorn and HUD line before the tide reaches the dock and when it turns");

        MenuApi.Tuning(() =>
        {
            MenuApi.Setting(tab, Plugin.TideRange, "Tide: range multiplier", true, tooltip: "from the next day");
            MenuApi.Setting(tab, Plugin.KingTideChance, "Tide: king tide chance", true, tooltip: "0 to 1, from the next day");

            MenuApi.Setting(tab, Plugin.HeavyItemWeight, "Items: sink at (lb)", true, tooltip: "items this heavy or heavier sink and stay put");
            MenuApi.Setting(tab, Plugin.DriftSpeed, "Items: drift speed (m/s)", true);
            MenuApi.Setting(tab, Plugin.LowWaterSites, "Items: low-water sites", true, tooltip: "how many wrecks and tide pools; from the next landing");

            MenuApi.Setting(tab, Plugin.DredgerInsideChance, "Dredger: culvert chance", true, tooltip: "0 to 1; from the next landing");
            MenuApi.Setting(tab, Plugin.DredgerBite, "Dredger: bite damage", true);
            MenuApi.Setting(tab, Plugin.DredgerBreathCost, "Dredger: breath per bite (s)", true);
            MenuApi.Setting(tab, Plugin.DredgerHP, "Dredger: health", true, tooltip: "a shovel hit does 1; for the next Dredger spawned");

            MenuApi.Setting(tab, Plugin.TankPrice, "Air tank: price", true, tooltip: "restart the game to apply");
            MenuApi.Setting(tab, Plugin.TankSeconds, "Air tank: air seconds", false,
                tooltip: "the store text keeps the old number until a restart");
            MenuApi.Setting(tab, Plugin.TankRefillSeconds, "Air tank: refill seconds", false, tooltip: "seconds to fill an empty tank inside the ship");
            MenuApi.Setting(tab, Plugin.TankSlotPriority, "Air tank: slot priority", false,
                tooltip: "must match on every player; restart the game to apply");
            MenuApi.Setting(tab, Plugin.TankWornPosition, "Air tank: worn position", false,
                tooltip: "metres from the chest bone; restart the game to apply");
            MenuApi.Setting(tab, Plugin.TankWornRotation, "Air tank: worn rotation", false,
                tooltip: "degrees; restart the game to apply");
        });
    }

    /// <summary>
    /// Null before StartOfRound exists, so callers that need a player go through NotHere first.
    /// </summary>
    static PlayerControllerB Me => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

    /// <summary>
    /// Returns null only for the host while landed on Tidewater: Water.Current set, not in the ship
    /// phase and RoundManager present. Otherwise it returns the first reason that applies.
    /// </summary>
    static string NotHere()
    {
        var s = StartOfRound.Instance;
        if (s == null || Me == null) return "not in a game";
        if (Water.Current == null || s.inShipPhase || RoundManager.Instance == null) return "land on Tidewater first";
        return Net.IsHost ? null : "the host decides";
    }

    // The deep channel's own Dredger, spawned at the channel's den.
    static string SpawnAtDen()
    {
        var type = DredgerPrefab.SeaType;
        // With no sea prefab loaded nothing is spawned, and the null return gives no flash text.
        if (type == null) return null;

        var at = Channel.Den;
        // The den point is lowered by 0.15 m before spawning.
        at.y -= 0.15f;
        // The Dredger spawns with a random yaw.
        RoundManager.Instance.SpawnEnemyGameObject(at, UnityEngine.Random.Range(0f, 360f), -1, type);
        return "spawned a Dredger at the sea den";
    }

    // A few metres ahead of the local player: the culvert kind inside, the sea kind outside.
    static string SpawnByMe()
    {
        // Me is used without a null check; the button's enabled gate, NotHere, has already
        // required a player and a RoundManager.
        var who = Me;
        var type = who.isInsideFactory ? DredgerPrefab.InsideType : DredgerPrefab.SeaType;
        if (type == null) return null;

        var fwd = who.transform.forward;
        // Flattening the facing keeps the spawn point level with the player. If the player looks
        // straight down, fwd becomes zero and normalized stays zero, so the point is the player's
        // own position.
        fwd.y = 0;
        var at = who.transform.position + fwd.normalized * 4f;
        // Land it on whatever footing is under it.
        if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var hit, 30f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            at = hit.point;
        // Adding 180 degrees to the player's yaw turns the Dredger to face the player.
        RoundManager.Instance.SpawnEnemyGameObject(at, who.transform.eulerAngles.y + 180f, -1, type);
        return "spawned a " + (who.isInsideFactory ? "culvert" : "sea") + " Dredger";
    }

    // Next extreme (low when high is false) after now, within today.
    static float NextMark(bool high)
    {
        var t = TimeOfDay.Instance;
        // Returns -1 when there is no clock or no valid day yet, which is the case on a client
        // still waiting for the host's day.
        if (t == null || !Tide.Today.Valid) return -1;
        var now = Tide.MinuteOf(t.normalizedTimeOfDay, t.numberOfHours);
        var high0 = Tide.Today.HighMinute;
        // One high water a day (Tide.HeightAtMinute); low water is reached half a period either
        // side of it. With high0 = 600, the lows are 210 and 990 (1770 is past the day).
        const float half = 390f;
        var marks = high
            ? new[] { high0 }
            : new[] { high0 - half, high0 + half, high0 + Tide.PeriodMin + half };
        foreach (var m in marks)
        {
            // The extra minute keeps a mark that is just now being reached from counting, so Skip
            // never targets the present. With now = 300, the low at 210 is skipped and 990 is
            // tried next.
            if (m <= now + 1f) continue;
            // Marks are listed earliest first, so once the first future mark lies past the day's
            // end (MinuteOf at 1), the later ones do too, and the result is -1. A high water
            // already passed likewise gives -1.
            return m <= Tide.MinuteOf(1f, t.numberOfHours) ? m : -1;
        }
        return -1;
    }

    static string SkipBlocked(bool high)
    {
        var why = NotHere();
        if (why != null) return why;
        return NextMark(high) >= 0 ? null : "no more " + (high ? "high" : "low") + " water today";
    }

    // The whole clock moves and SyncTimeClientRpc tells everyone connected.
    static string Skip(bool high)
    {
        var t = TimeOfDay.Instance;
        var minute = NextMark(high);
        if (t == null || minute < 0) return null;

        // Land on the extreme: the clock's minutes start at 06:00 (Tide.MinuteOf).
        const float lead = 360f;
        // The minute is converted to globalTime by dropping the 360 minutes before 06:00, dividing
        // by the day's length in minutes and scaling by totalTime. With 18 hours, minute 990 gives
        // (990 - 360) / 1080 = 0.583 of totalTime.
        var target = (minute - lead) / (60f * t.numberOfHours) * t.totalTime;
        // The clamp keeps the target inside the day.
        target = Mathf.Min(target, t.globalTimeAtEndOfDay);

        var dt = target - t.globalTime;
        // NextMark gives a mark at least a minute ahead, so the clock only moves on.
        if (dt <= 0.01f) return null;
        t.globalTime = target;
        // timeUntilDeadline shrinks by the same amount as the clock moved, so the skipped time
        // also counts against the deadline.
        t.timeUntilDeadline -= dt;        // the deadline moves with the clock
        // The deadline goes to clients as an int, so its fraction is dropped in the message.
        t.SyncTimeClientRpc(t.globalTime, (int)t.timeUntilDeadline);
        return "skipped to " + (high ? "high" : "low") + " water (" + Tide.Clock(minute) + ")";
    }

    static string SetOffset(float m)
    {
        Plugin.SeaLevelOffset.Value = m;
        // SendDay writes the offset into every day message, so rebroadcasting the day is what
        // delivers the new offset to clients.
        Net.Broadcast();
        // The format gives a sign to non-zero values: 2 shows as "+2", -1 as "-1" and 0 as "0".
        return $"set the sea level offset to {m:+0;-0;0} m";
    }
}
