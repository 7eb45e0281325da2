/*
 * Serves two HTTP endpoints that read and write the automatch settings for the session's current
 * file-upload data type. Each dependency is resolved per request from the service provider, keyed
 * by the session id taken from the request, so every session works with its own repositories,
 * Global and logger. GetAutoMatchData reads two stored JSON settings and returns them together,
 * while SaveAutoMatchData parses posted JSON into AutomatchColumn objects before storing it again.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Business;
using DalvoVik.Database.Models;
using DalvoVik.Models;
using DalvoVik.Attributes;

using Newtonsoft.Json;
using DalvoVik.Repositories;
using DalvoVik.Helpers;

namespace DalvoVik.Controllers
{
  [Route("api/[controller]")]
  public class MapShortCutService : Controller
  {
    private readonly IAHRQServiceProvider _qualanixServiceProvider;
    private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
    private DataTypeSettingRepository _dataTypeSettingRepository => _qualanixServiceProvider.GetOrSet<DataTypeSettingRepository>(sessionId);

    private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
    private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
    /// <summary>
    /// A new Settings is built on every access, wrapping the session's Global, options repository
    /// and logger.
    /// </summary>
    private Settings _settings => new Settings(Global, _qiOptionsRepository, _telemetryLogger);
    private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
    private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

    public MapShortCutService(IAHRQServiceProvider qualanixServiceProvider)
    {
      _qualanixServiceProvider = qualanixServiceProvider;
    }

    [DalvoVikAPI(SkipRecording = true)]
    [HttpGet("[action]")]
    public IActionResult GetAutoMatchData()
    {
      // Both lookups use Global.FileUploadDataType, so the result follows whatever data type the
      // session currently holds. The cast throws if the returned setting is not a DataTypeSetting.
      var latestUploadSetting = (DataTypeSetting)_settings.GetDataTypeSetting(_dataTypeSettingRepository, Global.FileUploadDataType, "AutomatchProperties");
      var automatchColumns = JsonConvert.DeserializeObject<List<AutomatchColumn>>(latestUploadSetting.Value);
      latestUploadSetting = (DataTypeSetting)_settings.GetDataTypeSetting(_dataTypeSettingRepository, Global.FileUploadDataType, "DatasetColumns");
      var datasetColumns = JsonConvert.DeserializeObject<List<DatasetColumn>>(latestUploadSetting.Value);
      return Ok(new
        {
         success = true,
         data = new
         {
          datasetColumns = datasetColumns,
          automatchcolumns = automatchColumns
        }
      });
    }

    [DalvoVikAPI(SkipRecording = true)]
    [HttpPost("[action]")]
    public IActionResult SaveAutoMatchData([FromBody] dynamic postParams)
    {
      // The "automatchdata" token of the posted JSON body is turned into text so it can be parsed
      // below.
      dynamic automatchdata = postParams.GetValue("automatchdata").ToString();
      // Parsing and then re-serializing means only the properties that AutomatchColumn maps are
      // stored. Any other posted properties are dropped.
      dynamic automatchColumns = JsonConvert
          .DeserializeObject<List<AutomatchColumn>>(automatchdata);
      return Ok(new
      {
        data = _settings.SetCurrentUploadDataTypeSetting(
          _dataTypeSettingRepository, Global.FileUploadDataType, "AutomatchProperties",
          JsonConvert.SerializeObject(automatchColumns))
      });

    }
  }
}
