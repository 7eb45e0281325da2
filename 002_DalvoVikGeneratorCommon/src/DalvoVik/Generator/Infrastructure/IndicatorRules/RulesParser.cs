/*
 * Reads XML step definitions, turns them into CsFunction objects whose Logic lists hold parsed if,
 * select, assign, loop and macro-call statements, and renders those objects as lines of C# source
 * text. Parsing runs from GetCsFunctions through XmlStepLogics into the statement parsers. There,
 * expression builds each condition from {left_n}/{right_n} templates, and convertVar decides
 * whether a name becomes a DischargeRowData.Dict lookup, an array element or a quoted literal.
 * Because convertVar reads the parameter lists that set, attrib and array nodes fill, those nodes
 * must precede the logic that uses them. IfStatement also files every condition into _rules and
 * _globals, which persist on the instance across calls.
 */
using System.Text.RegularExpressions;
using System.Xml;
using DalvoVik.Generator.Common.IndicatorRules.Enum;
using DalvoVik.Generator.Common.IndicatorRules.Types;

namespace DalvoVik.Generator.Infrastructure.IndicatorRules;

/// <summary>
/// Parse results beyond the returned values live in the three fields below, which no method of the
/// class resets.
/// </summary>
public class RulesParser
{
    /// <summary>
    /// Maps a rule category to three lists keyed inclusion, exclusion and flag, each holding
    /// generated condition strings. IfStatement creates a category's three lists the first time it
    /// sees that category and appends to them afterwards. Since nothing clears them, one instance
    /// accumulates rules from every parse it runs.
    /// </summary>
    private IDictionary<string, Dictionary<string, List<string>>> _rules =
        new Dictionary<string, Dictionary<string, List<string>>>();

    /// <summary>
    /// Conditions of if blocks whose action contains a delete, collected by IfStatement.
    /// </summary>
    private IList<string> _globals = new List<string>();
    /// <summary>
    /// Functions parsed by GetRules are appended here.
    /// </summary>
    private IList<CsFunction> _allFunctions = new List<CsFunction>();

    public RulesParser()
    {
    }

    /// <summary>
    /// Runs GetCsFunctions only so that IfStatement fills _rules, then returns the shared _rules
    /// dictionary itself, so later parses on the same instance show through the returned value.
    /// </summary>
    public IDictionary<string, Dictionary<string, List<string>>> GetRulesAsCodeList(XmlNodeList StepNodeList)
    {
        var value = GetCsFunctions(StepNodeList);

        // Appends the condition of the first function's first statement to the flag list of the
        // empty-string category. This relies on that statement being an IfStatementObj and on the
        // empty category already existing; IfStatement creates it whenever an if block sets no
        // category from a TPPS or TAPQ assignment.
        _rules[""]["flag"].Add(((IfStatementObj)value[0].Logic[0]).Condition);

        return _rules;
    }

