using UnityEngine;

namespace Tidewater
{
    // The deep channel outside the building: a grid of ground heights scanned by raycasts,
    // and the deep cells joined to the fire exit, widened at their mouth into the sea rows.
    internal partial class Channel : MonoBehaviour
    {
        public static void Window(TideDay t, out float from, out float to)
        {
            // Both ends are searched between minute 360 and 1440, which is 06:00 to midnight, at
            // the same -0.55 m level as InWindow.
            from = Tide.Crossing(t, WindowHeight, true, 360f, 1440f);
            to = Tide.Crossing(t, WindowHeight, false, 360f, 1440f);
        }

        // the day's danger: in the window, in the channel, under water of real depth
        public static bool Danger(Vector3 world) => Built && Plugin.ChannelThreat.Value && InWindow() && InChannel(world) && DepthAt(world) >= SwimDepth;
    }
}
