/*
 * Handles version strings of the form "<type>_<number>" and finds the newest installed version in
 * each generator subfolder. A subfolder counts only if it holds a versionInfo.txt JSON file with
 * ReleaseDate, DataType and Version fields. GetInstalledVersions repeats that search for each data
 * type and keeps the types that have a result.
 */
using DalvoVik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoVik.Helpers
{
    public static class QiDataVersionHelper
    {
        public static string GetVersionDataType(this string version)
        {
            // The string is split at the first underscore, so "Base_2_1" gives type "Base". With
            // no underscore, or with empty input, the result is "".
            return !(string.IsNullOrEmpty(version) || !version.Contains("_")) ? version.Substring(0, version.IndexOf('_')) : "";
        }

        public static string GetVersionNumber(this string version)
        {
            // "Base_2_1" gives "2_1", because everything after the first underscore is kept.
            return !(string.IsNullOrEmpty(version) || !version.Contains("_")) ? version.Substring(version.IndexOf('_') + 1) : "";
        }

        public static (DateTime, string) GetLatestVersion(string genertorPath, string dataType = "")
        {
            var latestVersion = string.Empty;
            var latestDate = DateTime.MinValue;
            var dir = new DirectoryInfo(genertorPath);
            var directories = dir.GetDirectories();
            foreach (var directory in directories)
            {
                // The filter uses the folder name's prefix. The returned string, however, is
                // rebuilt from the file's DataType and Version fields.
                if (!string.IsNullOrEmpty(dataType) && !GetVersionDataType(directory.Name).Equals(dataType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (System.IO.Path.Exists(System.IO.Path.Combine(directory.FullName, "versionInfo.txt")))
                {
                    var versionInfoContent = File.ReadAllText(System.IO.Path.Combine(directory.FullName, "versionInfo.txt"));
                    JObject jsonObj = JObject.Parse(versionInfoContent);

                    // An empty ReleaseDate skips the folder. Only a strictly later date replaces
                    // the current best, so on a tie the folder enumerated first wins.
                    if (!string.IsNullOrEmpty(jsonObj["ReleaseDate"].ToString()) && DateTime.Parse(jsonObj["ReleaseDate"].ToString()) > latestDate)
                    {
                        latestDate = DateTime.Parse(jsonObj["ReleaseDate"].ToString());
                        latestVersion = jsonObj["DataType"].ToString() + "_" + jsonObj["Version"].ToString();
                    }
                }
            }

            // When nothing qualifies, the result is (DateTime.MinValue, "").
            return (latestDate, latestVersion);
        }

        internal static List<InstalledQiVersion> GetInstalledVersions(List<QiDataType> dataTypes, string generatorFolderPath)
        {
            var result = new List<InstalledQiVersion>();
            var latestInstalledVersion = string.Empty;

            // The search uses Global.GeneratorFolderPath, not the generatorFolderPath argument.
            if (Path.Exists(Global.GeneratorFolderPath))
            {
                foreach (var dataType in dataTypes)
                {
                    (var releaseDate, var version) = GetLatestVersion(Global.GeneratorFolderPath, dataType.Name);
                    latestInstalledVersion = version;
                    if (!string.IsNullOrEmpty(latestInstalledVersion))
                    {
                        var installedVersionData = new InstalledQiVersion();
                        installedVersionData.DataVersion = GetVersionNumber(latestInstalledVersion);
                        installedVersionData.DataType = GetVersionDataType(latestInstalledVersion);
                        installedVersionData.ReleaseDate = releaseDate;
                        result.Add(installedVersionData);
                    }
                }
            }

            return result;
        }

        internal static string SerializeInstalledVersionData(string installedVersionData)
        {
            var result = JsonConvert.DeserializeObject<List<InstalledQiVersion>>(installedVersionData);
            // Entries with an empty DataType are dropped before the list is serialized again.
            return JsonConvert.SerializeObject(result.Where(x => !string.IsNullOrEmpty(x.DataType)));
        }
    }
}
