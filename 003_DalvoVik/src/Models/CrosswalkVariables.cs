/*
 * Links one input column, by name and numeric ID, to an optional Qi variable name, with required
 * flag, value lists and sort order.
 */
using System.Collections.Generic;

namespace DalvoVik.Models
{
    public class CrosswalkVariables
    {
        public string InputName { get; set; }
        public int InputColID { get; set; }
        public string? QiName { get; set; }
        public bool IsRequired { get; set; }
        public List<QiValue> QiValues { get; set; }
        public List<InputValue> InputValues { get; set; }
        public int SortOrder { get; set; }
    }
}
