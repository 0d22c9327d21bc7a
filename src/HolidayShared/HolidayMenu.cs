using System.Runtime.CompilerServices;

namespace HolidayShared
{
    /// <summary>The Christmas rows of a mod's ModMenu tab - the mode and the test date. ModMenu
    /// may be missing, so its types are only touched from Register.</summary>
    internal static class HolidayMenu
    {
        /// <summary>
        /// Each pair of arrays is indexed by the row's choice, so their orders must match.
        /// </summary>
        private static readonly ChristmasMode[] Modes = { ChristmasMode.Auto, ChristmasMode.On, ChristmasMode.Off };
        private static readonly string[] ModeNames = { "Auto", "On", "Off" };
        private static readonly string[] DateNames = { "real date", "24 Dec", "1 Feb" };
        /// <summary>
        /// Index 0 is blank, meaning the real date. "12-24" is in season and "02-01" is outside it.
        /// </summary>
        private static readonly string[] Dates = { "", "12-24", "02-01" };

        [MethodImpl(MethodImplOptions.NoInlining)] // ModMenu is absent on many installs: never inline its types in
        internal static void Register(string tab, Holiday holiday)
        {
            ModMenu.MenuApi.Choice(tab, "Christmas", ModeNames,
                i => SetMode(holiday, Modes[i]), true, false, () => NotHosting(holiday),
                "Auto: 1 Dec to 6 Jan by your date. The host's pick counts for everyone and swaps the decorations now");
            ModMenu.MenuApi.Choice(tab, "Christmas test date", DateNames,
                i => SetDate(holiday, i), true, false, () => NotHosting(holiday),
                "testing: the date Auto pretends it is (ChristmasTestDate), for everyone");
        }

        /// <summary>
        /// Returns text only on a client, where the host's values rule.
        /// </summary>
        private static string NotHosting(Holiday h) { return h.IsClient ? "the host decides" : null; }

        private static string SetMode(Holiday h, ChristmasMode mode)
        {
            bool was = h.Mode.Value == mode; // SettingChanged is not raised for the same value twice
            h.Mode.Value = mode;
            // Picking the current value again raises no SettingChanged, so this re-decides by
            // hand.
            if (was)
                h.Decide("F6 row");
            return Said(h, "Christmas " + mode);
        }

        private static string SetDate(Holiday h, int i)
        {
            bool was = h.TestDate.Value == Dates[i];
            h.TestDate.Value = Dates[i];
            if (was)
                h.Decide("F6 row");
            return Said(h, i == 0 ? "test date cleared" : "test date " + DateNames[i]);
        }

        private static string Said(Holiday h, string what)
        {
            if (!h.IsHost)
                return what + ": saved; it counts when you host";
            // Setting Value has already run Decide through SettingChanged, so On shows the new
            // pick.
            return what + ": " + (h.On ? "on" : "off") + " for everyone (" + h.Why + ")";
        }
    }
}
