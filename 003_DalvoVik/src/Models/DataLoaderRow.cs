/*
 * Holds one input row's number and raw string values, and lets code mark the row aborted and
 * notify Aborted subscribers.
 */
namespace DalvoVik.Models
{
  public class DataLoaderRow
  {
    public DataLoaderRow(int row_number, string[] values)
    {
      this.RowNumber = row_number;
      this.Values = values;
      this.NumberOfValues = values.Length;
      this.finalValues = new Dictionary<int, object>();
      this.IsAborted = false;
    }

    public int RowNumber { get; }

    public readonly string[] Values;

    private readonly Dictionary<int, object> finalValues;

    public bool IsAborted;

    public int NumberOfValues { get; }

    public event EventHandler? Aborted;

    /// <summary>
    /// Raises Aborted only on the first call; setting the public IsAborted field directly skips the
    /// event.
    /// </summary>
    public void Abort()
    {
      if (IsAborted)
        return;
      IsAborted = true;
      this.Aborted?.Invoke(this, EventArgs.Empty);
    }
  }
}
