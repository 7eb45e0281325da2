/*
 * Reads an optional navAnchor value from the JSON body of an anonymous POST, asks the shared
 * HelpFile instance to open the matching help document, and always marks the response OK.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System;

namespace DalvoVik.Controllers
{
	[Route("api/[controller]")]
	public class HelpService : Controller
	{

		[DalvoVikAPI(SkipRecording = true)]
		[HttpPost("[action]")]
		[AllowAnonymous]
		public QIBase OpenHelpDoc([FromBody] JObject postParams)
		{
			string navAnchor = "";
			if (postParams != null)
			{
				// The key lookup ignores case, and a missing key or null body leaves the anchor
				// empty.
				navAnchor = postParams.GetValue("navAnchor", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("navAnchor", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
			}

			HelpFile helpFileObj = HelpFile.GetInstance();
			// The anchor is stripped of spaces and upper-cased, so "Quick Start" becomes
			// "QUICKSTART".
			QIBase response = HelpFile.GetInstance().OpenHelpDoc(navAnchor.Replace(" ", "").ToUpper());
			response.ResultCode = EResultCode.OK;
			return response;
		}

	}

}
