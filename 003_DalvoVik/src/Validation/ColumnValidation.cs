/*
 * Checks the shape of an ICD-10 value as a diagnosis or a procedure code, depending on which of
 * the column's code numbers is positive; DxNum is checked first.
 */
using DalvoVik.Database.Models;
using System;

namespace DalvoVik.Validation
{
    public static class ColumnValidation
    {
        public static bool ValidateICD10Code(this DatasetColumn col, string val)
        {
            if (string.IsNullOrEmpty(val))
                return false;
            if (col.DxNum > 0)
            {
                // A diagnosis code has 3 to 7 characters: a letter, then a digit, then letters or
                // digits. "E119" passes, while "1E9" and "E11.9" (because of the dot) fail.
                if (val.Length < 3 || val.Length > 7)
                    return false;
                if (!char.IsLetter(val[0]))
                    return false;
                if (!char.IsNumber(val[1]))
                    return false;
                for (int i = 2; i < val.Length; i++)
                    if (!char.IsLetterOrDigit(val[i]))
                        return false;
            }
            else if (col.PrNum > 0)
            {
                // A procedure code must be exactly 7 letters or digits, such as "ABC1234".
                if (val.Length != 7)
                    return false;
                for (int i = 0; i < val.Length; i++)
                    if (!char.IsLetterOrDigit(val[i]))
                        return false;
            }
            else { throw new NotSupportedException("Column is flagged as an ICD code, but it is neither a diagnosis or procedure"); }
            return true;
        }
    }
}
