/*
 * Exposes POST endpoints under api/BrowserService/<action> that pass file-system browsing requests
 * to a new Business.Browser on each call, plus one endpoint that checks for other sessions. Each
 * browsing action reads its argument from the JSON body and returns the browser's result inside
 * 200 OK. When the argument is absent, it falls back to the drive list, null or false.
 * CheckOtherSession works only on the current request and the signed-in user name, through
 * HttpRequestHelper.
 */
using DalvoVik.Attributes;
using DalvoVik.Models.ReportModels;
using DalvoVik.Models;
using DalvoVik.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;


namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    public class BrowserService : Controller
    {

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult<BrowseredFolder> OpenFileBrowser([FromBody] BrowsedFile postParams = null)
        {
            DalvoVik.Business.Browser browser = new Business.Browser();
            if (postParams != null)
            {
                string? currentDir = postParams.selectDir;
                // Missing sort options default to field "Name" and type "Ascent" before they reach
                // the browser.
                string sortFiled = postParams.sortFiled != null ? postParams.sortFiled : "Name";
                string sortType = postParams.sortType != null ? postParams.sortType : "Ascent";

                if (currentDir != null)
                {
                    var selectDir = currentDir;
                    // An empty directory, or the pseudo-path "This PC" in any letter case such as
                    // "THIS PC", lists the drives instead of a folder's contents.
                    if ((selectDir != null) && (selectDir != "") && (selectDir.ToLower() != "this pc")) {
                        return Ok(browser.GetAllItemsInDir(selectDir, sortFiled, sortType));
                    } else {
                        return Ok(browser.GetDiskDriver());
                    }
                }
                else
                {
                    return Ok(browser.GetDiskDriver());
                }
            }
            else
            {
                return Ok(browser.GetDiskDriver());
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult GetFile([FromBody] dynamic postParams = null)
        {
            DalvoVik.Business.Browser browser = new Business.Browser();

            if (postParams != null)
            {

                // The dynamic body is looked up with an ordinal case-insensitive key match, so
                // {"FilePath": "..."} is read the same as {"filePath": "..."}.
                string? filePath = postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase);

                if (filePath != null)
                {
                    return Ok(browser.GetFile(filePath));
                }
                else
                {
                    // A missing key still answers 200 OK with a null body, not an error status.
                    return Ok(null);
                }

            }
            else
            {
                return Ok(null);
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult IsFile([FromBody] dynamic postParams = null)
        {
            DalvoVik.Business.Browser browser = new Business.Browser();

            if (postParams != null)
            {
                string? filePath = postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase);

                if (filePath != null)
                {
                    return Ok(browser.IsFile(filePath));
                }
                else
                {
                    // Missing input reports false, so a caller cannot tell it apart from a path
                    // that is not a file.
                    return Ok(false);
                }
            }
            else
            {
                return Ok(false);
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult IsFolder([FromBody] dynamic postParams = null)
        {
            DalvoVik.Business.Browser browser = new Business.Browser();

            if (postParams != null)
            {
                string? filePath = postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase);

                if (filePath != null)
                {
                    return Ok(browser.IsFolder(filePath));
                }
                else
                {
                    // As with IsFile, a missing path yields false with status 200.
                    return Ok(false);
                }
            }
            else
            {
                return Ok(false);
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult CheckOtherSession()
        {
            // The helper calls run in this order: older session ids are cleared and this request's
            // session is tied to the user name before NotifyOtherSession is asked.
            HttpRequestHelper.ClearOlderDalvoVikSessionId();
            HttpRequestHelper.AssociateSessionIdWithUser(HttpContext.Request , User.GetUserName());


             bool hasOtherSession = HttpRequestHelper.NotifyOtherSession(HttpContext.Request , User.GetUserName());


            // Replies with an anonymous object, serialized as {"result": true} or {"result":
            // false}.
            return Ok(new { result = hasOtherSession });
        }


    }
}
