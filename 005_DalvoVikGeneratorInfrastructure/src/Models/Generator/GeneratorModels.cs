/*
 * Data types for rule evaluation. Single inclusion, exclusion and flag entries each hold a clause
 * text, a comment, a caller-supplied boolean result and a tag. The andInclusion, andExclusion and
 * andFlag types group those entries and compute a combined AND result on demand. Six of the
 * classes expose results through Iind. globalRule, tempVar, ExcludeRule and CaseDetailsRuleset
 * only hold data, and Detail.ToClause turns a macro code plus set names into readable text.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace DalvoVik.Generator.Infrastructure.Models.Generator
{
    /// <summary>
    /// The constructor leaves _comment null.
    /// </summary>
    public record globalRule
    {
        public string _clause { get; set; }
        public string _comment { get; set; }
        public bool _result { get; set; }

        public globalRule(string clause, bool result)
        {
            _clause = clause;
            _result = result;
        }
    }

    /// <summary>
    /// One evaluated clause, whose result is supplied by the caller rather than computed here. A
    /// null tag becomes empty, but a null passed for comment or allOrProc is kept as null.
    /// </summary>
    public class inclusion : Iind, IDisposable
    {

        public string _clause { get; set; }
        public string _comment { get; set; }
        public bool _result { get; set; }
        public string _allOrProc { get; set; }
        public string _tag { get; set; }

        public inclusion(string clause, bool result, string comment = "", string allOrProc = "", string tag = null)

        {
            _clause = clause;
            _result = result;
            _comment = comment;
            _allOrProc = allOrProc;
            _tag = tag ?? "";
        }

        public bool GetResult()
        {
            return _result;
        }

        public string GetTag()
        {
            return _tag;
        }

        /// <summary>
        /// Dispose releases nothing; it exists to satisfy IDisposable, so these objects can be used
        /// in using blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }


    public class andInclusion : Iind, IDisposable
    {

        public List<inclusion> Inclusions { get; set; }
        /// <summary>
        /// Result is recomputed on every read, so it reflects later Add calls and changes to
        /// members' _result.
        /// </summary>
        public bool Result
        {
            get
            {
                return GetResult();
            }
        }
        public andInclusion(List<inclusion> inclusions = null)
        {

            Inclusions = inclusions;

        }

        /// <summary>
        /// The list is created on first use. A list passed to the constructor is appended to in
        /// place, so the caller sees the added item.
        /// </summary>
        public void Add(inclusion inclusion)
        {
            if (Inclusions == null)
            {
                Inclusions = new List<inclusion>() { inclusion };
            }
            else
            {
                Inclusions.Add(inclusion);
            }
        }

        /// <summary>
        /// A null list gives false, but an empty list gives true because Any over no items is
        /// false. For example, results [true, true] give true, [true, false] give false and []
        /// gives true.
        /// </summary>
        public bool GetResult()
        {
            if (Inclusions != null)
            {
                return !Inclusions.Any(a => a._result == false);

            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Groups have no tag of their own and always return an empty string.
        /// </summary>
        public string GetTag()
        {
            return "";
        }

        public void Dispose()
        {
        }
    }

 

    /// <summary>
    /// Same shape as inclusion plus a condition string. Tag, allOrProc (passed in as orProc) and
    /// condition fall back to empty when null, while comment keeps a null.
    /// </summary>
    public class exclusion : Iind, IDisposable
    {
        public string _clause { get; set; }
        public string _comment { get; set; }
        public bool _result { get; set; }
        public string _allOrProc { get; set; }
        public string _tag { get; set; }

        public string _condition { get; set; }

        public exclusion(string clause, bool result, string comment = "", string orProc  = null, string tag = null, string condition = null)
        {
            _clause = clause;
            _result = result;
            _comment = comment;
            _allOrProc = orProc ?? "";
            _tag = tag ?? "";
            _condition = condition ?? "";
        }

        public bool GetResult()
        {
            return _result;
        }

        public string GetTag()
        {
            return _tag;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Works like andInclusion: it is true only when the list exists and no exclusion's _result is
    /// false.
    /// </summary>
    public class andExclusion : Iind, IDisposable
    {

        public List<exclusion> Exclusions { get; set; }
        public bool Result
        {
            get
            {
                return GetResult();
            }
        }
        public andExclusion(List<exclusion> exclusions = null)
        {

            Exclusions = exclusions;
        }

        public void Add(exclusion Exclusion)
        {
            if (Exclusions == null)
            {
                Exclusions = new List<exclusion>() { Exclusion };
            }
            else
            {
                Exclusions.Add(Exclusion);
            }
        }

        /// <summary>
        /// Null gives false and empty gives true, as in andInclusion.GetResult.
        /// </summary>
        public bool GetResult()
        {
            if (Exclusions != null)
            {
                return !Exclusions.Any(a => a._result == false);
            }
            else
            {
                return false;
            }
        }

        public string GetTag()
        {
            return "";
        }

        public void Dispose()
        {
        }
    }


    /// <summary>
    /// Flag entry without an allOrProc field; a null tag becomes empty.
    /// </summary>
    public class flag : Iind, IDisposable
    {

        public string _clause { get; set; }
        public string _comment { get; set; }
        public bool _result { get; set; }
        public string _tag { get; set; }
        public flag(string clause, bool result, string comment = "", string tag = null)
        {
            _clause = clause;
            _result = result;
            _comment = comment;
            _tag = tag ?? "";
        }

        public bool GetResult()
        {
            return _result;
        }

        public string GetTag()
        {
            return _tag;
        }
        public void Dispose()
        {
        }
    }




    public class andFlag : Iind, IDisposable
    {
        public List<flag> _flags { get; set; }
        /// <summary>
        /// The _clauses, _comments and _result properties are computed from _flags on every read,
        /// and none of them is stored.
        /// </summary>
        public string _clauses
        {
            get
            {
                return GetClauses();
            }
        }
        public string _comments
        {
            get
            {
                return GetComments();
            }
        }
        public bool _result
        {
            get
            {
                return GetResult();
            }
        }

        public andFlag(List<flag> flags = null)
        {
            _flags = flags;
        }

        /// <summary>
        /// Returns the new flag's zero-based position. The first flag added to an empty group gets
        /// 0, and the third gets 2.
        /// </summary>
        public int AddFlag(flag flag)
        {
            if (_flags == null)
            {
                _flags = new List<flag>();
            }
            _flags.Add(flag);
            return _flags.Count - 1;
        }

        public string GetTag()
        {
            return "";
        }

        public string GetClauses()
        {
            if (_flags != null)
            {
                // Each flag renders as its clause, a CRLF, then its comment, and flags are joined
                // by CRLF AND CRLF. For example, flags A/a and B/b give A, break, a, break, AND,
                // break, B, break, b.
                return string.Join("\r\nAND\r\n", _flags.Select(sl => sl._clause + "\r\n" + sl._comment).ToList());
            }
            else
            {
                return "";
            }
        }

        public string GetComments()
        {
            if (_flags != null)
            {
                return string.Join("\r\nAND\r\n", _flags.Select(sl => sl._comment).ToList());
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Follows the same rule as the other groups: null gives false, empty gives true, and
        /// otherwise every flag's result must be true.
        /// </summary>
        public bool GetResult()
        {
            if (_flags != null)
            {
                return !_flags.Any(a => a._result == false);
            }
            else
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
    }



    /// <summary>
    /// Named temporary value with its boolean result and macro text. All three are set in the
    /// constructor but remain publicly settable.
    /// </summary>
    public class tempVar
    {
        public string _name { get; set; }
        public bool _result { get; set; }
        public string _macro { get; set; }
        public tempVar(string name, bool result, string macro)
        {
            _name = name;
            _result = result;
            _macro = macro;
        }
    }

    public class ExcludeRule
    {
        public string Indicator { get; set; }

        public string Macro { get; set; }
    }

    public class Detail
    {


        /// <summary>
        /// Builds readable text for a macro code. Matching upper-cases macro first, so letter case
        /// does not matter, and a null macro throws. A code that is not listed leaves clause empty,
        /// so the output is only the set part, or an empty string.
        /// </summary>
        public static string ToClause(string macro, string format, string tag = "", string format2 = "")
        {
            string clause = "";
            string clause2 = "";
            switch (macro.ToUpper())
            {
                case "MDX":
                    clause = "Any Diagnosis above matches a Diagnosis";
                    break;
                case "MDX1":
                    clause = "Primary Diagnosis above matches a Diagnosis";
                    break;
                case "MDX2":
                    clause = "Secondary Diagnosis above matches a Diagnosis";
                    break;
                case "MDX2Q1":
                    clause = "Secondary Diagnosis above that is not POA and matches a Diagnosis";
                    break;
                case "MDX1&MDX2Q2":
                    clause = "Any Primary Diagnosis (or secondary Diagnosis POA) above that matches a Diagnosis";
                    break;
                case "MDX2Q2":
                    clause = "Secondary DX that is POA";
                    break;
                case "MDXAQ2":
                    clause = "Any DX above that is POA";
                    break;
                case "MPR":
                    clause = "Any procedure code above matches a Procedure";
                    break;
                case "MPR&MDXAQ2":
                    clause = "Any Diagnosis above matches matches a Diagnosis";
                    clause2 = "any Procedure code matches a Procedure";
                    break;
                case "MPRCNT":
                    clause = "Any procedure above matches a procedure in";
                    break;
                case "MPRDAY<ORDAY":
                    clause = "Any procedure that occurs before or on the day of the first ORPROC";
                    break;
                case "MPRCNT=ORCNT":
                    clause = "The only operating room procedures are";
                    break;
                case "MDC":
                    // Returns at once and ignores tag, keeping macro's original casing. For
                    // example, macro "mdc" with format "1,2" gives "mdc in (1,2)", and format "5"
                    // gives "mdc = 5". A null format throws here.
                    if (format.IndexOf(",") > -1)
                        return macro + " in (" + format + ")";
                    else
                        return macro + " = " + format;
                case "MEDICDRORSURGIDR":
                    // The two DRG codes return fixed text and ignore format and tag.
                    return $"(has_medical_drg=1 or has_surgical_drg=1)";
                case "MEDSURGAGE18":
                    return $"(has_medical_drg=1 or has_surgical_drg=1) and Age >=18";
                default:
                    break;
            }

            // Only MPR&MDXAQ2 sets clause2. For MDX1 with format S and no tag, the result is
            // "Primary Diagnosis above matches a Diagnosis in set S"; with tag T, it becomes "...a
            // Diagnosis T in set S". An empty format returns the clause alone.
            if (clause2 == "")
            {
                if (!string.IsNullOrEmpty(format))
                    return $"{clause}{(string.IsNullOrEmpty(tag) ? $" in set {format}" : $" {tag} in set {format}")}";
                else
                    return clause;
            }
            else
            {
                // The two-clause form always names both sets, even when format or format2 is
                // empty.
                return $"{clause}{(string.IsNullOrEmpty(tag) ? $" in set {format} and {clause2} in set {format2}" : $" {tag} in set {format} and {clause2} in set {format2}")}";

            }
        }
    }

    /// <summary>
    /// Per-indicator bundle of variable names, global rules, inclusions, exclusions and temporary
    /// values, with every list starting null. Exclusions holds inclusion objects, so exclusion-only
    /// members such as _condition are not available through it.
    /// </summary>
    public class CaseDetailsRuleset
    {

        public string Indicator { get; set; }

        public List<string> Variables { get; set; }

        public List<globalRule> GlobalRules { get; set; }
        public List<inclusion> Inclusions { get; set; }

        public List<inclusion> Exclusions { get; set; }
        public List<tempVar> TempVars { get; set; }


    }
}
