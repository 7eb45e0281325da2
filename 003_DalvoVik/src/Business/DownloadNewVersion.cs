using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Business
{
    // Downloader class
    // this class is used to download the setup version of the application
    // this class contains all the functions that needs to be called from the frontend to start the download
    // this class implements the singleton DP
    public class DownloadNewVersion
    {
        public int downloadPercent = 0;
        public string errorMsg = "";
        public string downloadFile = "";
        public string downloadDir = SessionConfig.PathCombine(SessionConfig.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "DalvoVik") + Path.DirectorySeparatorChar;
        private static DownloadNewVersion downloader;
        private static bool isDownloadInProgress = false;
        private static object downloadCheckLock = new object();

        /// <summary>
        /// Returns the shared instance, creating it on the first call.
        /// </summary>
        public static DownloadNewVersion GetInstance()
        {
            if (downloader == null)
            {
                downloader = new DownloadNewVersion();
            }

            return downloader;
        }
        
        /// <summary>
        /// Calls the WebClient download file asynq 
        /// </summary>
        /// <param name="downloadUrl">The URL to download from the server</param>
        /// <param name="fileName">The file name to download from the server</param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public object DownloadNewApp(string downloadUrl, string fileName, TelemetryLogger logger)
        {
            // The lock covers both the in-progress check and the start of the download, so two
            // concurrent calls cannot both start one.
            lock (downloadCheckLock)
            {
                if (isDownloadInProgress)
                {
                    return new { success = false, error = $"The request can not be completed because there is another download in progress and is {downloadPercent}% completed." };
                }

                if (downloadUrl == "")
                {
                    return new { success = false, error = "File path is missing" };
                }

                // try to delete the dir, since we are download a new setup, to make sure no duplicate files
                try
                {
                    // Errors while deleting the folder are ignored. The next step recreates the
                    // folder if it is missing.
                    if (Directory.Exists(downloadDir)) Directory.Delete(downloadDir, true);
                }
                catch { }

                // create dir and download the file there
                try
                {
                    if (!Directory.Exists(downloadDir)) Directory.CreateDirectory(downloadDir);

                    this.downloadPercent = 0;
                    this.downloadFile = "";
                    using (WebClient web = new())
                    {
                        web.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                        web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                        web.DownloadFileAsync(new System.Uri(downloadUrl), Path.Combine(downloadDir, fileName));
                        // This flag is cleared in Completed and in UnZip's finally block. While it
                        // is set, any new request is refused and told the current percent.
                        isDownloadInProgress = true;
                    }
                    // The file path is set only after the download has started. StartUnzip reads
                    // it from here.
                    this.downloadFile = System.IO.Path.Combine(this.downloadDir, fileName);
                    return new { success = true };
                }
                catch (Exception e)
                {
                    logger.LogErrorTelemetry(e);
                    return new { success = false, error = e.Message };
                }
            }
        }

        /// <summary>
        /// Assgin the the percent to downloadPercent Variable to be read from the frontend
        /// </summary>
        /// <param name="sender">WebClient</param>
        /// <param name="e">DownloadProgressChangedEventArgs</param>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.downloadPercent = e.ProgressPercentage;
        }
        /// <summary>
        /// Marks the download as finished and keeps its error message, if any
        /// </summary>
        /// <param name="sender">WebClient</param>
        /// <param name="e">AsyncCompletedEventArgs</param>
        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // Reaches 100 on both success and failure. errorMsg tells them apart and is reset to
            // "" on success.
            this.downloadPercent = 100;
            isDownloadInProgress = false;
            if (e.Error != null) this.errorMsg = e.Error.Message; else this.errorMsg = "";
        }

        /// <summary>
        /// Returns the percent of the current download to be displayed in the frontend
        /// </summary>
        /// <returns>The download percent</returns>
        public object GetDownloadStatus()
        {
            return new { downloadPercent = downloadPercent, errorMsg = errorMsg };
        }

        /// <summary>
        /// Start Unziping the dowloaded setup file into the given folder
        /// </summary>
        /// <returns>Done or Not</returns>
        public object StartUnzip(string folderPath, JObject dalvoVikVersion, Global Global, QiOptionsRepository qiOptionsRepository, TelemetryLogger logger)
        {
            return UnZip(downloadFile, folderPath, Global, qiOptionsRepository, logger, dalvoVikVersion);
        }

        public object StartUnzip(Global Global, QiOptionsRepository qiOptionsRepository, TelemetryLogger logger)
        {
            // Extracts into a "QUALANIXExtractInstaller" folder beside the download and runs the
            // setup. Because the folder name contains that text, UnZip then exits the application.
            return UnZip(downloadFile, SessionConfig.PathCombine(Path.GetDirectoryName(downloadFile), "QUALANIXExtractInstaller"), Global, qiOptionsRepository, logger, null, true);
        }

        public object UnZip(string zipFile, string folderPath, Global Global, QiOptionsRepository qiOptionsRepository, TelemetryLogger logger, JObject dalvoVikVersion = null, bool excute = false)
        {
            try
            {
                if (!File.Exists(zipFile)) throw new FileNotFoundException();
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
                // Clear folder first to make sure there are no leftover files from previous dowloads
                DirectoryInfo dir = new DirectoryInfo(folderPath);
                // Only top-level files are deleted. Subfolders stay, and extraction overwrites
                // matching files.
                foreach (FileInfo file in dir.GetFiles()) file.Delete();

                if (Path.GetExtension(zipFile).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    ZipFile.ExtractToDirectory(zipFile, folderPath, true);
                    UpdateInstalledInfo(folderPath, dalvoVikVersion);
                    if (excute)
                    {
                        string setupFile = "";
                        foreach (string filePath in Directory.GetFiles(folderPath))
                        {
                            // Picks the first file whose path contains "Setup.exe", ignoring case.
                            if (filePath.IndexOf("Setup.exe", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                setupFile = filePath;
                                break;
                            }
                        }
                        if (setupFile != "" && File.Exists(setupFile))
                            System.Diagnostics.Process.Start(setupFile);
                    }

                    // Any target path containing this name ends the application after extraction.
                    if (folderPath.Contains("QUALANIXExtractInstaller"))
                    {
                        Settings settings = new Settings(Global, qiOptionsRepository, logger);
                        settings.ExitApplication();
                    }

                    return new { success = true };
                }
                else
                {
                    // A file that is not a zip succeeds only when asked to execute. It is started
                    // directly when its name contains "Setup.exe".
                    if (excute)
                    {
                        if (zipFile.IndexOf("Setup.exe", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            if (zipFile != "" && File.Exists(zipFile))
                                System.Diagnostics.Process.Start(zipFile);
                        }

                        return new { success = true };
                    }
                    return new { success = false, error = "Can not find the zip file." };
                }


            }
            catch (Exception e)
            {
                logger.LogErrorTelemetry(e);
                return new { success = false, error = e.ToString() };
            }
            finally
            {
                // Clears the in-progress flag on every outcome, including exceptions.
                isDownloadInProgress = false;
            }
        }

        private void UpdateInstalledInfo(string folderPath, JObject dalvoVikVersion = null)
        {
            // versionInfo.txt is written only when version details are given. Each key read below
            // must be present, otherwise ToString on the missing token throws and UnZip reports
            // failure.
            if (dalvoVikVersion != null)
            {
                var version = new QiVersion();

                version.VersionLabel = dalvoVikVersion["VersionLabel"].ToString();
                version.Version = dalvoVikVersion["Version"].ToString();
                version.ReleaseDate = dalvoVikVersion["ReleaseDate"].ToString();
                version.Type = dalvoVikVersion["Type"].ToString();
                version.SupportedData = dalvoVikVersion["SupportedData"].ToString();
                version.ReleaseNote = dalvoVikVersion["ReleaseNote"].ToString();
                version.DataType = dalvoVikVersion["DataType"].ToString();

                var filename = Path.Combine(folderPath, "versionInfo.txt");

                if (!File.Exists(filename))
                {
                    using (File.Create(filename)) { }
                }

                File.WriteAllText(filename, JsonConvert.SerializeObject(version, Formatting.Indented));
            }
        }
    }
}
