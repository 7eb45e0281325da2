/*
 * Pages the session log to the client as HTML and exports it to a file. Global is looked up per
 * request from the service provider by session id. GetLoggerHtml hands back the next page index
 * until it reaches the last page or gets empty HTML. SaveSessionLog passes the work to
 * Business.Logger. SaveSessionLogReact writes into the user's download folder and refuses any
 * target path that resolves outside that folder.
 */
#nullable disable
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Helpers;
using DalvoVik.Repositories;
using System;
using System.Linq;
using System.IO;

namespace DalvoVik.Controllers
{

	[Route("api/[controller]")]
	[DalvoVikService]
	public class SessionLogService : Controller
	{
		private readonly IAHRQServiceProvider _qualanixServiceProvider;
		private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
		private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
		private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);

		public SessionLogService(IAHRQServiceProvider qualanixServiceProvider)
		{
			_qualanixServiceProvider = qualanixServiceProvider;
		}

		[DalvoVikAPI(SkipRecording = true)]
		[HttpGet("[action]")]
		public IActionResult GetLoggerHtml(string strIndex)
		{
			// A missing or unparsable index becomes 0, so the first call can leave it out.
			int.TryParse(strIndex, out int intIndex);
			var logHtml = Business.Logger.GetSessionLogHtml(intIndex, Global, Global.SessionLogFilePath(User.GetUserDir()));
			// A null strIndex in the response tells the client to stop paging. For example, index
			// 2 with more pages left returns "3".
			if (!String.IsNullOrEmpty(logHtml.Html) && !logHtml.IsLastPage)
			{
				intIndex++;
				strIndex = intIndex.ToString();
			}
			else
			{
				strIndex = null;
			}
			var obj = new { success = true, html = logHtml.Html, strIndex = strIndex };
			return Ok(obj);
		}

		[HttpPost("[action]")]
		[DalvoVikAPI]
        [ProducesResponseType(typeof(Test), 200)]
        public IActionResult SaveSessionLog([FromBody]dynamic postParams)
		{
			if (postParams!=null)
			{
				// The description is read from the posted FileFullName property. If the body or
				// that property is missing, an empty description is used.
				string description = postParams.FileFullName;
				if (description != null)
					return Ok(Business.Logger.SaveSessionLog(description, Global));
			}
			return Ok(Business.Logger.SaveSessionLog("", Global));
		}

		[HttpPost("[action]")]
		[DalvoVikAPI]
		public IActionResult SaveSessionLogReact([FromBody] SessionLog postParams)
		{
			var downloadFolder = Global.DownloadFolderPath(postParams.AutomationExportPath, User.GetUserDir());
			if(!Directory.Exists(downloadFolder))
				Directory.CreateDirectory(downloadFolder);
			// No dot is inserted between the two parts: Name "log" with Format ".txt" gives
			// "log.txt".
			string fileType = postParams.Name + postParams.Format;
			string exportFilePath = Path.Combine(downloadFolder, fileType);
			// Rejects names whose directory parts or ".." segments resolve outside the download
			// folder.
			if (!IsPathInsideFolder(downloadFolder, exportFilePath))
				return BadRequest();
			if (exportFilePath != null)
			{
				// For automation exports, or when no session log file exists, the in-memory log
				// messages are written out. Otherwise the log file is copied, overwriting any
				// earlier export with the same name.
				if (!String.IsNullOrWhiteSpace(postParams.AutomationExportPath) ||
					!System.IO.File.Exists(Global.SessionLogFilePath(User.GetUserDir())))
				{
					System.IO.File.WriteAllLines(exportFilePath, Global.logMsg.Select(x => x.logTxt));
				}
				else
				{
					System.IO.File.Copy(Global.SessionLogFilePath(User.GetUserDir()), exportFilePath, true);
				}
				return Ok(new { success = true, path = exportFilePath, Description = postParams.Description, name = fileType });
			}
			else
				return null;
		}

		private static bool IsPathInsideFolder(string folder, string filePath)
		{
			// The trailing separator stops a sibling folder such as "/dl2" from matching the
			// folder "/dl". The length check rejects a path equal to the folder itself.
			string fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.StartsWith(fullFolder, StringComparison.Ordinal) && fullPath.Length > fullFolder.Length;
		}
	}

	public class Test
	{
        public int Id { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// Body of a SaveSessionLogReact request, which names the export file and optionally gives an
	/// automation export path.
	/// </summary>
	public class SessionLog
	{
		public string Format { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }

		public string AutomationExportPath { get; set; }
	}
}
