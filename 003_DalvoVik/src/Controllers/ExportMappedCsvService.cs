/*
 * Serves two POST endpoints with fixed replies that read no request data.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Cors;
using DalvoVik.Attributes;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    public class ExportMappedCsvService : Controller
    {
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult ExportCsv([FromBody] object postParams)
        {

            // The posted body is not read; the reply is always true.
            return Ok(true);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult ExportCsvStatus()
        {
            // A caller polling this always sees an idle export at 1 percent with no message.
            return Ok(new { percentProcessedInt = 1, ExportProcessRunning = false, ExportProcessMessage = "" });
        }
    }
}