    /// <summary>
    /// Walks only direct children whose type attribute is data; global and macro children are left
    /// to GetCsFunctions. Each match becomes a function named logic_0, logic_1 and so on, counted
    /// per outer node, and is added to _allFunctions. The dictionary created below is returned as
    /// it is.
    /// </summary>
    public IDictionary<string, Dictionary<string, List<string>>> GetRules(XmlNodeList StepNodeList)
    {
        var result = new Dictionary<string, Dictionary<string, List<string>>>();

        foreach (XmlNode node in StepNodeList)
        {
            var i = 0;

            for (var j = 0; j < node.ChildNodes.Count; ++j)
            {
                var type = node.ChildNodes[j].Attributes["type"];
                if (type != null && type.Value.ToLower() == "data")
                {
                    var fn = new CsFunction
                    {
                        Name = "logic_" + i,
                        FunctionDictionary = new Dictionary<string, List<string>>()
                    };

                    var keep = node.ChildNodes[j].Attributes["keep"];
                    var name = node.ChildNodes[j].Attributes["name"];
                    // A step whose name, trimmed and upper-cased, starts with OUTMSR is marked
                    // ExportData; for example " outmsr_a" qualifies, while a missing name leaves
                    // the type empty.
                    fn.FunctionType = name is { Value: { } } && name.Value.Trim().ToUpper().StartsWith("OUTMSR")
                        ? "ExportData"
                        : "";

                    if (keep != null)
                    {
                        // keep is a space-separated column list, upper-cased before splitting;
                        // when keep is absent, OutputParamters is left untouched here.
                        var keepColumns = keep.Value.ToUpper().Split(' ').ToList();
                        fn.OutputParamters = keepColumns;
                    }

                    // XmlStepLogics fills fn.Logic and the parameter lists, and returns the same
                    // object it was given.
                    _allFunctions.Add(XmlStepLogics(node.ChildNodes[j], fn));

                    i++;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the function list from three kinds of step. Global steps turn each nested step child
    /// of type data into a function. A data step becomes one function. A macro step becomes a Macro
    /// function named by its upper-cased name attribute. The logic_n counter is shared by global
    /// and data steps under the same outer node and restarts at zero for each outer node.
    /// </summary>
    private IList<CsFunction> GetCsFunctions(XmlNodeList StepNodeList)
    {
        var functions = new List<CsFunction>();

        foreach (XmlNode node in StepNodeList)
        {
            var i = 0;
            for (var j = 0; j < node.ChildNodes.Count; j++)
            {
                var type = node.ChildNodes[j].Attributes["type"];
                if (type != null)
                {
                    switch (type.Value.ToLower())
                    {
                        case "global":
                            // Only step elements directly under the global node are read, and each
                            // is expected to carry a type attribute.
                            var nodes = node.ChildNodes[j].SelectNodes("step");
                            foreach (XmlNode logicNodes in nodes)
                            {
                                var ttype = logicNodes.Attributes["type"];
                                if (ttype.Value.ToLower() == "data")
                                {
                                    var fn = new CsFunction
                                    {
                                        Name = "logic_" + i,
                                        FunctionDictionary = new Dictionary<string, List<string>>()
                                    };

                                    var keep = logicNodes.Attributes["keep"];
                                    var name = logicNodes.Attributes["name"];
                                    fn.FunctionType = name is { Value: { } } &&
                                                      name.Value.Trim().ToUpper().StartsWith("OUTMSR")
                                        ? "ExportData"
                                        : "";

                                    if (keep != null)
                                    {
                                        var keepColumns = keep.Value.ToUpper().Split(' ').ToList();
                                        fn.OutputParamters = keepColumns;
                                    }
                                    else
                                    {
                                        // An absent keep gives an empty output list, so the set
                                        // handling in XmlStepLogics can still clean it and union
                                        // it with the input list.
                                        fn.OutputParamters = new List<string>();
                                    }

                                    functions.Add(XmlStepLogics(logicNodes, fn));

                                    i++;
                                }
                            }

                            break;
                        case "data":
                            var fnData = new CsFunction
                            {
                                Name = "logic_" + i,
                                FunctionDictionary = new Dictionary<string, List<string>>()
                            };

                            var keep1 = node.ChildNodes[j].Attributes["keep"];
                            var name1 = node.ChildNodes[j].Attributes["name"];
                            fnData.FunctionType = name1 is { Value: { } } &&
                                                  name1.Value.Trim().ToUpper().StartsWith("OUTMSR")
                                ? "ExportData"
                                : "";


                            if (keep1 != null)
                            {
                                var keepColumns = keep1.Value.ToUpper().Split(' ').ToList();
                                fnData.OutputParamters = keepColumns;
                            }
                            else
                            {
                                fnData.OutputParamters = new List<string>();
                            }

                            functions.Add(XmlStepLogics(node.ChildNodes[j], fnData));
                            i++;
                            break;
                        case "macro":
                            // Macro functions start with empty parameter and array collections so
                            // XmlStepLogics and convertVar can query them before any set node
                            // appears.
                            var fnMacro = new CsFunction
                            {
                                FunctionType = "Macro",
                                Name = node.ChildNodes[j].Attributes["name"] != null
                                    ? node.ChildNodes[j].Attributes["name"].Value.Trim().ToUpper()
                                    : null
                            };

                            fnMacro.UnionParamters = new List<string>();
                            fnMacro.FunctionDictionary = new Dictionary<string, List<string>>();
                            // args is split on commas as written; ReplaceMacroArgsString later
                            // turns quoted occurrences of each arg back into bare names.
                            fnMacro.Args = node.ChildNodes[j].Attributes["args"] != null
                                ? node.ChildNodes[j].Attributes["args"].Value.Split(',').ToList()
                                : new List<string>();
                            // A macro without a name attribute is never parsed and is left out of
                            // the result.
                            if (fnMacro.Name != null)
                            {
                                functions.Add(XmlStepLogics(node.ChildNodes[j], fnMacro));
                            }

                            break;
                    }
                }
            }
        }

        return functions;
    }

    /// <summary>
    /// Dispatches each child of a step by element name, appending parsed statements to fn.Logic in
    /// document order. Nodes such as set, attrib and array produce no statement. They only update
    /// the parameter collections that convertVar reads, so they change how later names in the same
    /// step are rendered but not names already handled before them.
    /// </summary>
    private CsFunction XmlStepLogics(XmlNode step, CsFunction fn)
    {
        fn.Logic = new List<object>();

        foreach (XmlNode node in step.ChildNodes)
        {
            switch (node.Name)
            {
                case "if":
                    fn.Logic.Add(IfStatement(node, fn));
                    break;
                case "select":
                    fn.Logic.Add(selectObj(node, fn));
                    break;
                case "assign":
                    fn.Logic.Add(assign(node, fn));
                    break;
                case "doOver":
                    fn.Logic.Add(DoOver(node, fn));
                    break;
                case "do":
                    fn.Logic.Add(DoLoop(node, fn));
                    break;
                case "attrib":
                    // attrib adds its variable to UnionParamters once, so later references to it
                    // render as DischargeRowData.Dict["name"].
                    var vv = (node.Attributes["variable"] != null) ? node.Attributes["variable"].Value : null;
                    if (vv != null && !fn.UnionParamters.Contains(vv)) fn.UnionParamters.Add(vv);
                    break;
                case "set":
                    // InputParamters comes from this node's keep list, or falls back to the step's
                    // OutputParamters. Both lists go through cleanParamters to expand ranges, and
                    // their union becomes UnionParamters. This replaces whatever attrib or assign
                    // nodes had added before this node.
                    var keep = node.Attributes["keep"];
                    fn.InputParamters = keep != null
                        ? keep.Value.ToUpper().Split(' ').ToList()
                        : fn.OutputParamters;
                    fn.InputParamters = cleanParamters(fn.InputParamters);
                    fn.OutputParamters = cleanParamters(fn.OutputParamters);
                    fn.UnionParamters = fn.OutputParamters.Union(fn.InputParamters).ToList();
                    break;
                case "array":
                    // GetArray updates fn in place and returns the same object.
                    fn = GetArray(node, fn);
                    break;
                case "expression":
                    // For a macro, a bare expression child is parsed as an if statement built from
                    // the whole step. Having no action node, it is later rendered by
                    // ifStatementString with a return "1" body.
                    if (fn.FunctionType.ToUpper().Equals("MACRO")) fn.Logic.Add(IfStatement(node.ParentNode, fn));
                    break;
                case "macroCall":
                    // Emits a line storing Macros.<name>() into the row dictionary under the
                    // macro's name, but only when that name is already a union parameter;
                    // otherwise nothing is added.
                    if (node.Attributes["MacroName"] != null)
                    {

                    if (fn.UnionParamters.Contains(node.Attributes["MacroName"].Value))
                        fn.Logic.Add("\t\t\tDischargeRowData.Dict[\"" + node.Attributes["MacroName"].Value +
                                     "\"] = Macros." + node.Attributes["MacroName"].Value + "();");
                    }
                    break;
            }
        }

        return fn;
    }

    /// <summary>
    /// Parses an if-like node (an if, an elseif, or a step or do node holding an expression) into
    /// an IfStatementObj, recursing for nested if, elseif and else content. While reading actions
    /// it also derives a rule category and type, then records the condition in _rules or _globals.
    /// Each nested call records its own condition, so one XML if tree can add several entries.
    /// </summary>
    private IfStatementObj IfStatement(XmlNode ifNodes, CsFunction fn)
    {
        var obj = new IfStatementObj();

        // type and ruleCategory are overwritten by each later action that matches, so the last
        // matching assignment in the action list decides them.
        var type = RuleTypes.None;
        var ruleCategory = "";
        foreach (XmlNode node in ifNodes.ChildNodes)
        {
            switch (node.Name.ToLower())
            {
                case "expression":
                    obj.Condition = IfCondition(node, 0, fn);
                    break;
                case "action":
                    var action = new List<object>();

                    if (node.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode actionNode in node.ChildNodes)
                        {
                            switch (actionNode.Name.ToLower())
                            {
                                case "delete":
                                    // A delete action marks the whole condition as a global rule.
                                    action.Add("DELETE = \"1\"");
                                    type = RuleTypes.Global;
                                    break;
                                case "assign":
                                    
                                    // convertAssignObjtoStr yields text such as
                                    // DischargeRowData.Dict["TPPS01"] = "0", or null when the
                                    // variable or the expression is missing.
                                    var assignValue = convertAssignObjtoStr(assign(actionNode, fn), fn);
                                    if (assignValue != null) action.Add(assignValue);
                                    
                                    // The category is read by position from the dictionary form of
                                    // the left side. Its last two characters are the closing quote
                                    // and bracket, so the six before them are the key's last six.
                                    // For DischargeRowData.Dict["TPPS01"] = "0", assignVar becomes
                                    // TPPS01 and ruleCategory becomes PS01. With a leading T, the
                                    // value "0" gives Inclusion, "" gives Exclusion and "1" gives
                                    // Flag; a leading Q gives Exclusion whatever the value.
                                    if (assignValue != null && (assignValue.Contains("TPPS") || assignValue.Contains("TAPQ")))
                                    {
                                        var assignAarry = assignValue.Split('=');
                                        var assignVar = assignAarry[0].Trim();
                                        assignVar = assignVar.Substring(assignVar.Length - 8, 6);
                                        var assignValue1 = assignAarry[1].Trim();
                                        ruleCategory = assignVar.Substring(2, 4);
                                        if (assignVar[0] == 'T')
                                        {
                                            if (assignValue1 == "\"0\"")
                                            {
                                                type = RuleTypes.Inclusion;
                                            }
                                            else if (assignValue1 == "\"\"")
                                            {
                                                type = RuleTypes.Exclusion;
                                            }
                                            else if (assignValue1 == "\"1\"")
                                            {
                                                type = RuleTypes.Flag;
                                            }
                                        }
                                        else if (assignVar[0] == 'Q')
                                        {
                                            type = RuleTypes.Exclusion;
                                        }
                                    }
                                    break;

                                case "if":
                                    action.Add(IfStatement(actionNode, fn));
                                    break;
                            }
                        }
                    }

                    obj.Action = action;
                    break;
                case "elseif":
                    // Each elseif child replaces the list with a single nested statement, so only
                    // the last elseif child is kept.
                    obj.ElseIf = new List<object> { IfStatement(node, fn) };
                    break;
                case "else":
                    obj.Else = elseStatement(node, fn);
                    break;
            }
        }
        
        // A category's three lists are created even when the condition ends up with no type, so
        // every category seen gets an entry in the generated rules.
        if (!_rules.ContainsKey(ruleCategory))
        {
            _rules.Add(ruleCategory, new Dictionary<string, List<string>>());
            _rules[ruleCategory].Add("inclusion", new List<string>());
            _rules[ruleCategory].Add("exclusion", new List<string>());
            _rules[ruleCategory].Add("flag", new List<string>());
        }
        
        // Keyword checks on the finished condition override the action-derived type. MEDICDR,
        // SURGIDR or ORCNT force Inclusion. QP is checked last and forces None, so such conditions
        // are not recorded at all; a condition containing both kinds of keyword ends as None.
        if (obj.Condition.Contains("MEDICDR") || obj.Condition.Contains("SURGIDR") || obj.Condition.Contains("ORCNT"))
        {
            type = RuleTypes.Inclusion;
        }
        if (obj.Condition.Contains("QP"))
        {
            type = RuleTypes.None;
        }
        // Each recorded condition goes into exactly one list of its category; Global conditions go
        // to _globals with no category.
        if (type == RuleTypes.Inclusion)
        {
            _rules[ruleCategory]["inclusion"].Add(obj.Condition);
        }
        else if (type == RuleTypes.Exclusion)
        {
            _rules[ruleCategory]["exclusion"].Add(obj.Condition);
        }
        else if (type == RuleTypes.Flag)
        {
            _rules[ruleCategory]["flag"].Add(obj.Condition);
        }
        else if (type == RuleTypes.Global)
        {
            _globals.Add(obj.Condition);
        }

        return obj;
    }

    /// <summary>
    /// Ignores currentLevel and builds the condition from the expression node's parent, so
    /// expression scans all siblings; among an if node's children, only the expression element
    /// contributes.
    /// </summary>
    private string IfCondition(XmlNode expressionNodes, int currentLevel, CsFunction fn)
    {
        var condition = "";

        condition = expression(expressionNodes.ParentNode, "", 0, fn);

        return condition;
    }

    /// <summary>
    /// Converts an action node's delete, assign and nested if children in order, dropping assign
    /// results that are null. It follows the same rules as the action case in IfStatement but does
    /// not classify rules.
    /// </summary>
    private List<object> IfAction(XmlNode actionNodes, CsFunction fn)
    {
        var action = new List<object>();

        if (actionNodes.ChildNodes.Count > 0)
        {
            foreach (XmlNode node in actionNodes.ChildNodes)
            {
                switch (node.Name.ToLower())
                {
                    case "delete":
                        action.Add("DELETE = \"1\"");
                        break;
                    case "assign":
                        var assignValue = convertAssignObjtoStr(assign(node, fn), fn);
                        if (assignValue != null) action.Add(assignValue);
                        break;

                    case "if":
                        action.Add(IfStatement(node, fn));
                        break;
                }
            }
        }

        return action;
    }

    /// <summary>
    /// Converts the else branch's children the same way; IfStatement stores the result as Else, and
    /// ifStatementString emits it inside an else block.
    /// </summary>
    private List<object> elseStatement(XmlNode elseNodes, CsFunction fn)
    {
        var action = new List<object>();

        if (elseNodes.ChildNodes.Count > 0)
        {
            foreach (XmlNode node in elseNodes.ChildNodes)
            {
                switch (node.Name.ToLower())
                {
                    case "delete":
                        action.Add("DELETE = \"1\"");
                        break;
                    case "assign":
                        var assignValue = convertAssignObjtoStr(assign(node, fn), fn);
                        if (assignValue != null) action.Add(assignValue);
                        break;
                    case "if":
                        action.Add(IfStatement(node, fn));
                        break;
                }
            }
        }

        return action;
    }

    /// <summary>
    /// Builds a C# boolean or value expression by filling a template. An operator element yields a
    /// template such as {left_1} &amp;&amp; {right_1} at level currentLevel+1. The recursive call
    /// on that operator element then replaces its placeholders from the leftExpression and
    /// rightExpression children. Text leaves go through convertVar and convertToBoolean; call, list
    /// and missingvalue elements produce a value directly. Level numbers keep the placeholder names
    /// of nested operators distinct from the outer ones.
    /// </summary>
    private string expression(XmlNode expressionNodes, string stringFormat, int currentLevel, CsFunction fn)
    {
        var condition = stringFormat;
        var c = currentLevel;

        foreach (XmlNode node in expressionNodes.ChildNodes)
        {
            if (node.Name.ToLower() is "leftexpression" or "rightexpression" or "expression" or "selector")
            {
                // An empty operand element is passed to convertVar as an empty name and skips the
                // text and element handling below.
                if (node.ChildNodes.Count == 0)
                {
                    switch (node.Name.ToLower())
                    {
                        case "leftexpression":
                            condition = condition.Replace("{left_" + currentLevel + "}",
                                convertVar("", fn));
                            break;
                        case "rightexpression":
                            condition = condition.Replace("{right_" + currentLevel + "}",
                                convertVar("", fn));
                            break;
                        default:
                            condition = convertVar("", fn);
                            break;
                    }

                    continue;
                }

                var child = node.FirstChild;
                // A text operand is converted by convertVar and, unless its operator is a
                // comparison, a list test or assign, wrapped in operators.isTrue by
                // convertToBoolean. Under eq, X renders as DischargeRowData.Dict["X"] when X is a
                // union parameter, and as "X" otherwise.
                if (child.NodeType == XmlNodeType.Text)
                {
                    switch (node.Name.ToLower())
                    {
                        case "leftexpression":
                            condition = condition.Replace("{left_" + currentLevel + "}",
                                convertToBoolean(child.ParentNode, convertVar(child.Value, fn)));
                            break;
                        case "rightexpression":
                            condition = condition.Replace("{right_" + currentLevel + "}",
                                convertToBoolean(child.ParentNode, convertVar(child.Value, fn)));
                            break;
                        case "expression":
                        case "selector":
                            condition = convertToBoolean(child.ParentNode, convertVar(child.Value, fn));
                            break;
                    }
                }
                else if (child.NodeType == XmlNodeType.Element)
                {
                    var cTemp = "";
                    var dTemp = "";

                    switch (child.Name.ToLower())
                    {
                        // For
                        // <expression><and><leftExpression>A</leftExpression><rightExpression>B</rightExpression></and></expression>,
                        // the top call gets the template {left_1} && {right_1} without
                        // parentheses. The recursion then fills the two sides with
                        // operators.isTrue("A") and operators.isTrue("B"). An and nested inside an
                        // or receives a non-empty stringFormat and so is wrapped as ({left_2} &&
                        // {right_2}).
                        case "or":
                            c = currentLevel + 1;
                            cTemp = string.IsNullOrEmpty(stringFormat)
                                ? "{left_" + c + "} || {right_" + c + "}"
                                : "({left_" + c + "} || {right_" + c + "})";
                            break;
                        case "and":
                            c = currentLevel + 1;
                            cTemp = string.IsNullOrEmpty(stringFormat)
                                ? "{left_" + c + "} && {right_" + c + "}"
                                : "({left_" + c + "} && {right_" + c + "})";
                            break;
                        // in and notin become operators.list(left, right, "in") or "notin", using
                        // the lower-cased element name.
                        case "in":
                        case "notin":
                            c = currentLevel + 1;
                            cTemp = "operators.list({left_" + c + "}, {right_" + c + "}, \"" +
                                    child.Name.ToLower() + "\")";
                            break;
                        // Comparisons become operators.compare(left, right, op) with the
                        // lower-cased operator name, such as
                        // operators.compare(DischargeRowData.Dict["AGE"], "18", "ge"). This is the
                        // form convertToClauseString later parses back into text.
                        case "lt":
                        case "le":
                        case "gt":
                        case "ge":
                        case "eq":
                            c = currentLevel + 1;
                            cTemp = "operators.compare({left_" + c + "}, {right_" + c + "}, \"" +
                                    child.Name.ToLower() + "\")";
                            break;
                        // call, list and missingvalue are leaves: c stays at currentLevel, so the
                        // switch below substitutes dTemp directly instead of recursing.
                        // missingvalue renders as "missing", which assign turns into an empty
                        // string literal.
                        case "call":
                            c = currentLevel;
                            dTemp = convertToBoolean(child.ParentNode, XmlCallNode(child, fn));
                            break;
                        case "list":
                            c = currentLevel;
                            dTemp = convertVar(xmlListNode(child), fn);
                            break;
                        case "missingvalue":
                            c = currentLevel;
                            dTemp = convertVar("missing",fn);
                            break;
                    }

                    // When c rose, the operator element itself is parsed recursively with its
                    // template; otherwise dTemp replaces this level's placeholder. For expression
                    // and selector nodes the result becomes the whole condition rather than a
                    // substitution.
                    switch (node.Name.ToLower())
                    {
                        case "leftexpression":
                            if (c > currentLevel)
                            {
                                condition = condition.Replace("{left_" + currentLevel + "}",
                                    expression(child, cTemp, c, fn));
                            }
                            else
                            {
                                condition = condition.Replace("{left_" + currentLevel + "}",
                                    dTemp);
                            }

                            break;
                        case "rightexpression":
                            if (c > currentLevel)
                            {
                                condition = condition.Replace("{right_" + currentLevel + "}",
                                    expression(child, cTemp, c, fn));
                            }
                            else
                            {
                                condition = condition.Replace("{right_" + currentLevel + "}",
                                    dTemp);
                            }

                            break;
                        case "expression":
                        case "selector":
                            if (c > currentLevel)
                            {
                                condition = expression(child, cTemp, c, fn);
                            }
                            else
                            {
                                condition = dTemp;
                            }

                            break;
                    }
                }
            }
        }

        return condition;
    }

    /// <summary>
    /// Joins the list's value children with commas after removing double quotes, apostrophes and
    /// periods and normalizing integers; for example '007' and "A.1" become 7,A1. A value whose
    /// first child has no text value contributes an empty entry, and a list with no value children
    /// yields an empty string.
    /// </summary>
    private string xmlListNode(XmlNode listNode)
    {
        var list = new List<string>();

        foreach (XmlNode node in listNode.ChildNodes)
        {
            switch (node.Name.ToLower())
            {
                case "value":
                    var val = node.FirstChild.Value != null ? node.FirstChild.Value.Replace("\"", "").Replace("'", "").Replace(".", "") : "";
                    val = string.IsNullOrEmpty(val) ? "" : int.TryParse(val, out var valList) ? valList.ToString() : val;

                    list.Add(val);
                    break;
            }
        }

        return list.Count > 0 ? string.Join(",", list) : "";
    }

    /// <summary>
    /// Parses an assign node's variable and expression children. The variable name is added to
    /// UnionParamters unless it is already there or is an array name, so assigned targets become
    /// dictionary entries. The value is built by scanning the whole assign node, and
    /// convertToBoolean leaves it unwrapped because the operand's parent is assign.
    /// </summary>
    private AssignObj assign(XmlNode assignNodes, CsFunction fn)
    {
        var obj = new AssignObj();

        if (assignNodes.ChildNodes.Count > 0)
        {
            foreach (XmlNode node in assignNodes.ChildNodes)
            {
                switch (node.Name.ToLower())
                {
                    case "variable":
                        if (!fn.UnionParamters.Contains(node.FirstChild.Value))

                            if (!fn.FunctionDictionary.ContainsKey(node.FirstChild.Value))
                                fn.UnionParamters.Add(node.FirstChild.Value);

                        
                        obj.Variable = convertVar(node.FirstChild.Value, fn, "assign");
                        break;
                    case "expression":
                        var nodeString = expression(node.ParentNode, "", 0, fn);
                            // A missingvalue expression arrives as "missing" and is stored as an
                            // empty string literal. A bare integer result such as 5 is stored
                            // quoted as "5". Anything else is kept as rendered.
                            if (nodeString.Equals("\"missing\"", StringComparison.OrdinalIgnoreCase))
                            {
                                obj.Expression = "\"\"";
                            }
                            else
                            {
                                var isNumber = int.TryParse(nodeString, out var v);

                                obj.Expression = isNumber ? "\"" + v + "\"" : nodeString;
                            }

                            break;
                }
            }
        }

        return obj;
    }

    /// <summary>
    /// Running convertVar again on an already converted variable returns it unchanged, since the
    /// variable starts with DischargeRowData. or is quoted. A null result means either part was
    /// absent, and callers then skip the action.
    /// </summary>
    private string convertAssignObjtoStr(AssignObj obj, CsFunction fn)
    {
        if (obj.Variable != null && obj.Expression != null)
            return convertVar(obj.Variable, fn) + " = " + obj.Expression;
        else
            return null;
    }

    /// <summary>
    /// A union parameter becomes DischargeRowData.Dict["name"]. An array name becomes
    /// DischargeRowData.Dict[a], the element of the foreach emitted by DoOverString, or
    /// DischargeRowData.Dict[name[i]] when assigned, using that loop's counter. Text that is
    /// already quoted, or starts with DischargeRowData. or Macros., passes through; anything else
    /// is quoted. In a macro with type put, plain names become dictionary lookups instead of being
    /// quoted.
    /// </summary>
    private string convertVar(string value, CsFunction fn, string type = "expression")
    {
        if (fn.UnionParamters.Contains(value))
            return "DischargeRowData.Dict[\"" + value + "\"]";
        if (fn.FunctionDictionary.ContainsKey(value))
        {
            if (type == "assign")
                return "DischargeRowData.Dict[" + value + "[i]]";
            return "DischargeRowData.Dict[a]";
        }

        if (fn.FunctionType.ToUpper().Equals("MACRO") && type == "put")
        {
            if ((value.StartsWith("\"") && value.EndsWith("\"")) || value.StartsWith("DischargeRowData.") || value.StartsWith("Macros."))
            {
                return value;
            }

            return "DischargeRowData.Dict[\"" + value + "\"]";
        }

        if ((value.StartsWith("\"") && value.EndsWith("\"")) || value.StartsWith("DischargeRowData.") || value.StartsWith("Macros."))
        {
            return value;
        }

        return "\"" + value + "\"";
    }

    /// <summary>
    /// Expands range notation in a keep list into individual names; items with no dash after their
    /// first character pass through unchanged. A single dash gives a numeric range, with the shared
    /// non-digit prefix taken as part1 and the numbers after it as bounds. A double dash gives a
    /// character range.
    /// </summary>
    private List<string> cleanParamters(List<string> list)
    {
        var newlist = new List<string>();
        foreach (var itm in list)
        {
            var item = itm;
            if (item == "%ADDPRDAY")
            {
                item = "PRDAY1-PRDAY&NPR.";
            }

            if (item.IndexOf("-") > 0)
            {
                var parts = new List<string>();
                char[] input, output;
                var part1 = "";
                var start = "";
                var end = "";
                // Example: DX1-DX5 compares DX1 with DX5 character by character. D and X match and
                // are not digits, so part1 is DX, start is 1 and end is 5.
                if (item.IndexOf("--") < 0)
                {
                    parts = item.Split(new[] { "-" }, System.StringSplitOptions.None).ToList();

                    input = parts[0].ToCharArray();
                    output = parts[1].ToCharArray();

                    for (var i = 0; i < input.Length; i++)
                    {
                        int cur;
                        if (input[i] == output[i] && int.TryParse(input[i].ToString(), out cur) == false)
                        {
                            part1 += input[i];
                        }
                        else
                        {
                            break;
                        }
                    }

                    start = parts[0].Replace(part1, "");
                    end = parts[1].Replace(part1, "");

                    // For these prefixes the written end is ignored, so DX1-DX5 still expands to
                    // DX1 through DX35. %ADDPRDAY becomes PRDAY1-PRDAY&NPR.: its prefix is PRDAY,
                    // and its non-numeric end is replaced by 31, giving PRDAY1 through PRDAY31.
                    switch (part1)
                    {
                        case "DX":
                        case "DXPOA":
                            end = "35";
                            break;
                        case "PR":
                        case "PRDAY":
                            end = "31";
                            break;
                    }

                    // A start beginning with 0 pads single-digit numbers: PR01-PR10 yields PR01
                    // through PR09, then PR10 on to PR31, because PR forces the end to 31.
                    var leadZero = start.ToCharArray()[0].ToString() == "0" ? true : false;
                    var iStart = int.Parse(start);
                    var iEnd = int.Parse(end);

                    for (var i = iStart; i <= iEnd; i++)
                    {
                        var istr = leadZero && i < 10 ? "0" + i : i.ToString();
                        newlist.Add(part1 + istr);
                    }
                }
                else
                {
                    // For XB--XE, part1 is XB with its trailing B characters trimmed, which leaves
                    // X. Start B and end E are then walked by character code, giving XB, XC, XD
                    // and XE.
                    parts = item.Split(new[] { "--" }, System.StringSplitOptions.None).ToList();
                    part1 = parts[0].TrimEnd(parts[0][^1]);
                    start = parts[0].Replace(part1, "");
                    end = parts[1].Replace(part1, "");

                    var startChar = (int)start[0];
                    var endChar = (int)end[0];

                    for (var i = startChar; i <= endChar; i++)
                    {
                        var istr = (char)i;
                        newlist.Add($"{part1}{istr}");
                    }
                }
                

            }
            else
            {
                newlist.Add(item);
            }
        }
        // The expanded copy is returned; the list the caller passed in keeps its original items.
        list = newlist;

        return list;
    }
    
    /// <summary>
    /// Splits an OR-joined condition into separate rules and appends one registration line per part
    /// to customFunc. Each line carries both readable clause text and the executable condition,
    /// such as inclusions.Add(new inclusion("AGE &gt;= 18", operators.compare(...)));. Each side of
    /// an || becomes its own rule.
    /// </summary>
    private List<string> convertToRule(List<string> customFunc, string original, string type)
    {
        var funcStrArray = original.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var funcStr in funcStrArray)
        {
            // Splitting on || and trimming outer parentheses can cut closing parentheses off a
            // call. (operators.isTrue(A) || operators.isTrue(B)) yields operators.isTrue(A with
            // one bracket left open, so one ) is appended back; the same happens to the B side.
            var funcStr2 = funcStr.Trim().TrimStart('(').TrimEnd(')');
            var open = 0;
            foreach (var c in funcStr2)
            {
                if (c == '(') open++;
                if (c == ')') open--;
            }

            while (open > 0)
            {
                funcStr2 += ")";
                open--;
            }

            var ruleClause = convertToClause(funcStr2);
            var assignValue = "";
            switch (type)
            {
                case "global":
                    assignValue = "globals.Add(new globalRule(" + ruleClause + ", " + funcStr2 + "));";
                    break;
                case "inclusion":
                    assignValue = "inclusions.Add(new inclusion(" + ruleClause + ", " + funcStr2 + "));";
                    break;
                case "exclusion":
                    assignValue = "exclusions.Add(new exclusion(" + ruleClause + ", " + funcStr2 + "));";
                    break;
                case "flag":
                    assignValue = "flags.Add(new flag(" + ruleClause + ", " + funcStr2 + "));";
                    break;
            }

            customFunc.Add("            " + assignValue);
        }

        return customFunc;
    }

    /// <summary>
    /// A condition containing &amp;&amp; is split into clauses, each converted to text and stripped
    /// of its quotes, then rejoined with AND inside one quoted string, such as "A &gt; 0 AND AGE
    /// &gt;= 18".
    /// </summary>
    private string convertToClause(string func)
    {
        if (func.Contains("&&"))
        {
            var clauseArray = func.Split(new[] { "&&" }, StringSplitOptions.RemoveEmptyEntries);
            var newClause = new List<string>();
            foreach (var str in clauseArray)
            {
                var newStr = convertToClauseString(str.Trim()).Trim('"');
                newClause.Add(newStr);
            }

            func = "\"" + string.Join(" AND ", newClause) + "\"";
        }
        else
        {
            func = convertToClauseString(func);
        }
        
        return func;
    }

    /// <summary>
    /// Turns one operators call into readable text by reading its quoted literals in order with a
    /// regex. compare(DischargeRowData.Dict["AGE"], "18", "ge") yields AGE, 18 and ge, and becomes
    /// "AGE &gt;= 18". A list call whose literals are DX1, A,B and in becomes "DX1 in (A,B)".
    /// Anything not starting with isTrue, list or compare gives an empty result.
    /// </summary>
    private string convertToClauseString(string func)
    {
        var result = "";
        var operand = "";
        // The "func" here is a single clause; && and || parts have already been split off by the caller.
        if (func.StartsWith("operators."))
        {
            func = func.Substring(10);
        }
        if (func.StartsWith("isTrue"))
        {
            // The first quoted literal is the operand. isTrue on a plain value becomes "X > 0",
            // while a call containing Macro is described by the first matching macro name in the
            // checks below and that literal.
            operand = Regex.Matches(func, "\"([^\"]*)\"")[0].Value.Trim('"');
            if (func.Contains("Macro"))
            {
                var type = "";
                if (func.Contains("MDX1"))
                {
                    type = "Primary Diagnosis above matches a Diagnosis";
                }
                else if (func.Contains("MDX2"))
                {
                    type = "Secondary Diagnosis above matches a Diagnosis";
                }
                else if (func.Contains("MDX2Q2"))
                {
                    type = "Secondary DX that is POA";
                }
                else if (func.Contains("MDX"))
                {
                    type = "Any Diagnosis above matches a Diagnosis";
                }
                else if (func.Contains("MPR"))
                {
                    type = "Any Procedure above matches a Procedure";
                }
                result = "\"" + type + " in set " + operand + "\"";
            }
            else
            {
                result = "\"" + operand + " > 0\"";
            }
            
        }
        else if (func.StartsWith("list"))
        {
            var arr = Regex.Matches(func, "\"([^\"]*)\"");
            result = arr[0].Value.TrimEnd('"') + " " + arr[2].Value.Trim('"') + " (" + arr[1].Value.Trim('"') + ")\"";
        }
        else if (func.StartsWith("compare"))
        {
            var arr = Regex.Matches(func, "\"([^\"]*)\"");
            var op = arr[2].Value.Trim('"');
            switch (op.ToLower())
            {
                case "lt":
                    op = " < ";
                    break;
                case "le":
                    op = " <= ";
                    break;
                case "gt":
                    op = " > ";
                    break;
                case "ge":
                    op = " >= ";
                    break;
                case "eq":
                    op = " == ";
                    break;
            }
            
            result = arr[0].Value.TrimEnd('"') + op + arr[1].Value.Trim('"') + "\"";
        }

        return result;
    }

    /// <summary>
    /// Renders an IfStatementObj as indented C# lines appended to customFunc. It writes the if or
    /// else-if header with the condition, then a braced body of string actions each ending in a
    /// semicolon, with nested ifs rendered recursively. ElseIf entries follow as else-if chains,
    /// then a braced else block. A macro condition with no action list gets return "1" as its body.
    /// </summary>
    private List<string> ifStatementString(IfStatementObj ifObj, List<string> customFunc, CsFunction fn, string type = "if")
    {
        var hasDeleted = false;
        var deleteStr = "DELETE = \"1\"";
        customFunc.Add(string.Format("\t\t\t{0}if({1})", (type == "elseif" ? "else " : ""), ifObj.Condition));
        customFunc.Add("\t\t\t{");
        if (ifObj.Action is {Count: > 0})
        {
            for (var i = 0; i < ifObj.Action.Count; ++i)
            {
                var val = ifObj.Action[i];

                // Actions are told apart by runtime type name: strings are emitted as statements,
                // IfStatementObj values recurse, and other types are skipped.
                switch (val.GetType().Name.ToLower())
                {
                    case "string":
                        if (val.ToString().IndexOf(deleteStr) >= 0)
                            hasDeleted = true;

                        customFunc.Add(string.Format("\t\t\t\t{0};", val.ToString()));
                        break;

                    case "ifstatementobj":
                        customFunc = ifStatementString((IfStatementObj)val, customFunc, fn);
                        break;
                }
            }
        }

        if (ifObj.Action is null && fn.FunctionType.ToUpper().Equals("MACRO"))
        {
            customFunc.Add("\t\t\t\treturn \"1\";");
        }

        customFunc.Add("\t\t\t}");

        
        if (ifObj.ElseIf is { Count: > 0 })
        {
            for (var i = 0; i < ifObj.ElseIf.Count; ++i)
            {
                var val = ifObj.ElseIf[i];
                switch (val.GetType().Name.ToLower())
                {
                    case "ifstatementobj":
                        customFunc = ifStatementString((IfStatementObj)val, customFunc, fn, "elseif");
                        break;
                }
            }
        }
        if (ifObj.Else is { Count: > 0 })
        {
            customFunc.Add("\t\t\telse{");

            for (var i = 0; i < ifObj.Else.Count; ++i)
            {
                var val = ifObj.Else[i];
                switch (val.GetType().Name.ToLower())
                {
                    case "string":
                        customFunc.Add(string.Format("\t\t\t\t{0};", val.ToString()));
                        break;

                    case "ifstatementobj":
                        customFunc = ifStatementString((IfStatementObj)val, customFunc, fn);
                        break;
                }
            }

            customFunc.Add("\t\t\t}");
        }

        return customFunc;
    }

    /// <summary>
    /// Parses a select node that has a checks child. With a selector attribute it becomes a switch
    /// on the converted selector, and each when's text selector is used as a case label. Without
    /// one it becomes an if chain whose when selectors are built by expression. Only assign actions
    /// are converted; any other action leaves Action null.
    /// </summary>
    private SwitchObj selectObj(XmlNode node, CsFunction fn)
    {
        var obj = new SwitchObj();

        if (node.SelectNodes("checks").Count > 0)
        {
            if (node.Attributes["selector"] != null)
            {
                obj.SwitchType = "switch";
                obj.Value = convertVar(node.Attributes["selector"].Value, fn);
                
            }
            else
            {
                obj.SwitchType = "if";
                obj.Value = null;
            }
            
            obj.When = new List<SelectorObj>();
            obj.Otherwise = new List<SelectorObj>();

            foreach (XmlNode checkNode in node.SelectSingleNode("checks").ChildNodes)
            {
                var selector = new SelectorObj();
                switch (checkNode.Name.ToLower())
                {
                    case "when":
                        // A when whose selector starts with text keeps that text raw; otherwise
                        // expression scans the when node, and its selector child yields the
                        // condition.
                        var isText = checkNode.SelectSingleNode("selector").FirstChild.NodeType == XmlNodeType.Text;
                        if (isText)
                        {
                            selector.Selector =
                                checkNode.SelectSingleNode("selector").FirstChild.Value;
                        }
                        else
                        {
                            selector.Selector =
                                expression(checkNode, "", 0, fn);

                        }

                        // Only the first child of the action node is examined.
                        switch (checkNode.SelectSingleNode("action").FirstChild.Name.ToLower())
                        {
                            case "assign":
                                selector.Action = convertAssignObjtoStr(
                                    assign(checkNode.SelectSingleNode("action").FirstChild, fn), fn);
                                break;
                        }

                        obj.When.Add(selector);
                        break;
                    case "otherwise":
                        selector.Selector = null;
                        // otherwise reads its first child directly, without an action wrapper.
                        switch (checkNode.FirstChild.Name.ToLower())
                        {
                            case "assign":
                                selector.Action =
                                    convertAssignObjtoStr(assign(checkNode.FirstChild, fn), fn);
                                break;
                        }

                        obj.Otherwise.Add(selector);
                        break;
                }
            }
        }

        return obj;
    }

    /// <summary>
    /// Renders a SwitchObj. The switch form quotes every selector as a string case label and maps
    /// each otherwise entry to default. The if form emits if for the first when, else if for the
    /// rest and else for otherwise entries. A SwitchObj without a SwitchType, as selectObj leaves
    /// it when no checks exist, adds nothing.
    /// </summary>
    private List<string> SelectObjString(SwitchObj obj, List<string> customFunc)
    {
        if (obj != null && obj.SwitchType != null)
        {
            if (obj.SwitchType == "switch")
            {
                customFunc.Add("\t\t\tswitch(" + obj.Value + ")");
                customFunc.Add("\t\t\t{");
                foreach (SelectorObj when in obj.When)
                {
                    customFunc.Add("\t\t\t    case \"" + when.Selector + "\":");
                    customFunc.Add("\t\t\t        " + when.Action + ";");
                    customFunc.Add("\t\t\t        break;");
                }

                foreach (SelectorObj otherwise in obj.Otherwise)
                {
                    customFunc.Add("\t\t\t    default:");
                    customFunc.Add("\t\t\t        " + otherwise.Action + ";");
                    customFunc.Add("\t\t\t        break;");
                }

                customFunc.Add("\t\t\t}");
            }

            else if(obj.SwitchType == "if")
            {
                var j = 0;

                foreach (SelectorObj when in obj.When)
                {
                    var ifString = j == 0 ? "if" : "else if";
                    customFunc.Add("\t\t\t"+$"{ifString}({when.Selector})");
                    customFunc.Add("\t\t\t{");
                    customFunc.Add("\t\t\t    " + when.Action + ";");
                    customFunc.Add("\t\t\t}");
                    j++;
                }

                foreach (SelectorObj otherwise in obj.Otherwise)
                {
                    customFunc.Add("\t\t\telse");
                    customFunc.Add("\t\t\t{");
                    customFunc.Add("\t\t\t    " + otherwise.Action + ";");
                    customFunc.Add("\t\t\t}");
                }
            }

        }

        return customFunc;
    }

    /// <summary>
    /// node is the operand element, and its parent decides the form. Under a comparison, in, notin
    /// or assign the value stays raw. Elsewhere, such as under and, under or, or directly under
    /// expression, it is wrapped as operators.isTrue(value) to make it a boolean.
    /// </summary>
    private string convertToBoolean(XmlNode node, string value)
    {
        var primary = new List<string>
        {
            "lt", "le", "gt", "eq", "ge", "in", "notin", "assign"
        };

        return primary.Contains(node.ParentNode.Name.ToLower()) ? value : "operators.isTrue(" + value + ")";
    }

    /// <summary>
    /// Registers an array under its name attribute with the distinct text items that start with
    /// that name, in order. For example, array DX with items DX1, DX2, DX1 and PR1 stores [DX1,
    /// DX2]. The first registration of a name wins, and once it is registered convertVar renders
    /// the name as an array element reference.
    /// </summary>
    private CsFunction GetArray(XmlNode node, CsFunction fn)
    {
        if (node.Attributes["name"] is { Value: { } })
        {
            var arrSelection = new List<string>();

            foreach (XmlNode item in node.SelectNodes("item")!)
            {
                if (item.FirstChild.NodeType != XmlNodeType.Text) continue;
                var rowNodeName = item.FirstChild.Value;
                if (!arrSelection.Contains(rowNodeName) &&
                    rowNodeName.StartsWith(node.Attributes["name"].Value))
                    arrSelection.Add(rowNodeName);
            }

            if (!fn.FunctionDictionary.ContainsKey(node.Attributes["name"].Value))
            {
                fn.FunctionDictionary.Add(node.Attributes["name"].Value, arrSelection);
            }
        }

        return fn;
    }

    /// <summary>
    /// A doOver with an iterator attribute keeps only its if children as statements; without the
    /// attribute the object stays empty and DoOverString emits nothing.
    /// </summary>
    private DoOverObj DoOver(XmlNode node, CsFunction fn)
    {
        var obj = new DoOverObj();

        if (node.Attributes["iterator"] != null)
        {
            obj.DoIterator = node.Attributes["iterator"].Value;

            obj.Statement = new List<object>();

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element) continue;
                switch (childNode.Name.ToLower())
                {
                    case "if":
                        obj.Statement.Add(IfStatement(childNode, fn));
                        break;
                }
            }
        }

        return obj;
    }

