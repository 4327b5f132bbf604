/*
 * Turns Windows-style time zone fields into a minute offset for a given time, adding the daylight
 * bias only when that time falls inside the daylight period built from the two transition dates.
 */
using System;
using CDFControl.Trace;

namespace CDFControl
{
    public class TimeZoneUtil
    {
        public static int GetTimeZoneMinutesBias(int bias, int dayLightBias, ref DateTime dt,
                                                 ref EtwNativeMethods.SYSTEMTIME dayLightDate,
                                                 ref EtwNativeMethods.SYSTEMTIME standardDate)
        {
            // The offset is the negated bias, less the daylight bias inside daylight time: bias
            // 300 and daylight bias -60 give -300, or -240 in daylight time.
            int timeZoneBias = 0 - bias;

            if (CheckDaylightBiasEnabled(ref dayLightDate, ref standardDate, ref dt))
                timeZoneBias -= dayLightBias;

            return timeZoneBias;
        }

        private static bool CheckDaylightBiasEnabled(
                ref EtwNativeMethods.SYSTEMTIME daylightDate,
                ref EtwNativeMethods.SYSTEMTIME standardDate,
                ref DateTime dt)
        {
            EtwNativeMethods.SYSTEMTIME zeroedDate = new EtwNativeMethods.SYSTEMTIME();
            zeroedDate.Year = 0;
            zeroedDate.Month = 0;
            zeroedDate.DayOfWeek = 0;
            zeroedDate.Day = 0;
            zeroedDate.Hour = 0;
            zeroedDate.Minute = 0;
            zeroedDate.Second = 0;
            zeroedDate.Milliseconds = 0;

            // An all-zero transition date means there is no daylight rule, so no daylight bias
            // applies.
            if (daylightDate.Equals(zeroedDate) || standardDate.Equals(zeroedDate))
                return false;

            DateTime daylightDateTime = SystemTimeToDateTime(ref daylightDate, ref dt);
            DateTime standardDateTime = SystemTimeToDateTime(ref standardDate, ref dt);
            long daylightTime = daylightDateTime.ToFileTime();
            long standardTime = standardDateTime.ToFileTime();
            long tdt = dt.ToFileTime();
            // Daylight starting on or after standard time within the year means the period wraps
            // the year end; the bound on the far side of dt moves by a year so the window is
            // contiguous before the range check.
            if (daylightTime >= standardTime)
            {
                if (tdt > daylightTime)
                {
                    standardTime = standardDateTime.AddYears(1).ToFileTime();
                }
                else
                {
                    daylightTime = daylightDateTime.AddYears(-1).ToFileTime();
                }
            }
            return (tdt >= daylightTime && tdt <= standardTime);
        }

        /// <summary>
        /// A zero Year marks a recurring rule: Day is the week number of weekday DayOfWeek in Month
        /// of dt's year. If the month starts on a Monday and the rule is the second Sunday, addDays
        /// is 7-1+0 = 6 plus (2-1)*7 = 7, giving the 14th.
        /// </summary>
        private static DateTime SystemTimeToDateTime(ref EtwNativeMethods.SYSTEMTIME st, ref DateTime dt)
        {
            int addDays = 0;

            if (st.Year != 0)
            {
                return new DateTime(st.Year, st.Month, st.Day, st.Hour, st.Minute, st.Second);
            }

            DateTime firstOfMonth = new DateTime(dt.Year, st.Month, 1, st.Hour, st.Minute, st.Second);
            int firstDayOfWeek = (int)firstOfMonth.DayOfWeek;
            if (st.DayOfWeek >= firstDayOfWeek)
            {
                addDays += st.DayOfWeek - firstDayOfWeek;
            }
            else
            {
                addDays += 7 - firstDayOfWeek + st.DayOfWeek;
            }
            addDays += (st.Day - 1) * 7;

            DateTime result = firstOfMonth.AddDays(addDays);
            // The fifth week stands for the last such weekday of the month.
            if (result.Month != firstOfMonth.Month)
            {
                result = result.AddDays(-7);
            }
            return result;
        }
    }
}
