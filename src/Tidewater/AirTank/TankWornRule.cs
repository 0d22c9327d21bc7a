namespace Tidewater.AirTank
{
    // No Unity types: when a worn tank belongs on the back, and when it needs fixing.
    public static class TankWornRule
    {
        /// <summary>
        /// The tank goes on the back only for another player, when it rests in its slot, isn't
        /// selected or mid-grab, and holstering is shown.
        /// </summary>
        public static bool ShouldWear(
            bool holsterShown,
            bool wearerFound,
            bool wearerIsLocal,
            bool inBackSlot,
            bool selected,
            bool beingGrabbed) =>
            holsterShown & wearerFound
            && !wearerIsLocal
            && inBackSlot
            && !selected
            && !beingGrabbed;

        /// <summary>
        /// Needs work when the tank belongs on the back but is elsewhere or hidden.
        /// </summary>
        public static bool NeedsFix(bool shouldWear, bool parentIsBack, bool meshShown) =>
            shouldWear && (!parentIsBack || !meshShown);
    }
}
