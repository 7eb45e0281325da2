/*
 * Exposes two provider API actions: one passes a posted template definition to the report
 * generator with the current user's name and directory, and the other returns a fixed indicator
 * list.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using DalvoVik.Attributes;
using DalvoVik.Business;


namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        #region TemplateController

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult CreateTemplate([FromBody] dynamic postParams)
        {
            // This success payload is returned even when the body is null or has no name and
            // nothing is created.
            JObject result = JObject.Parse("{\"result\":true,\"resultData\":\"\"}");

            if (postParams != null)
            {
                var tempName = postParams["tempName"];
                string strTempName = (tempName != null) ? tempName : null;

                var tempDesc = postParams["tempDesc"];
                // Missing description and overwrite values default to empty and false, so only the
                // name decides whether creation runs.
                string strTempDesc = (tempDesc != null) ? tempDesc : "";

                var isOverwrite = postParams["isOverwrite"];
                bool boolIsOverwrite = (isOverwrite != null) ? isOverwrite : false;

                var stratifiers = postParams["stratifiers"];
                // A stratifiers value that is present but not a JSON array fails this cast.
                JArray jarrayStrats = (stratifiers != null) ? (JArray)stratifiers : null;

                if (strTempName != null)
                {
                    _reportGenerator.CreateTemplate(Target.Provider, strTempName, strTempDesc, boolIsOverwrite, jarrayStrats, Global.FileUploadDataType, User.GetUserName(), User.GetUserDir());
                }
            }

            return Ok(result);
        }
   
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public dynamic GetCompositeIndicatorList()
        {
            // The list is hard-coded with one entry, so callers always get exactly one indicator.
            var list = "[{\"shortName\":\"PSI Comp\",\"name\":\"PSI90: Patient Safety for Selected Indicators\"}]";
            var arrLabel = JArray.Parse(list);
            return Ok(arrLabel);
        }

        #endregion TemplateController

    }
}
