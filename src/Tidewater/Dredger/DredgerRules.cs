using System;
using System.Collections.Generic;

namespace Tidewater.Dredger;

/// <summary>
/// The Dredger's senses, its leash, the water and its paths, with no Unity here,
/// so it can be tested without the monster.
/// </summary>
internal static class DredgerRules
{
    /// <summary>
    /// Not read in this file.
    /// </summary>
    public const float WakeDepth = 1.0f;

    /// <summary>Depth from which the water counts as swimmable.</summary>
    public const float SwimDepth = 1.0f;
    /// <summary>Water ahead shallower than this sends it home.</summary>
    public const float HomeDepth = 1.2f;
    /// <summary>
    /// Homing only turns Free again at this depth ahead, which is deeper than HomeDepth, so at the
    /// edge of the shallows it does not flip between Homing and Free every check.
    /// </summary>
    public const float FreeAgainDepth = 1.5f;
    /// <summary>Below this depth, away from its den, it is stranded.</summary>
    public const float StrandDepth = 0.6f;
    public const float HomeLookMinutes = 20f;
    public const float DenRadius = 2f;

    // Speeds, metres a second.
    public const float PatrolSpeed = 1.5f;
    public const float TrackSpeed = 2.6f;
    public const float DrawCreep = 0.5f;
    public const float LungeSpeed = 6f;
    public const float LungeDistance = 1f;
    public const float CircleSpeed = 2f;
    public const float HomingSpeed = 2.6f;

    public const float TurnRate = 90f;
    public const float ListenTime = 0.6f;
    public const float TrackGiveUp = 8f;
    public const float DrawWindup = 1.5f;
    public const float DrawTime = 3f;
    public const float CircleTime = 6f;
    public const float BiteCooldown = 10f;
    public const float FlareTime = 1f;
    public const float DrawRange = 7f;
    public const float DrawHalfAngle = 35f;
    public const float DrawMaxPull = 1.8f;

    /// <summary>The draw only pulls in water at least this deep.</summary>
    public const float DrawMinDepth = 1.0f;

    public const float DrawStart = 7f;

    public const float BiteReach = 1.1f;

    public const float BiteSlack = 1.6f;
    public const float BuriedBiteReach = BiteReach + 0.1f;
    public const float StrandedBiteReach = BiteReach + 0.4f;
    public const int BuriedBiteDamage = 20;

    public const float ShoveDistance = 2.0f;
    public const float ShoveUp = 0.6f;

    public const float TankAirCost = 10f;
    public const float PlayerHeight = 1.7f;

    /// <summary>Seconds of breath a full drowning timer stands for.</summary>
    public const float VanillaBreathSeconds = 12f;

    /// <summary>While homing it hears no further than this.</summary>
    public const float HomingHearing = 4f;

    public const float HeadHeight = 1.5f;

    // ---------------------------------------------------------------------- the ear

    /// <summary>Metres of range per unit of loudness.</summary>
    public const float VanillaRangePerLoud = 36f;

    // Loudness of the noises made in and onto the surface.
    public const float SplashInRange = 14f;
    public const float SplashInLoud = 0.7f;
    public const float StrokeRange = 9f;
    public const float StrokeLoud = 0.45f;
    public const float StrokeRepeat = 0.8f;
    public const float RegulatorRange = 8f;
    public const float RegulatorLoud = 0.35f;

    // ---------------------------------------------------------------------- leashing

    /// <summary>
    /// The next leash state from the depth here, the depth ahead and whether it is at its den.
    /// </summary>
    public static Leash NextLeash(Leash cur, float depthHere, float depthSoon, bool atDen)
    {
        // Buried only ever leaves to Free, and Stranded only to Buried, so a stranded Dredger
        // always passes through Buried before it is free.
        switch (cur)
        {
            case Leash.Buried:
                // Free again needs swimmable water here and deeper water ahead.
                return depthHere >= SwimDepth && depthSoon >= HomeDepth ? Leash.Free : Leash.Buried;

            case Leash.Stranded:
                // Swimmable water under it ends a stranding.
                return depthHere >= SwimDepth ? Leash.Buried : Leash.Stranded;
        }

        // Too shallow away from the den strands it.
        if (depthHere < StrandDepth && !atDen)
        {
            return Leash.Stranded;
        }

        // Homing ends at the den, or in water deep enough to be free again.
        if (cur == Leash.Homing)
        {
            if (atDen)
            {
                return Leash.Buried;
            }

            // It stays homing until it reaches the den or finds water at least FreeAgainDepth deep
            // ahead.
            return depthSoon >= FreeAgainDepth ? Leash.Free : Leash.Homing;
        }

        // Shallow water ahead sends it home, or buries it at the den.
        if (depthSoon < HomeDepth)
        {
            return atDen ? Leash.Buried : Leash.Homing;
        }

        return Leash.Free;
    }

