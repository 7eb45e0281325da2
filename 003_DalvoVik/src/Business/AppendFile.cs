/*
 * Combines an earlier upload with a new one and tracks the result. HandleAppend copies the last
 * selected input file into a fixed temp file beside the new upload, appends the new file's lines,
 * points the session's input-file key at the temp file and sets Global.TempAppendFileCreated.
 * MoveToNewFilePath later gives the combined file and any mapped, map and crosswalked files
 * timestamped names, and rewrites their session keys. UpdateLastAppendConfigsIfApplicable keeps a
 * JSON list of appended CSV files in the session.
 */
using DalvoVik.Constants;
using Newtonsoft.Json;

namespace DalvoVik.Business
{
    /// <summary>
    /// One entry of the JSON list stored under the previousAppendConfigs session key; FileSize
    /// holds FileInfo.Length in bytes.
    /// </summary>
    public class PreviousAppendConfig
    {
        public string FilePath { get; set; }
        public int RowCount { get; set; } = 0;
        public long FileSize { get; set; }
        public string FileName { get; set; }
    }

    public class AppendFile
    {
        /// <summary>
        /// The {0} slot takes the MoveToNewFilePath timestamp, sometimes with a suffix. For a
        /// timestamp T the names are combinedFile-T.csv, combinedFile-T_mapped.csv,
        /// combinedFile-T_map.csv and combinedFile-T_mapped_xwalked.csv.
        /// </summary>
        public static string CombinedFileNameFormat = "combinedFile-{0}.csv";
        /// <summary>
        /// The temp name is fixed, so a directory holds at most one pending combined file, and each
        /// HandleAppend call replaces it.
        /// </summary>
        public static string TempCombinedFileName = "combinedFile.temp.csv";
        private readonly Global Global;
        public AppendFile(Global global) {
            Global = global;
        }

        /// <summary>
        /// replace old inputFileName with new combined file path
        /// </summary>
        /// <param name="sessionConfig"></param>
        public void HandleAppend(SessionConfig sessionConfig) {
            // selecting "Append to Existing File" for Uploaded File

            // check if there's more than one file added, if so, append in temp file
            var isMappedByPosition = Global.CurrentMapping.firstRowIsColumnHeadings;
            var inputFileName = sessionConfig.GetConfigValue(QiConstants.selectedInputFileKey);
            var lastInputFileName = sessionConfig.GetConfigValue(QiConstants.lastSelectedInputFileKey);
            var combinedFileDirectory = new FileInfo(inputFileName).Directory.FullName.ToString();
            var combinedFilePath = Path.Combine(combinedFileDirectory, TempCombinedFileName);

            // File.Copy without an overwrite flag throws when the destination exists, so a
            // combined file left by an earlier append is deleted first.
            if (File.Exists(combinedFilePath)) {
                File.Delete(combinedFilePath);
                Thread.Sleep(100);
            }

            // copy original file to a combined file
            // read the new file lines minus the header and write/append to the combined file
            File.Copy(lastInputFileName, combinedFilePath);
            Thread.Sleep(100);
            var combinedLines = File.ReadLines(inputFileName);
            // When the current mapping's firstRowIsColumnHeadings is true, the new file's first
            // line is skipped. Example: an earlier file of a header and 100 rows plus a new file
            // of a header and 50 rows gives a header and 150 rows. With the flag false, both
            // headers stay, for 152 lines.
            if (isMappedByPosition)
                combinedLines = combinedLines.Skip(1);
            File.AppendAllLines(combinedFilePath, combinedLines);

            // add combine file to the session
            sessionConfig.AddOrUpdateConfig(QiConstants.selectedInputFileKey, combinedFilePath);
            Global.TempAppendFileCreated = true;
        }

