/*
 * Extracts one field from a separator-delimited line by zero-based column index, returning an
 * empty string when the line has too few columns.
 */
using System;

namespace MelleRa.Helpers.Sorter
{
    internal class SortHelper
    {
        public static string GetColumnValue(string value, int column, char separator = ',')
        {
            var counter = 0;
            int columnStart = value.Length;
            for (int i = 0; i < value.Length; i++)
            {
                // The check runs before the separator test, so columnStart lands just after the
                // column-th separator; for "a,b,c" and column 2 it is index 4.
                if (counter == column)
                {
                    columnStart = i;
                    break;
                }
                if (value[i].Equals(separator))
                {
                    counter++;
                }
                else { }
            }

            int columnLength = 0;

            var crop = value.Substring(columnStart);

            for (int i = 0; i < crop.Length; i++)
            {
                if (crop[i] != separator)
                {
                    columnLength++;
                }
                else
                {
                    break;
                }
            }


            var r = value.Substring(columnStart, columnLength);
            return r;
        }
    }
}