    // ---------------------------------------------------------------------- the water

    /// <summary>
    /// Water depth at a point: none where either height is unknown, never below zero.
    /// </summary>
    public static float Depth(float surfaceY, float floorY)
    {
        // NaN stands for an unknown height, and it reads as dry water of depth 0, which strands or
        // buries it.
        if (float.IsNaN(surfaceY) || float.IsNaN(floorY))
        {
            return 0f;
        }

        return Math.Max(0f, surfaceY - floorY);
    }

    /// <summary>
    /// How high a swimming Dredger rides: at least 0.4 m off the floor, at most 0.5 m
    /// below the surface and clear of <paramref name="ceilingY"/>, otherwise at
    /// <paramref name="want"/>. Where the column is too thin it stays at the lowest height.
    /// </summary>
    public static float SwimHeight(float floorY, float surfaceY, float ceilingY, float want)
    {
        // Example: floor 0, surface 3, no ceiling, want 1 gives 1. With floor 0 and surface 0.7
        // the ride of 0.2 is under 0.4, so it gives 0.4.
        float floor = floorY + 0.4f;
        float rideSurface = surfaceY - 0.5f;
        // A NaN ceiling means there is none. Otherwise it rides 0.35 m under the ceiling.
        float ride = !float.IsNaN(ceilingY) ? Math.Min(rideSurface, ceilingY - 0.35f) : rideSurface;
        return float.IsNaN(ride) || ride < floor ? floor : Math.Min(ride, Math.Max(floor, want));
    }

    /// <summary>
    /// Is a sound made in the water? A voice needs the head under the surface, a
    /// footstep a source a little below it, a splash a source up to 0.6 m above it.
    /// </summary>
    public static bool InWater(NoiseKind kind, float srcY, float surfaceY)
    {
        if (float.IsNaN(surfaceY))
        {
            return false;
        }

        switch (kind)
        {
            // srcY is taken as the feet, so the head is HeadHeight above them.
            case NoiseKind.Voice:         return srcY + HeadHeight < surfaceY;
            case NoiseKind.Footstep:      return srcY < surfaceY - 0.1f;
            case NoiseKind.SplashIn:
            case NoiseKind.ItemSplash:    return srcY < surfaceY + 0.6f;
            // Every other kind counts while it is at most 0.3 m above the surface.
            default:                      return srcY <= surfaceY + 0.3f;
        }
    }

    /// <summary>
    /// Footsteps carry half as far, and a wall halves any reach.
    /// </summary>
    public static float Reach(NoiseKind kind, float range, bool wall)
    {
        float reach = range;
        if (kind == NoiseKind.Footstep)
        {
            // Example: a 20 m footstep behind a wall reaches 20 × 0.5 × 0.5 = 5 m.
            reach *= 0.5f;
        }

        if (wall)
        {
            reach *= 0.5f;
        }

        return reach;
    }

    /// <summary>The range a noise of this loudness carries.</summary>
    public static float VanillaRange(float loudness)
    {
        // Example: loudness 0.5 gives 18 m. Negative loudness gives 0.
        return Math.Max(0f, loudness) * VanillaRangePerLoud;
    }

    /// <summary>
    /// Noise IDs 6 and 7 are footsteps, 75 is the walkie voice; all else is other.
    /// </summary>
    public static NoiseKind KindOf(int noiseID)
    {
        switch (noiseID)
        {
            case 6:
            case 7:
                return NoiseKind.Footstep;
            case 75:
                return NoiseKind.Voice;
            default:
                return NoiseKind.Other;
        }
    }

    /// <summary>
    /// A footstep carries 17 m below loudness 0.5 and 22 m from it; any other noise goes
    /// by <see cref="VanillaRange"/>.
    /// </summary>
    public static float VanillaNoiseRange(int noiseID, float loudness)
    {
        return KindOf(noiseID) == NoiseKind.Footstep
            ? loudness >= 0.5f ? 22f : 17f
            : VanillaRange(loudness);
    }

