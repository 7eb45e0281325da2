/*
 * Handles a POST that returns a paged provider composite report as JSON. It reads page, rows per
 * page and report type from the body, using defaults where they are missing, then loads the
 * current data version's options and takes the provider stratifier IDs from them. _compositeReport
 * first builds composite data from one CSV, then renders a page view using another CSV, and that
 * string is returned as a parsed JSON object.
 */
using System;
using System.IO;
using DalvoVik.Models;
using DalvoVik.Business;
using DalvoVik.Attributes;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Logging;

namespace DalvoVik.Controllers{
	public partial class ProviderLevelReportService : Controller
	{
		[DalvoVikAPI]
		[HttpPost("[action]")]
		public IActionResult GetCompositeReport([FromBody]dynamic postParams)
		{
			string outputDirectoryPath = _sessionconfig.OutputFolderPath;
			string filePath = Path.Combine(outputDirectoryPath, string.Format("{0}_ProvRA.csv", "PSI"));

			// A missing body or reportType falls back to "all".
			string reportType = postParams!=null && postParams["reportType"]!=null ? postParams["reportType"].ToString() : "all";			
			int getPageNumber;
			int rowsPerPage;
			// A page that is absent or not an integer, such as "abc", becomes 1.
			if(postParams!=null  && postParams["page"]!=null && Int32.TryParse(postParams["page"].ToString(),out getPageNumber))
			{
				getPageNumber = Int32.Parse(postParams["page"].ToString());
			}
			else
			{
				getPageNumber = 1;
			}
			// rowPerPage defaults to 20 on the same terms.
			if(postParams!=null  && postParams["rowPerPage"]!=null && Int32.TryParse(postParams["rowPerPage"].ToString(),out rowsPerPage))
			{
				rowsPerPage = Int32.Parse(postParams["rowPerPage"].ToString());
			}		
			else
			{
				rowsPerPage = 20;
			}

			// target is fixed to Provider, so the provider branch below is the one taken.
			Target target=Target.Provider;
			string latestDataVersionKey = "version_" + _sessionconfig.GetConfigValue("Current Data Version");
			string qiOptionsJsonString =_qiOptionsRepository.GetByNameFileLevel(latestDataVersionKey,Global)?.Value;
			VersionController VersionControllerJson  = JsonConvert.DeserializeObject<VersionController>(qiOptionsJsonString); 		
			string selectedStratifierIds = target == Target.Provider ? string.Join(",", VersionControllerJson.ReportSelection.ProviderReportSelection.SelectedStratifierIDs) : string.Join(",", VersionControllerJson.ReportSelection.AreaReportSelection.SelectedStratifierIDs);
			string combPath = Path.Combine(outputDirectoryPath,string.Format("{0}_Provider_Composite.csv", "PSI"));
			_compositeReport.GetCompositeData(filePath,selectedStratifierIds);
			string resultData = _compositeReport.GetCompositeReportView(VersionControllerJson, combPath,getPageNumber,rowsPerPage,reportType,selectedStratifierIds);
			// JObject.Parse throws unless resultData is a JSON object.
			return Ok(Newtonsoft.Json.Linq.JObject.Parse(resultData));
		}
		
	}
}
