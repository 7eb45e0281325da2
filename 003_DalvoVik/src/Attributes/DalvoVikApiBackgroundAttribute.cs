using System;

namespace DalvoVik.Attributes
{
    /// <summary>
    /// Names the background operations whose progress a caller can poll, in the form
    /// Controller/Class/Operation.
    /// </summary>
    public class DalvoVikApiBackgroundAttribute : Attribute
    {
        /// <summary>
        /// Backround api name
        /// Sample: ManageAggregatedData/AreaReportAggregate/GenerateExcel
        /// Fully-qualified call: Controller/Class/Operation
        /// </summary>
        public string ProgressAPI;

        /// <summary>
        /// Backround api name
        /// Sample: ManageAggregatedData/AreaReportAggregate/GenerateExcel
        /// Fully-qualified call: Controller/Class/Operation
        /// </summary>
        public string ProgressAPI2;

    }

    /// <summary>
    /// Names the members of the returned object that are read for the progress percentage and the
    /// error flag.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    class DalvoVikApiProgressStatusAttribute : Attribute
    {
        /// <summary>
        /// It will be set to Global.ProgressPercentage property
        /// </summary>
        public string PercentProcessed = "PercentProcessed";

        /// <summary>
        /// Checks the return object has error property and reads the value,
        /// If value is true then it will be written in the selection log
        /// MANDATORY, If any argument has no error, return a string 'no-error'
        /// </summary>
        public string hasError = "hasError";
    }
}
