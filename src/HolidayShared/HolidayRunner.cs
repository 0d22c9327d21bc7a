/*
 * Calls its Holiday's Tick from Update, throttled on unscaled time, and logs a failed tick instead
 * of rethrowing it so later ticks still run.
 */
using System;
using UnityEngine;

namespace HolidayShared
{
    /// <summary>Ticks its holiday four times a second.</summary>
    internal sealed class HolidayRunner : MonoBehaviour
    {
        internal Holiday Holiday;
        private float _next;

        private void Update()
        {
            if (Holiday == null || Time.unscaledTime < _next)
                return;
            // Unscaled time, so a timeScale of 0 does not stop the ticks.
            _next = Time.unscaledTime + 0.25f;
            try
            {
                Holiday.Tick();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Holiday tick: " + e.Message);
            }
        }
    }
}