        /// <summary>
        /// move the temp combined file and its related files to a new file path
        /// must be done after Generate
        /// </summary>
        /// <param name="sessionConfig"></param>
        public void MoveToNewFilePath(SessionConfig sessionConfig) {
            // One timestamp, to the second, names every file moved in this call, so the combined
            // file and its derived files share a stem.
            var timestamp = DateTime.Now.ToString("MMddyyyy_HHmmss");

            var inputFileName = sessionConfig.GetConfigValue(QiConstants.selectedInputFileKey);
            var inputFileDirectory = new FileInfo(inputFileName).Directory.FullName.ToString();
            var newInputFilePath = Path.Combine(inputFileDirectory, String.Format(CombinedFileNameFormat, timestamp));
            File.Move(inputFileName, newInputFilePath);

            // replace session variables with new name
            sessionConfig.AddOrUpdateConfig(QiConstants.selectedInputFileKey, newInputFilePath);

            var mappedInputFileName = sessionConfig.GetConfigValue(QiConstants.mappedInputFileKey);
            var mapInputFileDirectory = new FileInfo(mappedInputFileName).Directory.FullName.ToString();
            var newMappedInputFilePath = Path.Combine(mapInputFileDirectory, String.Format(CombinedFileNameFormat,
                $"{timestamp}_mapped"));
            // The mapped, map and crosswalked files are moved, and their session keys rewritten,
            // only when the file exists on disk; keys for files that are absent keep their old
            // values.
            if (System.IO.File.Exists(mappedInputFileName)) {
                File.Move(mappedInputFileName, newMappedInputFilePath);
                sessionConfig.AddOrUpdateConfig(QiConstants.mappedInputFileKey, newMappedInputFilePath);
            }

            var newMapFileName = Path.Combine(mapInputFileDirectory, String.Format(CombinedFileNameFormat,
            $"{timestamp}_map"));
            var mapFileName = sessionConfig.GetConfigValue(QiConstants.mapFileKey);
            if (System.IO.File.Exists(mapFileName)) {
                File.Move(mapFileName, newMapFileName);
                sessionConfig.AddOrUpdateConfig(QiConstants.mapFileKey, newMapFileName);
            }

            var newMappedXWalkRenamedInputFileName = Path.Combine(mapInputFileDirectory, String.Format(CombinedFileNameFormat,
                        $"{timestamp}_mapped_xwalked"));

            var mappedRenamedInputFile = sessionConfig.GetConfigValue(QiConstants.mappedXWalkedInputFileKey);
            if (System.IO.File.Exists(mappedRenamedInputFile)) {
                File.Move(mappedRenamedInputFile, newMappedXWalkRenamedInputFileName);
                sessionConfig.AddOrUpdateConfig(QiConstants.mappedXWalkedInputFileKey, newMappedXWalkRenamedInputFileName);
            }
        }

        /// <summary>
        /// file paths of previously appended files
        /// to be used for showing  
        /// </summary>
        /// <param name="sessionConfig"></param>
        public void UpdateLastAppendConfigsIfApplicable(SessionConfig sessionConfig, bool isAppend) {
            var path = sessionConfig.GetConfigValue(QiConstants.selectedInputFileKey);
            var previousAppendConfigs = new List<PreviousAppendConfig>();
            // The .csv check is case-sensitive. For any other path nothing is added, and an empty
            // list is written, which clears earlier entries.
            if (path.EndsWith(".csv")) 
            {
                // When isAppend is false, any stored list is ignored and the result holds just
                // this file. When it is true, the stored list is extended, so two entries become
                // three.
                if (isAppend)
                {
                    var previousAppendConfigsStr = sessionConfig.GetConfigValue(QiConstants.previousAppendConfigs);
                    if (previousAppendConfigsStr != null)
                    {
                        previousAppendConfigs = JsonConvert.DeserializeObject<List<PreviousAppendConfig>>(previousAppendConfigsStr) ?? new List<PreviousAppendConfig>();
                    }
                }
                previousAppendConfigs.Add(new PreviousAppendConfig()
                {
                    FilePath = path,
                    RowCount = 0,
                    FileSize = new System.IO.FileInfo(path).Length,
                    FileName = System.IO.Path.GetFileName(path)
                });
            }
            sessionConfig.AddOrUpdateConfig(QiConstants.previousAppendConfigs, JsonConvert.SerializeObject(previousAppendConfigs));
        }
    }
    
}
