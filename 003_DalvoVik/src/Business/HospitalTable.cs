/*
 * Keeps a per-session hospital list in PSI_Hospital.qualanix under the session output folder, as a
 * JSON object keyed by hospital id whose entries hold name, pstco, count and list. GetHospitals
 * reads it, and every public method starts from that read. GetHospitalTable joins it with the
 * county lookup in resources/uspstco.json to build grid rows. SaveHospitalTable writes back the
 * name and county of rows the grid marked edited, and LoadFile merges a CSV upload. Both writers
 * rewrite the whole file, so the last write wins.
 */
using DalvoVik.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Business
{
    /// <summary>
    /// Reads and writes the hospital list stored as JSON in PSI_Hospital.qualanix in the session output
    /// folder.
    /// </summary>
    public class HospitalTable
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionconfig;
        private readonly string dataVersion;
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;

        public HospitalTable(QiOptionsRepository qiOptionsRepository, SessionConfig sessionConfig, Global global, TelemetryLogger telemetryLogger)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionconfig = sessionConfig;
            dataVersion = _sessionconfig.GetConfigValue("Current Data Version");
            Global = global;
            _telemetryLogger = telemetryLogger;
        }

        /// <summary>
        /// Builds one row per hospital with hospid, hospname, numDischarges, hospstco, county and
        /// isEdited set to false; the grid sets isEdited on rows it changes, and SaveHospitalTable
        /// looks for that flag. Any failure is logged and shown, and the rows built so far are
        /// returned, possibly none.
        /// </summary>
        public dynamic GetHospitalTable()
        {
            var result = new List<Dictionary<string, object>>();

            try
            {

                var hospitals = GetHospitals();
                var exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var fn = Path.Combine(Path.Combine(exePath, "resources"), @"uspstco.json");
                // County lookup keyed by five-character code; each value is indexed for its
                // abbreviation and county entries below.
                Dictionary<string, Dictionary<string, string>> counties = new Dictionary<string, Dictionary<string, string>>();
                using (StreamReader file = new StreamReader(fn))
                {
                    string json = file.ReadToEnd();
                    counties = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                }

                foreach (var item in hospitals)
                {
                    var pstco = item.Value["pstco"].ToString();

                    // Codes that lost a leading zero are padded so they match the lookup, e.g.
                    // 1001 becomes 01001; codes of other lengths are used as they are.
                    if (pstco.Length == 4)
                    {
                        pstco = pstco.Insert(0, "0");
                    }

                    // A code with no match is shown as Unknown rather than failing.
                    var county = counties.ContainsKey(pstco) ? counties[pstco] : null;

                    // LoadFile stores count as a string, so Convert.ToInt32 turns it into a
                    // number; a count that is not numeric throws, and the catch then returns the
                    // rows built so far.
                    result.Add(new Dictionary<string, object>()
                {
                    { "hospid", item.Key },
                    { "hospname", item.Value["name"] },
                    { "numDischarges", Convert.ToInt32(item.Value["count"]) },
                    { "hospstco", pstco },
                    { "county", county == null ? "Unknown" : county["abbreviation"] + " - " + county["county"] },
                    { "isEdited", false }
                });
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error getting hospital table", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }


            return result;

        }


        /// <summary>
        /// Returns an empty object when the file does not exist yet, so callers see no hospitals
        /// instead of an error.
        /// </summary>
        private JObject GetHospitals()
        {
            var hospitalFile = Path.Combine(_sessionconfig.OutputFolderPath, "PSI_Hospital.qualanix");

            var results = new JObject();
            if (!string.IsNullOrEmpty(hospitalFile) && File.Exists(hospitalFile))
            {
                results = JObject.Parse(File.ReadAllText(hospitalFile));                
            }

            return results;
        }


        /// <summary>
        /// Expects data["table"] to hold the grid rows, and only rows with isEdited true matter.
        /// Returns saveStatus true when nothing was edited (the file is not touched) or when the
        /// write succeeded, and false after a logged error.
        /// </summary>
        public dynamic SaveHospitalTable(dynamic data)
        {
            try
            {
                List<dynamic> updatedRows = new List<dynamic>();

                foreach (var row in data["table"])
                {
                    if ((bool)row["isEdited"])
                    {
                        updatedRows.Add(row);
                    }
                }

                if (updatedRows.Count == 0)
                {
                    return new
                    {
                        saveStatus = true
                    };
                }

                // Round-tripping through a JSON string gives plain nested dictionaries that can be
                // changed and serialized back.
                var hospitals = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, dynamic>>>(GetHospitals().ToString());

                foreach (dynamic updatedRow in updatedRows)
                {
                    string hospid = updatedRow["hospid"];
                    // Only existing hospitals are updated; an unknown id is skipped, so this path
                    // never adds hospitals. Name and pstco change, while count and list are kept.
                    if (hospitals.ContainsKey(hospid))
                    {
                        hospitals[hospid]["name"] = updatedRow["hospname"];
                        hospitals[hospid]["pstco"] = updatedRow["hospstco"];

                    }

                }

                var fn = Path.Combine(_sessionconfig.OutputFolderPath, "PSI_Hospital.qualanix");

                string output = JsonConvert.SerializeObject(hospitals, Formatting.Indented);
                File.WriteAllText(fn, output);                
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error saving hospital table", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return new
                {
                    saveStatus = false
                };
            }

            // Reached only when the save completed without an error.
            return new
            {
                saveStatus = true
            };
        }

        /// <summary>
        /// Merges a CSV from Global.TempFolderPath into the list, reading hospital id, county code
        /// and name in that column order with the first row taken as a header. isCleanup first
        /// drops hospitals with no discharges, isOverwrite updates existing ids, and isEntire adds
        /// new ones. The file is rewritten even if no row changes it. A missing or non-.csv input
        /// returns valid false with a message and leaves the list alone.
        /// </summary>
        public dynamic LoadFile(Dictionary<string, object> options)
        {
            var SelectedInputFilename = options["fileName"].ToString();

            var fullInputFN = Path.Combine(Global.TempFolderPath, SelectedInputFilename);

            if (!ValidFile(fullInputFN))
                return new
                {
                    valid = false,
                    msg = "Selected input file does not exist"
                };
            if (!IsFileTypeValid(fullInputFN))
                return new
                {
                    valid = false,
                    msg = "Please enter a valid file of type .csv."
                };

            // These casts need all three flags present in options as booleans.
            var isOverwrite = (bool)options["isOverwrite"];
            var isEntire = (bool)options["isEntire"];
            var isCleanup = (bool)options["isCleanup"];

            var hospitals = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, dynamic>>>(GetHospitals().ToString());
            int insertCount = 0;
            int updateCount = 0;
            int errorCount = 0;
            bool isSingleDataVersion = true;

            // A count that is empty or "0" marks a hospital for removal, so hospitals inserted by
            // an earlier upload, whose count starts at "0", are removed too.
            if (isCleanup)
            {
                // Ids are collected first because removing from a dictionary while enumerating its
                // keys throws.
                List<string> hospitalsForRemoval = new List<string>();

                foreach (var hospital in hospitals.Keys)
                {
                    if (hospitals[hospital]["count"].ToString() == "" || hospitals[hospital]["count"].ToString() == "0")
                    {
                        hospitalsForRemoval.Add(hospital);
                    }
                }

                foreach (var hospitalId in hospitalsForRemoval)
                {
                    hospitals.Remove(hospitalId);
                }

                Logger.Log("Deleted " + hospitalsForRemoval.Count.ToString() + " old hospital records.", Global);
            }

            using (TextReader reader = new StreamReader(fullInputFN))
            {
                using (var csv = new CsvHelper.CsvReader(reader))
                {
                    int lineCount = 0;

                    while (csv.Read())
                    {
                        lineCount++;

                        // Row 1 is treated as the header whatever it holds.
                        if (lineCount == 1)
                        {
                            //do nothing, header row
                        }
                        else
                        {
                            try
                            {
                                var hospitalId = csv.GetField(0);
                                var hospitalCounty = csv.GetField(1);
                                var hospitalName = csv.GetField(2);

                                // Ids that are empty, longer than 12 characters or made only of
                                // whitespace are counted as errors and skipped; e.g. "   " passes
                                // the first two checks and is caught by the third.
                                if (hospitalId == null || hospitalId == "")
                                {
                                    Logger.Log("Missing hospital id on line " + lineCount.ToString(), Global);
                                    // Every skipped or failing row sets this false, so
                                    // singleDataVersion in the result is true only when no data
                                    // row was skipped.
                                    isSingleDataVersion = false;
                                    errorCount++;
                                    continue;
                                }
                                else if (hospitalId != null && hospitalId.Length > 12)
                                {
                                    Logger.Log("Maximum hospital id length (" + 12.ToString() + ") exceed for id = " + hospitalId, Global);
                                    isSingleDataVersion = false;
                                    errorCount++;
                                    continue;
                                }
                                else if (string.IsNullOrWhiteSpace(hospitalId))
                                {
                                    Logger.Log("Invalid hospital id on line " + lineCount.ToString(), Global);
                                    isSingleDataVersion = false;
                                    errorCount++;
                                    continue;
                                }


                                // Ids are matched exactly, with no trimming or case change.
                                var isHospital = hospitals.ContainsKey(hospitalId);

                                // An existing id without isOverwrite, or a new id without
                                // isEntire, is left unchanged and counted nowhere, so it appears
                                // in none of the message totals.
                                if (isHospital && isOverwrite)
                                {
                                    hospitals[hospitalId]["name"] = hospitalName;
                                    hospitals[hospitalId]["pstco"] = hospitalCounty;
                                    updateCount++;
                                }
                                else if (!isHospital && isEntire)
                                {
                                    // New hospitals start with count "0" and an empty list; only
                                    // name and pstco come from the CSV.
                                    hospitals.Add(hospitalId, new Dictionary<string, dynamic>
                                    {
                                        { "name", hospitalName },
                                        { "list", new string[] {} },
                                        { "count", "0" },
                                        { "pstco", hospitalCounty }
                                    });
                                    insertCount++;
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure on one line is logged and counted, and reading
                                // continues with the next line.
                                Logger.Log("Error reading line: " + ex.Message, Global);
                                isSingleDataVersion = false;
                                errorCount++;
                            }
                        }
                    }
                }
            }

            //save
            var fn = Path.Combine(_sessionconfig.OutputFolderPath, "PSI_Hospital.qualanix");

            // The list is written only after the whole CSV has been read, so an exception outside
            // the per-line catch leaves the file unchanged.
            string output = JsonConvert.SerializeObject(hospitals, Formatting.Indented);
            File.WriteAllText(fn, output);

            // For example, two updates, one insert and three bad rows give "2 updated, 1 inserted,
            // 3 skipped".
            return new
            {
                valid = true,
                msg = $"{updateCount} updated, {insertCount} inserted, {errorCount} skipped",
                singleDataVersion = isSingleDataVersion
            };
        }

        /// <summary>
        /// Returns false for null, a blank path, a path ending in a backslash, or a file that does
        /// not exist; the checks use the trimmed path.
        /// </summary>
        private bool ValidFile(string fn)
        {
            if (fn == null)
                return false;
            fn = fn.Trim();
            if (fn.Equals("") || fn.EndsWith(@"\") || !File.Exists(fn))
                return false;
            return true;
        }

        private bool IsFileTypeValid(string fileName)
        {
            bool valid = false;
            FileInfo fileInfo = new FileInfo(fileName);
            // Lower-casing lets .CSV and .Csv pass as well.
            string extension = fileInfo.Extension.ToLower();

            if (extension == ".csv")
            {
                valid = true;
            }

            return valid;
        }

    }
}
