/*
 * Performance limits: a maximum row count to check and three query timeout values.
 */
namespace DalvoVik.Models
{

    public class PerformanceOptions : QIBase
    {
        public int MaxRowsCheck { get; set; }
        public int IndicatorFlagQueryTimeout { get; set; }
        public int ShortQueryTimeout { get; set; }
        public int LogQueryTimeout { get; set; }
    }


}
