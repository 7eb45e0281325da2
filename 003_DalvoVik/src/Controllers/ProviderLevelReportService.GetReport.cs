/*
 * Reads page number, page size and an optional filter from the "ProviderLevelReport" object of a
 * JSON POST body, builds a ReportFilter, and returns what _reportGenerator.GetReportView produces
 * inside a 200 response.
 */
using DalvoVik.Attributes;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetReport([FromBody] dynamic postParams)
        {
            var ViewDataParams = postParams["ProviderLevelReport"];
            var currentPage = 1;
            // Each value is turned into text before parsing, so a JSON number 3 and a string "3"
            // both give page 3, while "abc" keeps the default of 1.
            if ((bool)(ViewDataParams["CurrentPage"] != null) && int.TryParse((string)ViewDataParams["CurrentPage"].ToString(), out var parseCurrentPage)) { currentPage = parseCurrentPage; }

            var rowsPerPage = 20;
            if ((bool)(ViewDataParams["RowsPerPage"] != null) && int.TryParse((string)ViewDataParams["RowsPerPage"].ToString(), out var parseRowsPerPage)) { rowsPerPage = parseRowsPerPage; }

            ReportFilter filter;
            if (ViewDataParams["Filter"] != null)
            {
                var filterDictionary = ((JToken)ViewDataParams["Filter"]).ToObject<Dictionary<string, object>>();
                // Type is read with the dictionary indexer, so a Filter object without a Type key
                // throws instead of falling back.
                filter = new ReportFilter()
                {
                    Type = (string)filterDictionary["Type"]
                };

                if (filterDictionary.Keys.Contains("Module")) { 
                    filter.Module = (string)filterDictionary["Module"];
                }

                if (filterDictionary.Keys.Contains("IndicatorNumber"))
                {
                    filter.IndicatorNumber = (string)filterDictionary["IndicatorNumber"];
                }

                if (filterDictionary.Keys.Contains("HospitalID"))
                {
                    filter.HospitalID = (string)filterDictionary["HospitalID"];
                }

                if (filterDictionary.Keys.Contains("stratNo"))
                {
                    // Json.NET stores whole JSON numbers as boxed long, so the value must be
                    // unboxed as long before narrowing to int.
                    filter.StratNo = (int)(long)filterDictionary["stratNo"];
                }
            }
            else
            {
                // With no Filter, only Type is set, to "none".
                filter = new ReportFilter()
                {
                    Type = "none"
                };
            }
            

            return Ok(_reportGenerator.GetReportView(currentPage, rowsPerPage, filter));
        }
    }



}