    public static bool Hears(
        NoiseKind kind, float distance, float range, bool wall, float srcY, float surfaceY, Leash leash, bool hearsTanks)
    {
        // Buried and Stranded are deaf to everything, before any other test.
        if (leash == Leash.Buried || leash == Leash.Stranded)
        {
            return false;
        }

        if (kind == NoiseKind.Regulator && !hearsTanks)
        {
            return false;
        }

        if (!InWater(kind, srcY, surfaceY))
        {
            return false;
        }

        float reach = Reach(kind, range, wall);

        // While homing it hears only what is close (see HomingHearing).
        return distance <= (leash == Leash.Homing ? Math.Min(reach, HomingHearing) : reach);
    }

    /// <summary>
    /// An item dropped in the water: range and loudness grow with its weight, up to 40 lb.
    /// </summary>
    public static void ItemSplash(float pounds, out float range, out float loudness)
    {
        // Example: 20 lb gives range 11 and loudness 0.6. 40 lb or more gives 16 and 0.8. 0 lb or
        // less gives 6 and 0.4.
        float weight = Clamp01(pounds / 40f);
        range = 6f + 10f * weight;
        loudness = 0.4f + 0.4f * weight;
    }

    // ---------------------------------------------------------------------- Draw

    public static void Pull(
        float px, float pz,
        float mx, float mz, float fx, float fz,
        float depth,
        out float vx, out float vz)
    {
        // Both outputs are zero whenever there is no pull.
        vx = 0f;
        vz = 0f;
        if (depth < DrawMinDepth)
        {
            return;
        }

        // The vector runs from the mouth to the player. The cone test needs the player in front of
        // the mouth, within DrawHalfAngle of its facing.
        float dx = px - mx;
        float dz = pz - mz;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // Under 5 cm the direction is undefined and the division below would blow up, so there is
        // no pull.
        if (d > DrawRange || d < 0.05f || !InCone(dx, dz, fx, fz, DrawHalfAngle))
        {
            return;
        }

        // The pull runs from 1.8 m/s at the mouth down to 0.72 m/s at 7 m. At 3.5 m it is 1.8 ×
        // 0.7 = 1.26.
        float speed = DrawMaxPull * (0.4f + 0.6f * (1f - d / DrawRange));
        vx = -dx / d * speed;
        vz = -dz / d * speed;
    }

    public static bool InCone(float dx, float dz, float fx, float fz, float halfAngle)
    {
        float a = (float)Math.Sqrt(dx * dx + dz * dz);
        float b = (float)Math.Sqrt(fx * fx + fz * fz);
        // A zero-length offset or facing is never inside the cone.
        if (a < 1e-5f || b < 1e-5f)
        {
            return false;
        }

        float cos = (dx * fx + dz * fz) / (a * b);
        return cos >= (float)Math.Cos(halfAngle * Math.PI / 180.0);
    }

    // ---------------------------------------------------------------------- the take

