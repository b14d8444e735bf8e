namespace Seagull.Integrations.Integrations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    ///     Extensions for the day-of-week schedule flags.
    /// </summary>
    public static class DaysOfTheWeekExtension
    {
        /// <summary>
        ///     Convert to day numbers, Sunday 0 to Saturday 6 as in <see cref="DayOfWeek" />.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <returns>Day numbers in ascending order</returns>
        public static List<int> ToNumberList(this DaysOfTheWeek value)
        {
            const int MAX = 7;
            var collection = new List<int>();
            for (int i = 0; i < MAX; i++)
            {
                // Bit i marks day i; bit 128 of All is no day.
                if ((value & (DaysOfTheWeek)(1 << i)) != 0)
                {
                    collection.Add(i);
                }
            }

            return collection;
        }

        /// <summary>
        ///     Convert to the number of the first day set.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <returns>Day number, Sunday 0 to Saturday 6</returns>
        public static int ToNumber(this DaysOfTheWeek value)
        {
            return value.ToNumberList().First();
        }

        /// <summary>
        ///     Convert to the first day set.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <returns>Day of the week</returns>
        public static DayOfWeek ToDayOfWeek(this DaysOfTheWeek value)
        {
            return (DayOfWeek)value.ToNumber();
        }
    }
}
