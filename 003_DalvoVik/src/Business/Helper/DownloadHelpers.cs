/*
 * Supplies the application and data update JSON, each cached in static fields for one hour. A
 * refresh downloads from a configured URL. When the download throws or returns an HTML page, it
 * reads a text file kept under DefaultUserData/BackupUpgradeData beside the assembly. The two
 * regions repeat this pattern with separate caches and sources.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net;
using System.IO;
using System.Reflection;

namespace DalvoVik.Business.Helper;

public static class DownloadHelpers
{
    #region Application UpgradeJson
    private static string? _applicationUpdateJson = null;
    private static DateTime _applicationUpdateDateTime = DateTime.MinValue;
    public static string GetApplicationUpdateJson(IConfiguration _configuration)
    {
        // Refetches when nothing is cached or the last fetch is over an hour old; a value fetched
        // 59 minutes ago is returned as is.
        if (string.IsNullOrWhiteSpace(_applicationUpdateJson) || _applicationUpdateDateTime < DateTime.Now.AddHours(-1))
        {
            try
            {
                _applicationUpdateJson = GetApplicationUpdateJsonFromWeb(_configuration);
                // A response starting with an HTML doctype is treated as not found and sent to the
                // backup path; the match is case-sensitive.
                if (_applicationUpdateJson.StartsWith("<!doctype html>"))
                    throw new Exception("Not found");
            }
            catch
            {
                // Errors reading the backup file are not caught here and reach the caller.
                _applicationUpdateJson = GetApplicationUpdateJsonFromBackup();
            }
            // Stamped even after falling back, so the web source is tried again only after another
            // hour.
            _applicationUpdateDateTime = DateTime.Now;
        }
        return _applicationUpdateJson;

    }
    private static string GetApplicationUpdateJsonFromWeb(IConfiguration _configuration)
    {
        using (var webClient = new WebClient())
        {
            // The URL comes from the ApplicationUpdate key in the Updates configuration section.
            return webClient.DownloadString(_configuration.GetSection("Updates")["ApplicationUpdate"]);
        }
    }
    private static string GetApplicationUpdateJsonFromBackup()
    {
        string executing = Assembly.GetExecutingAssembly().Location;
        var executepath = Path.GetDirectoryName(executing);
        // Resolved from the executing assembly's folder, not the current working directory.
        var appUpdatePath = Path.Combine(executepath, "DefaultUserData", "BackupUpgradeData", "dalvovikappupgrade.txt");
        return System.IO.File.ReadAllText(appUpdatePath);
    }
    #endregion

    #region Data UpgradeJson
    private static string? _dataUpdateJson = null;
    private static DateTime _dataUpdateDateTime = DateTime.MinValue;
    public static string GetDataUpdateJson(IConfiguration _configuration)
    {
        // Follows the same one-hour rule as the application JSON, with its own cache and
        // timestamp.
        if (string.IsNullOrWhiteSpace(_dataUpdateJson) || _dataUpdateDateTime < DateTime.Now.AddHours(-1))
        {
            try
            {
                _dataUpdateJson = GetDataUpdateJsonFromWeb(_configuration);
                if (_dataUpdateJson.StartsWith("<!doctype html>"))
                    throw new Exception("Not found");
            }
            catch
            { 
                _dataUpdateJson = GetDataUpdateJsonFromBackup();
            }
            _dataUpdateDateTime = DateTime.Now;
        }
        return _dataUpdateJson;
    }
    private static string GetDataUpdateJsonFromWeb(IConfiguration _configuration)
    {
        using (var webClient = new WebClient())
        {
            // The URL comes from the DataUpdate key in the Updates configuration section.
            return webClient.DownloadString(_configuration.GetSection("Updates")["DataUpdate"]);
        }
    }
    private static string GetDataUpdateJsonFromBackup()
    {
        string executing = Assembly.GetExecutingAssembly().Location;
        var executepath = Path.GetDirectoryName(executing);
        var dataUpdatePath = Path.Combine(executepath, "DefaultUserData", "BackupUpgradeData", "dalvovikdataupgrade.txt");
        return System.IO.File.ReadAllText(dataUpdatePath);
    }
    #endregion
}
