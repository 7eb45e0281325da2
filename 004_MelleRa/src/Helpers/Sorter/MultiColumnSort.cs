/*
 * Orders delimited text lines by a list of column indexes, taken in the order given; each field is
 * pulled out by SortHelper.GetColumnValue, and the first column that differs decides the result.
 */
using System;
using System.Collections.Generic;

namespace MelleRa.Helpers.Sorter
{
    class MultiColumnSort : IComparer<string>
    {
        private readonly IReadOnlyCollection<int> _columns;
        private readonly char _separator;
        public MultiColumnSort(IReadOnlyCollection<int> columns, char separator = ',')
        {
            _columns = columns ?? throw new ArgumentNullException(nameof(columns));
            _separator = separator;
        }

        public int Compare(string x, string y)
        {
            // Nulls sort before any non-null line, and two nulls compare equal.
            if (x is null && y != null)
            {
                return -1;
            }
            else if (y is null && x != null)
            {
                return 1;
            }
            else if (x is null && y is null)
            {
                return 0;
            }

            int result = 0;
            foreach (var column in _columns)
            {
                var xComparable = SortHelper.GetColumnValue(x, column,_separator);
                var yComparable = SortHelper.GetColumnValue(y, column,_separator);

                // Both fields must parse as long to compare numerically, so "9" precedes "10";
                // otherwise ordinal case-insensitive text order applies.
                if (long.TryParse(xComparable, out var xLong) && long.TryParse(yComparable, out var yLong))
                {
                    result = xLong > yLong ? 1 : xLong < yLong ? -1 : 0;
                }
                else
                {
                    result = string.Compare(xComparable, yComparable, StringComparison.OrdinalIgnoreCase);
                }

                if (result != 0)
                {
                    return result;
                }
            }
            // All listed columns matched, or the list was empty, so the lines count as equal.
            return result;
        }
    }
}
