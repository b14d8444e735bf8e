namespace Seagull.Integrations.Integrations
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    ///     Extensions for the week-of-month schedule flags.
    /// </summary>
    public static class WeeksOfTheMonthExtension
    {
        /// <summary>
        ///     Convert to week numbers.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <param name="weeksInMonth">Number of weeks in the month, taken for Last</param>
        /// <returns>Week numbers, First 1 to Sixth 6, each once</returns>
        public static List<int> ToNumberList(this WeeksOfTheMonth value, int weeksInMonth)
        {
            const int MAX = 6;
            var collection = new List<int>();
            for (int i = 0; i < MAX; i++)
            {
                if ((value & (WeeksOfTheMonth)(1 << i)) != 0)
                {
                    collection.Add(i + 1);
                }
            }

            if ((value & WeeksOfTheMonth.Last) != 0 && !collection.Contains(weeksInMonth))
            {
                collection.Add(weeksInMonth);
            }

            return collection;
        }

        /// <summary>
        ///     Convert to the number of the first week set.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <returns>Week number, First 1 to Sixth 6</returns>
        public static int ToNumber(this WeeksOfTheMonth value)
        {
            return value.ToNumberList(0).First();
        }
    }
}
