/*
 * Internal text summaries of an import check: first row, min and max, most frequent values and
 * variable count.
 */
namespace DalvoVik.Models
{
  internal class ImportReadabilityStatsModel : QIBase
  {
    public string FirstRow { get; set; }
    public string MinMax { get; set; }
    public string MostFrequent { get; set; }
    public string VarCountMessage { get; set; }
  }
}
