/*
 * Two byte-backed enums: four leash states numbered 0 to 3, and seven noise kinds.
 */
namespace Tidewater.Dredger
{
    internal enum Leash : byte
    {
        Buried = 0,
        Free = 1,
        Homing = 2,
        Stranded = 3
    }

    /// <summary>
    /// Implicit values run from Other at 0 to Regulator at 6.
    /// </summary>
    internal enum NoiseKind : byte
    {
        Other,
        Footstep,
        Voice,
        Stroke,
        SplashIn,
        ItemSplash,
        Regulator
    }
}