    /// <summary>
    /// Distance from the mouth to the nearest point of the player's body, between the
    /// feet and <see cref="PlayerHeight"/> above them.
    /// </summary>
    public static float ToPlayer(float mx, float my, float mz, float px, float py, float pz)
    {
        // The mouth height is clamped into the body span. Example: a mouth 3 m above the feet is
        // measured to a point 1.7 m up.
        float ty = Math.Min(py + PlayerHeight, Math.Max(py, my));
        float dx = mx - px;
        float dy = my - ty;
        float dz = mz - pz;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // ---------------------------------------------------------------------- the air

    /// <summary>
    /// What a bite costs in air: from the tank when breathing from one with air left,
    /// otherwise from the drowning timer.
    /// </summary>
    public static void Breath(
        float drowningTimer, float tankAir, float tankSeconds, bool breathingFromTank,
        float breathSeconds,
        out float newTimer, out float newAir)
    {
        newTimer = drowningTimer;
        newAir = tankAir;
        // A zero or negative breath leaves both the timer and the air unchanged.
        if (breathSeconds <= 0f)
        {
            return;
        }

        if (breathingFromTank && tankAir > 0f)
        {
            // Example: 3 s of breath on a 100 s tank costs 10 × 1 / 100 = 0.1 air. An empty tank
            // falls through to the drowning timer.
            newAir = Math.Max(0f, tankAir - TankAirCost * (breathSeconds / 3f) / Math.Max(1f, tankSeconds));
            return;
        }

        // Example: 3 s of breath takes 0.25 off the timer.
        newTimer = Math.Max(0f, drowningTimer - breathSeconds / VanillaBreathSeconds);
    }

    public static int HitDamage(int force, bool stranded)
    {
        // Negative force deals 0. A stranded Dredger takes double.
        return Math.Max(0, force) * (stranded ? 2 : 1);
    }

    // ---------------------------------------------------------------------- the roll

    /// <summary>
    /// A roll seeded by the map, so every player gets the same answer.
    /// </summary>
    public static bool InsideRoll(int mapSeed, float chance)
    {
        // The chance is tested at both ends first, so 0 never passes and 1 always passes without
        // drawing a number.
        if (chance <= 0f)
        {
            return false;
        }

        if (chance >= 1f)
        {
            return true;
        }

        return new Random((mapSeed * 31337) + 4242).NextDouble() < chance;
    }

    /// <summary>
    /// Whether each Dredger spawns. The inside one needs its switch, flooded interiors,
    /// a silt trap and its roll. The sea one needs only its switch and a channel.
    /// </summary>
    public static void Plan(
        bool insideOn, bool floodInterior, bool haveSiltTrap, bool insideRoll,
        bool seaOn, bool haveChannel,
        out bool inside, out bool sea)
    {
        inside = insideOn & floodInterior & haveSiltTrap & insideRoll;
        sea = seaOn & haveChannel;
    }

    // ---------------------------------------------------------------------- paths

    /// <summary>
    /// A* over the wet grid, octile metric, no corner cutting. Returns the cell
    /// indices from <paramref name="start"/> to <paramref name="goal"/>, or null if no wet
    /// path connects them.
    /// </summary>
    public static List<int> GridPath(int nx, int ny, Func<int, bool> ok, int start, int goal, int maxNodes = 20000)
    {
        int n = nx * ny;
        // Start and goal must lie in the grid and be wet, or there is no path.
        if (start < 0 || goal < 0 || start >= n || goal >= n || !ok(start) || !ok(goal))
        {
            return null;
        }

        if (start == goal)
        {
            return new List<int> { start };
        }

        var g = new Dictionary<int, float> { [start] = 0f };
        var parent = new Dictionary<int, int>();
        var closed = new HashSet<int>();
        // The set is ordered by estimated total cost and then by cell index, so two cells with
        // equal cost can both sit in it.
        var open = new SortedSet<(float, int)> { (Octile(start, goal, nx), start) };
        int visits = 0;

        while (open.Count > 0 && visits++ < maxNodes)
        {
            var current = open.Min;
            open.Remove(current);
            int i = current.Item2;
            if (i == goal)
            {
                // The goal has a parent from the moment it is queued. So when the search stops at
                // maxNodes after reaching it, a path is still returned.
                break;
            }

            // A cell already expanded is skipped if it comes up again.
            if (!closed.Add(i))
            {
                continue;
            }

            int ix = i % nx;
            int iy = i / nx;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    int cx = ix + dx;
                    int cy = iy + dy;
                    if (cx < 0 || cy < 0 || cx >= nx || cy >= ny)
                    {
                        continue;
                    }

                    int j = (cy * nx) + cx;
                    if (closed.Contains(j) || !ok(j))
                    {
                        continue;
                    }

                    // No corner cutting: a diagonal step needs both straight neighbours wet.
                    if (dx != 0 && dy != 0 && (!ok((iy * nx) + cx) || !ok((cy * nx) + ix)))
                    {
                        continue;
                    }

                    // The step costs match Octile, so the estimate never exceeds the real cost.
                    float tentative = g[i] + (dx != 0 && dy != 0 ? 1.41421f : 1f);
                    if (g.TryGetValue(j, out float existing) && existing <= tentative)
                    {
                        continue;
                    }

                    if (g.ContainsKey(j))
                    {
                        // When a cell gets a better cost, its old entry comes out first, so each
                        // cell has at most one entry in the set.
                        open.Remove((existing + Octile(j, goal, nx), j));
                    }

                    g[j] = tentative;
                    parent[j] = i;
                    open.Add((tentative + Octile(j, goal, nx), j));
                }
            }
        }

        if (!parent.ContainsKey(goal))
        {
            return null;
        }

