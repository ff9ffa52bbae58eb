/*
 * Tells from a calendar date whether the Halloween or Christmas season is on.
 */
using System;

namespace UniversalDisplayLib
{
    // Which time of year it is, from the calendar. Halloween = 25 October - 1 November,
    // Christmas = 1 December - 6 January.
    public static class Season
    {
        // True from 25 October until 1 November.
        public static bool IsHalloween(DateTime now) => now.Month == 10 && now.Day >= 25 || now.Month == 11 && now.Day == 1;

        // True from 1 December until 6 January.
        public static bool IsChristmas(DateTime now) => now.Month == 12 || now.Month == 1 && now.Day <= 6;

        /// <summary>
        /// DateTime.Now is local time, so this follows the machine's clock and time zone.
        /// </summary>
        public static bool ChristmasNow => IsChristmas(DateTime.Now);
    }
}
