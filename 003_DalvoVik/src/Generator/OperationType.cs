namespace DalvoVik.Generator
{
    /// <summary>
    /// Actions that the plug-in generators answer to (GeneratorAttribute's action).
    /// </summary>
    public enum OperationType { generate, riskadjust, observe, composite, casedetail }
}
