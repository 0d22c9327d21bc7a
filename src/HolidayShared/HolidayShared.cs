/*
 * Declares a three-value Christmas mode: Auto (0), On (1), Off (2).
 */
namespace HolidayShared
{
    internal enum ChristmasMode
    {
        Auto = 0,
        On = 1,
        Off = 2
    }
}