        var path = new List<int> { goal };
        int k = goal;
        while (k != start)
        {
            k = parent[k];
            path.Add(k);
        }

        path.Reverse();
        return path;
    }

    /// <summary>Octile distance: a straight step costs 1, a diagonal one sqrt(2).</summary>
    private static float Octile(int a, int b, int nx)
    {
        int dx = Math.Abs((a % nx) - (b % nx));
        int dy = Math.Abs((a / nx) - (b / nx));
        // Example: 3 across and 1 down gives 3 + 0.41421 = 3.41 ≈ 2 straight + 1 diagonal.
        return Math.Max(dx, dy) + (0.41421f * Math.Min(dx, dy));
    }

    /// <summary>
    /// Can one straight line go from one cell centre to another through accepted cells
    /// only? The line is sampled four times per cell of its length.
    /// </summary>
    public static bool GridLine(int nx, Func<int, bool> ok, int a, int b)
    {
        float x0 = (a % nx) + 0.5f;
        float y0 = (a / nx) + 0.5f;
        float x1 = (b % nx) + 0.5f;
        float y1 = (b / nx) + 0.5f;
        float d = (float)Math.Sqrt(((x1 - x0) * (x1 - x0)) + ((y1 - y0) * (y1 - y0)));

        int steps = Math.Max(1, (int)Math.Ceiling(d * 4f));
        for (int s = 0; s <= steps; s++)
        {
            float t = s / (float)steps;
            int cx = (int)Math.Floor(x0 + ((x1 - x0) * t));
            int cy = (int)Math.Floor(y0 + ((y1 - y0) * t));
            // Samples are not checked against the grid bounds, so both end cells must lie in the
            // grid.
            if (!ok((cy * nx) + cx))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// String-pulls a grid path: keeps only the waypoints where a straight line from the
    /// last kept one no longer clears.
    /// </summary>
    public static List<int> Simplify(int nx, Func<int, bool> ok, List<int> path)
    {
        if (path == null || path.Count <= 2)
        {
            // A path of two cells or fewer, or null, is returned as the same list.
            return path;
        }

        var kept = new List<int> { path[0] };
        int anchor = 0;
        for (int i = 2; i < path.Count; i++)
        {
            if (!GridLine(nx, ok, path[anchor], path[i]))
            {
                // When the line from the anchor to path[i] is blocked, the cell before it becomes
                // a kept waypoint and the new anchor. Example: for a, b, c, d with a→c blocked, b
                // is kept and b→d is tested next.
                anchor = i - 1;
                kept.Add(path[anchor]);
            }
        }

        // The goal is always kept last, and the start first.
        kept.Add(path[path.Count - 1]);
        return kept;
    }

    public static float Clamp01(float v)
    {
        return v < 0f ? 0f : v > 1f ? 1f : v;
    }
}

/// <summary>A token bucket on the game's own clock, with no timers.</summary>
internal sealed class RateLimiter
{
    private float tokens;
    private double last = double.NaN;

    public RateLimiter(float perSecond, float burst)
    {
        PerSecond = perSecond;
        Burst = burst;
        // The bucket starts full. Example: with 2 a second and a burst of 3, three takes pass at
        // once and then one every 0.5 s.
        tokens = burst;
    }

    public readonly float PerSecond;
    public readonly float Burst;

    public bool TryTake(double now)
    {
        // The first call only sets the clock. A clock that goes backwards adds nothing.
        if (!double.IsNaN(last) && now > last)
        {
            tokens = Math.Min(Burst, tokens + (float)((now - last) * PerSecond));
        }

        // last never moves backwards, so a late earlier timestamp cannot refill the bucket twice.
        last = double.IsNaN(last) ? now : Math.Max(last, now);

        if (tokens < 1f)
        {
            return false;
        }

        tokens -= 1f;
        return true;
    }
}

/// <summary>
/// The bite cooldown, kept per player.
/// </summary>
internal sealed class BiteClock
{
    private readonly Dictionary<int, double> last = new Dictionary<int, double>();

    public bool CanBite(int player, double now)
    {
        // A player never bitten can always be bitten. After that, BiteCooldown seconds must pass.
        return !last.TryGetValue(player, out double t) || now - t >= DredgerRules.BiteCooldown;
    }

    public void Bit(int player, double now)
    {
        last[player] = now;
    }

    public void Clear()
    {
        // Every player may be bitten at once after this.
        last.Clear();
    }
}