    /// <summary>
    /// Emits a foreach over the iterator expression inside an extra block that declares the counter
    /// i, so the a and i names that convertVar produces for array references resolve in the body. i
    /// is incremented after each element's statements, and the closing }} ends both the loop and
    /// the block.
    /// </summary>
    private List<string> DoOverString(DoOverObj obj, List<string> customFunc, CsFunction fn)
    {
        if (!string.IsNullOrEmpty(obj.DoIterator) && obj.Statement.Count > 0)
        {
            customFunc.Add("\t\t\t{ int i=0;");
            customFunc.Add("\t\t\tforeach (var a in " + obj.DoIterator + ")");
            customFunc.Add("\t\t\t{");
            foreach (object stmt in obj.Statement)
            {
                switch (stmt.GetType().Name.ToLower())
                {
                    case "ifstatementobj":
                        customFunc = ifStatementString((IfStatementObj)stmt, customFunc, fn);
                        break;
                }
            }

            customFunc.Add("\t\t\t    i++;");
            customFunc.Add("\t\t\t}}");
        }

        return customFunc;
    }

    /// <summary>
    /// A do node with an iterator also needs start and to attributes; ampersands and periods are
    /// stripped from to, so &amp;NPR. becomes NPR. Besides if children, an expression child turns
    /// the whole do node into one if statement via IfStatement.
    /// </summary>
    private DoObj DoLoop(XmlNode node, CsFunction fn)
    {
        var obj = new DoObj();

        if (node.Attributes["iterator"] != null)
        {
            obj.DoIterator = node.Attributes["iterator"].Value;
            obj.Start = node.Attributes["start"].Value;
            obj.End = node.Attributes["to"].Value.Replace("&", "").Replace(".", "");

            obj.Statement = new List<object>();

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element) continue;
                switch (childNode.Name.ToLower())
                {
                    case "if":
                        obj.Statement.Add(IfStatement(childNode, fn));
                        break;
                    case "expression":
                        obj.Statement.Add(IfStatement(childNode.ParentNode, fn));
                        break;
                }
            }
        }

        return obj;
    }

    /// <summary>
    /// Emits a counting for loop from start to end inclusive. After each if statement is rendered,
    /// ReplaceIteratorString runs over every line accumulated in customFunc so far, not only the
    /// new ones, rewriting &amp;iterator references into formatted dictionary keys.
    /// </summary>
    private List<string> DoLoopString(DoObj obj, List<string> customFunc, CsFunction fn)
    {
        if (!string.IsNullOrEmpty(obj.DoIterator) && obj.Statement.Count > 0)
        {
            customFunc.Add(
                $"for (int {obj.DoIterator}= {obj.Start}; {obj.DoIterator} <= {obj.End}; {obj.DoIterator}++)");
            customFunc.Add("{");
            foreach (object stmt in obj.Statement)
            {
                switch (stmt.GetType().Name.ToLower())
                {
                    case "ifstatementobj":
                        customFunc = ReplaceIteratorString(obj.DoIterator,
                            ifStatementString((IfStatementObj)stmt, customFunc, fn), fn);
                        break;
                }
            }

            customFunc.Add("}");
        }

        return customFunc;
    }


    /// <summary>
    /// Finds quoted literals in each line with a regex that allows backslash escapes, and rewrites
    /// each literal containing &amp; plus the iterator. With iterator n, "DX&amp;n" becomes
    /// string.Format("DX{0}",n). When the 22 characters before the literal are not
    /// DischargeRowData.Dict[, the result is wrapped in DischargeRowData.Dict[...] so it still
    /// reads the row value. Text after the &amp; in the literal is dropped.
    /// </summary>
    private List<string> ReplaceIteratorString(string iterator, List<string> customFunc, CsFunction fn)
    {
        var dictString = "([\"'])(\\\\?.)*?\\1";
        var dictReplace = new Dictionary<string, string>();
        for (var i = 0; i < customFunc.Count; ++i)
        {
            dictReplace.Clear();
            var matchCollection = Regex.Matches(customFunc[i], dictString);
            var tempStr = customFunc[i];

            foreach (Match match in matchCollection)
            {
                if (match.Value.IndexOf("&" + iterator) < 0) continue;
                // 22 is the length of the indexer prefix checked below; a literal starting within
                // the first 22 characters of a line skips the check and gets no wrapper.
                var idx = 22; // DischargeRowData.Dict[
                var s = match.Index - 22;
                var forStringItr = match.Value.Split('&')[0].Replace("\"", "");
                var oldVal = $"string.Format(\"{forStringItr}{{0}}\",{iterator})";
                var newVal = match.Value.Replace(match.Value, oldVal);
                if (s >= 0)
                {
                    if (!customFunc[i].Substring(s, idx).ToLower().Equals("dischargerowdata.dict["))
                    {
                        oldVal = $"DischargeRowData.Dict[string.Format(\"{forStringItr}{{0}}\",{iterator})]";
                        newVal = match.Value.Replace(match.Value, oldVal);
                    }
                }

                tempStr = tempStr.Replace(match.Value, newVal);
            }

            customFunc[i] = tempStr;
        }

        return customFunc;
    }

    /// <summary>
    /// Unquotes macro argument names: for args x and y, every "x" and "y" in the lines becomes the
    /// bare identifier x or y. A repeated arg is added to the replacement map once.
    /// </summary>
    private List<string> ReplaceMacroArgsString(List<string> customFunc, CsFunction fn)
    {
        var dictReplaceArgs = new Dictionary<string, string>();
        if (fn.Args.Count > 0)
        {
            for (var i = 0; i < fn.Args.Count; i++)
            {
                var key = "\"" + fn.Args[i] + "\"";
                if (!dictReplaceArgs.ContainsKey(key)) dictReplaceArgs.Add(key, fn.Args[i]);
            }
        }

        if (dictReplaceArgs.Count > 0)
        {
            for (var i = 0; i < customFunc.Count; i++)
            {
                foreach (var kvp in dictReplaceArgs)
                {
                    customFunc[i] = customFunc[i].Replace(kvp.Key, kvp.Value);
                }
            }
        }

        return customFunc;
    }

    /// <summary>
    /// Emits one if (curIndicator == "category") block per _rules key, holding the inclusion,
    /// exclusion and flag registration lines from convertToRule in that order. A category without
    /// rules still gets an empty block.
    /// </summary>
    private List<string> IndicatorRulesString(List<string> customFunc, CsFunction fn)
    {
        foreach (var r in _rules.Keys)
        {
            customFunc.Add("        " + "if (curIndicator == \"" + r + "\")");
            customFunc.Add("        " + "{");

            foreach (var IN in _rules[r]["inclusion"])
            {
                customFunc = convertToRule(customFunc, IN, "inclusion");
            }

            foreach (var Ex in _rules[r]["exclusion"])
            {
                customFunc = convertToRule(customFunc, Ex, "exclusion");
            }

            foreach (var Fl in _rules[r]["flag"])
            {
                customFunc = convertToRule(customFunc, Fl, "flag");
            }

            customFunc.Add("        " + "}");
        }

        return customFunc;
    }

    /// <summary>
    /// Renders a call element as Macros.&lt;Name&gt;(args), dropping a leading % from the name, so
    /// %SUBSTR becomes Macros.SUBSTR. Arguments come in order from the text and nested call
    /// children of each arg. Text has leading $ and trailing . trimmed, so $CHAR. becomes CHAR, and
    /// a nested call's Macros. result passes through convertVar unchanged. The first argument is
    /// converted with the call name as convertVar's type, which matters only for calls named put or
    /// assign.
    /// </summary>
    private string XmlCallNode(XmlNode callNode, CsFunction fn)
    {
        var name = callNode.Attributes["Name"] != null ? callNode.Attributes["Name"].Value : "";
        var args = new List<string>();
        string macronName;
        string args2;

        foreach (XmlNode node in callNode.ChildNodes)
        {
            switch (node.Name.ToLower())
            {
                case "args":
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        switch (childNode.Name.ToLower())
                        {
                            case "arg":
                                foreach (XmlNode childNode1 in childNode.ChildNodes)
                                {
                                    if (childNode1.NodeType == XmlNodeType.Text)
                                    {
                                        args.Add(childNode1.Value);
                                    }
                                    else
                                    {
                                        switch (childNode1.Name.ToLower())
                                        {
                                            case "call":
                                                args.Add(XmlCallNode(childNode1, fn));
                                                break;
                                        }
                                    }
                                }

                                break;
                        }
                    }

                    break;
            }
        }

        args2 = "";

        for (var i = 0; i < args.Count; i++)
        {
            if (i == 0)
                args2 = convertVar(args[i].TrimStart('$').TrimEnd('.'), fn, name);
            else
                args2 += ", " + convertVar(args[i].TrimStart('$').TrimEnd('.'), fn);
        }
        
        if (name.StartsWith("%")) macronName = $"Macros.{name.TrimStart('%')}({args2})";
        else macronName = $"Macros.{name}({args2})";

        return macronName;
    }
}
