namespace Seagull.Integrations.Integrations
{
    using System.Collections.Generic;

    /// <summary>
    ///     Extensions for the month schedule flags.
    /// </summary>
    public static class MonthsExtension
    {
        /// <summary>
        ///     Convert to number collection.
        /// </summary>
        /// <param name="value">Schedule code</param>
        /// <returns>Month numbers</returns>
        public static List<int> ToNumberList(this Months value)
        {
            const int MAX = 12;
            // Filled in ascending order; empty when none of the twelve bits is set.
            var collection = new List<int>();
            for (int i = 0; i < MAX; i++)
            {
                // Bit i marks month i + 1, so 1 << 11 yields 12; higher bits are ignored.
                if ((value & (Months)(1 << i)) != 0)
                {
                    collection.Add(i + 1);
                }
            }

            return collection;
        }
    }
}
