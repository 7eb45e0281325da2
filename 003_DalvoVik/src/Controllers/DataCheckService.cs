/*
 * Serves data-check results and the input file's record count over HTTP GET for the caller's
 * session. Each private property looks up its object from the injected provider under the current
 * session id, so work done earlier in that session is what gets reported. GetReport picks between
 * two error sources based on a session setting, and both are read at the current validation pass
 * with all warnings shown.
 */
using DalvoVik.Business;
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Models;
using System.Collections.Generic;
using DalvoVik.Helpers;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// This controller will provide all the related opereations on data check reports
    /// </summary>
    [DalvoVikService]
    [Route("api/[controller]")]
    public class DataCheckService : Controller
    {
        
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        
        /// <summary>
        /// Read from the current Request on every access, so the properties below only work while a
        /// request is being handled.
        /// </summary>
        private string sessionId
        {
            get { return DalvoVik.Helpers.HttpRequestHelper.GetDalvoVikSessionId(Request); }
        }
        
        private DataCheck _dataCheck
        {
            get { return _qualanixServiceProvider.GetOrSet<DataCheck>(sessionId); }
        }
        
        private DataLoaderProcess _dataLoaderProcess
        {
            get { return _qualanixServiceProvider.GetOrSet<DataLoaderProcess>(sessionId); }
        }
        private SessionConfig _sessionconfig
        {
            get { return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId); }
        }

        private Global Global
        {
            get { return _qualanixServiceProvider.GetOrSet<Global>(sessionId); }
        }

        /// <summary>
        /// Constructor of the controller to inject QUALANIXServiceProvider into it
        /// </summary>
        /// <param name="qualanixServiceProvider"></param> 
        public DataCheckService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Get data check report
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        #pragma warning disable 1591
        public ActionResult<List<DataErrorItem>> GetReport()
        #pragma warning restore 1591
        {
            // A null value for this setting means the report comes from the DataCheck object; any
            // non-null value switches to the data loader's error list.
            if(_sessionconfig.GetConfigValue("Data Column Errors Prepare XWalk") == null){
                return Ok(_dataCheck.GetReport(Global.DataValidationPass, WarningLevelsToDisplay.AllWarnings));
            }else{
                return Ok(_dataLoaderProcess.GetErrors(Global.DataValidationPass,WarningLevelsToDisplay.AllWarnings));
            }
            
        }
        /// <summary>
        /// Get total record count of the input file
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]

        public object GetTotalRecordInputFile(){
            // Returned as object, so the response body carries whatever type the Global field
            // holds.
            return Global.totalFileRecords;
        }
    }
}
