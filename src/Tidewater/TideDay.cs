/*
 * Groups five public fields into one value type, with no behaviour.
 */
namespace Tidewater
{
    internal struct TideDay
    {
        public int Day;
        public float HighMinute;
        public float Range;
        public bool King;
        /// <summary>
        /// A default TideDay has this false, like every other field's zero value.
        /// </summary>
        public bool Valid;
    }
}
