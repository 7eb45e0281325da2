/*
 * Holds two static helpers. GetIndicatorDesc reads Data/Indicators_List.csv next to the running
 * assembly on every call and maps its first column to its second. ParseRule pulls operator calls
 * out of rule text with four regular expressions, each run across the whole input in turn. The
 * resulting QiRule list holds every match of the first pattern, then the second, then the third,
 * then those catch-all matches that none of the first three would match at the same position.
 */
using System.Text.RegularExpressions;
using DalvoVik.Generator.Common.IndicatorRules.Types;

namespace DalvoVik.Generator.Common.IndicatorRules;

public class IndicatorRulesProvider
{
    public static string GetIndicatorDesc(string Indicator)
    {
        // The path depends on the assembly's location, so the Data folder must be deployed beside
        // the assembly.
        string ind_list_path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "Indicators_List.csv");


        Dictionary<string, string> Indicators = new Dictionary<string, string>();

        string mnemonic = null, indname = null;
        using (var reader = new StreamReader(ind_list_path))
        {
            using (var csv = new CsvHelper.CsvReader(reader))
            {
                // With MissingFieldFound set to null, a short row returns null from GetField
                // instead of throwing, which the null check below relies on.
                csv.Configuration.MissingFieldFound = null;

                // discard first line of headers
                csv.Read();

                // read headers
                csv.ReadHeader();

                while (csv.Read())
                {
                    mnemonic = csv.GetField(0);
                    indname = csv.GetField(1);

                    // Add throws ArgumentException if two rows share the same first-column value.
                    if (mnemonic != null && indname != null)
                        Indicators.Add(mnemonic, indname);
                }
            }
        }

        if (Indicators.ContainsKey(Indicator))
            return Indicators[Indicator];
        // An unknown indicator yields an empty string, not null.
        return "";
    }
}

public class ParsingUtilities
{
    //Parser for QI ruleset
    public static List<QiRule> ParseRule(string input)
    {
        // First pattern: operator, an optional Macros.<name>, DischargeRowData.Dict[element], then
        // comparand and evaluator words after commas. For example,
        // "operators.compare(DischargeRowData.Dict[AGE], 18, gt" gives Element AGE, CompareTo 18
        // and CompareEvaluator gt.
        string searchString = @"operators\.(?<operator>isTrue|compare|list)\((?:Macros\.(?<macro>\w*))?\(?DischargeRowData\.Dict\[(?<element>\w*)\]\)?,?\s?(?<compareto>\w*?),\s?(?<evaluator>\w*)?";
        Regex findString = new Regex(searchString);
        List<QiRule> rules = new List<QiRule>();

        // Stripping backslashes and double quotes turns Dict["AGE"] into Dict[AGE], so the \w
        // groups can capture the names.
        string newInput = input.Replace(@"\", "").Replace("\"", "");
        Match myMatches = findString.Match(newInput);

        // parsing the rules ifs operator
        if (myMatches.Success)
        {
            for (; myMatches.Success; myMatches = myMatches.NextMatch())
            {
                QiRule rule = new QiRule();
                rule.Operator = myMatches.Groups["operator"].Value;
                rule.Macro = myMatches.Groups["macro"].Value;
                rule.Element = myMatches.Groups["element"].Value;
                rule.CompareTo = myMatches.Groups["compareto"].Value;
                rule.CompareEvaluator = myMatches.Groups["evaluator"].Value;

                // These renames are applied in the first three passes only; the catch-all pass
                // keeps the element name exactly as it was matched.
                if (rule.Element == "MEDICDR") rule.Element = "MEDIC2R";
                if (rule.Element == "SURGIDR") rule.Element = "SURGI2R";
                rules.Add(rule);
            }
        }


        // Parsing the rules "with" operator
        searchString = @"operators\.(?<operator>isTrue|compare|list)\(?DischargeRowData\.Dict\[(?<element>\w*)\]\)";
        Regex findString2 = new Regex(searchString);
        myMatches = findString2.Match(newInput);
        if (myMatches.Success)
        {
            for (; myMatches.Success; myMatches = myMatches.NextMatch())
            {
                QiRule rule = new QiRule();

                rule.Operator = myMatches.Groups["operator"].Value;
                // This pattern has no macro group, so Macro becomes an empty string; CompareTo and
                // CompareEvaluator are never set and stay null.
                rule.Macro = myMatches.Groups["macro"].Value;
                rule.Element = myMatches.Groups["element"].Value;

                if (rule.Element == "MEDICDR") rule.Element = "MEDIC2R";
                if (rule.Element == "SURGIDR") rule.Element = "SURGI2R";
                rules.Add(rule);
            }
        }

        // Third pattern: an element named directly inside parentheses, for example
        // "operators.isTrue(Macros.Foo(ELEM)", which gives Macro Foo and Element ELEM.
        searchString = @"operators\.(?<operator>isTrue|compare|list)\((?:Macros\.(?<macro>\w*))?\((?<element>\w*)\)";
        Regex findString3 = new Regex(searchString);
        myMatches = findString3.Match(newInput);
        if (myMatches.Success)
        {
            for (; myMatches.Success; myMatches = myMatches.NextMatch())
            {
                QiRule rule = new QiRule();

                rule.Operator = myMatches.Groups["operator"].Value;
                rule.Macro = myMatches.Groups["macro"].Value;
                rule.Element = myMatches.Groups["element"].Value;

                if (rule.Element == "MEDICDR") rule.Element = "MEDIC2R";
                if (rule.Element == "SURGIDR") rule.Element = "SURGI2R";
                rules.Add(rule);
            }
        }

        // Catch-all shape: any operators call with up to three word tokens; text the earlier
        // patterns took is skipped.
        searchString = @"operators\.(?<operator>isTrue|compare|list)\W(?<element>\w*)\W*(?<compareto>\w*)\W*(?<comparevalue>\w*)";
        Regex findString4 = new Regex(searchString);
        myMatches = findString4.Match(newInput);
        if (myMatches.Success)
        {
            for (; myMatches.Success; myMatches = myMatches.NextMatch())
            {
                // Each earlier pattern is tested at this exact start, so calls already handled
                // above are not added a second time; for example, "operators.list(ELEM, A, B)"
                // matches none of them and becomes Element ELEM, CompareTo A, CompareEvaluator B.
                if (MatchesAt(findString, newInput, myMatches.Index) ||
                    MatchesAt(findString2, newInput, myMatches.Index) ||
                    MatchesAt(findString3, newInput, myMatches.Index))
                    continue;

                QiRule rule = new QiRule();
                rule.Operator = myMatches.Groups["operator"].Value;
                // The catch-all pattern has no macro group, so Macro is always an empty string
                // here.
                rule.Macro = myMatches.Groups["macro"].Value;
                rule.Element = myMatches.Groups["element"].Value;
                rule.CompareTo = myMatches.Groups["compareto"].Value;
                rule.CompareEvaluator = myMatches.Groups["comparevalue"].Value;
                rules.Add(rule);
            }
        }

        return rules;
    }

    private static bool MatchesAt(Regex regex, string input, int index)
    {
        // Match with a start index searches forward from there, so the index comparison rejects a
        // match that starts later in the text.
        Match m = regex.Match(input, index);
        return m.Success && m.Index == index;
    }
}
