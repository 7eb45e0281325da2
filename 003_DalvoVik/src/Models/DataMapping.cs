/*
 * Describes how input file columns pair with QI variables: each input column names its target
 * variable, and each QI variable points back to the column matched to it.
 */
namespace DalvoVik.Models
{
  public class DataMappingInputColumn
  {
    public int ColumnNumber { get; set; }
    public string ColumnName { get; set; }
    public string QiVariableName { get; set; }
    public bool IsRequired { get; set; }
    public string PairedNullCheck { get; set; }
  }

  public class DataMappingQiVariable
  {
    public string Name { get; set; }
    public DataMappingInputColumn MatchedInputVariable { get; set; }
    public bool Required { get; set; } = false;
    public bool Recommended { get; set; } = false;
    public string Description { get; set; }
  }
}
