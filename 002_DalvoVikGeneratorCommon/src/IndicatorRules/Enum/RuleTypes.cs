/*
 * Kinds of indicator rule; None is the default value.
 */
using System;

namespace DalvoVik.Generator.Common.IndicatorRules.Enum
{
    public enum RuleTypes
    {
        None,
        Global,
        Inclusion,
        Exclusion,
        Flag
    }
}
