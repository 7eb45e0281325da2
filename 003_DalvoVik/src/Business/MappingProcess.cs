/*
 * Builds the data for a column-mapping screen and then applies the chosen mapping to the uploaded
 * input file. GetMapping gathers the target columns for the upload's data type, the input file's
 * column names, any saved map file and the automatch rules, and pairs input columns with targets;
 * it returns these with sample rows and stores the column list in the session config. SetMapping
 * takes an edited list, or falls back to that stored list, and writes it as a two-column map file.
 * It then calls WriteInputFileMapped, which writes a copy of the input file with a mapped header
 * row. Global.CurrentMapping decides throughout whether columns match by heading text or by
 * 1-based position.
 */
using DalvoVik.Models;
using DalvoVik.Repositories;
using Newtonsoft.Json;
using DalvoVik.Business.FileImportProcess.FileFormats;
using static DalvoVik.Business.Mapping;

namespace DalvoVik.Business
{
    public class MappingProcess
    {
        private readonly SessionConfig _sessionConfig;
        private readonly DataTypeSettingRepository _dataTypeSettingRepository;
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;

        public MappingProcess(SessionConfig sessionConfig, DataTypeSettingRepository dataTypeSettingRepository, Global global, TelemetryLogger telemetryLogger)
        {
            Global = global;
            _sessionConfig = sessionConfig;
            _dataTypeSettingRepository = dataTypeSettingRepository;
            _telemetryLogger = telemetryLogger;
        }

        /// <summary>
        /// Returns "InputVars", "QIVars" and "SampleData". Any exception is shown and logged, and
        /// the dictionary is returned as filled so far instead of being rethrown, so it is empty
        /// when the failure comes before those keys are added.
        /// </summary>
        public Dictionary<string, object> GetMapping()
        {
            Dictionary<string, object> mappJson = new Dictionary<string, object>();
            try
            {
                // Falls back to the "Emergency" data type when none is set. The "MS DRG" target is
                // then dropped, so it is never offered or auto-matched.
                var qiVarListTmp = _dataTypeSettingRepository.GetDatasetColumns(Global.FileUploadDataType ?? "Emergency", _sessionConfig, Global);
                qiVarListTmp.Remove(qiVarListTmp.FirstOrDefault(x => x.TargetColumn == "MS DRG"));

                ReadCSV f = new ReadCSV(_sessionConfig, null, _sessionConfig.GetConfigValue("InputFile"), Global);
                var colname = f.ReadColumnNamesFromFile();

                bool needToRecreateMap = false;
                List<DataMappingInputColumn> mapInputVarList = new List<DataMappingInputColumn>();

                // With no current mapping, the file is treated as having a heading row.
                bool firstRowIsColumnHeadings = Global.CurrentMapping == null ? true : Global.CurrentMapping.firstRowIsColumnHeadings;
                var currentMapping = Global.CurrentMapping;
                List<AutomatchColumn> automatchProperties;

                // A valid saved mapping becomes the automatch rules. They match by heading text
                // when the mapping is by name and the file has headings; otherwise they match by
                // position as a string, so input position 3 becomes "3". Without a valid mapping,
                // the rules come from the data type's "AutomatchProperties" JSON setting.
                if (currentMapping != null && currentMapping.IsValid)
                {
                    automatchProperties = new List<AutomatchColumn>();
                    foreach (ColEntry col in currentMapping.cols)
                    {
                        if (firstRowIsColumnHeadings == true && currentMapping.MappingType == MappingType.ByName)
                        {
                            automatchProperties.Add(new AutomatchColumn() { ColumnHeading = col.inputColumn, TargetColumn = col.targetColumn });
                        }
                        else
                        {
                            automatchProperties.Add(new AutomatchColumn() { ColumnHeading = col.inputColPosition.ToString(), TargetColumn = col.targetColumn });
                        }
                    }
                    
                }
                else
                {
                    var automatchPropertyFromDB = _dataTypeSettingRepository.GetValue(Global.FileUploadDataType, "AutomatchProperties");
                    automatchProperties = JsonConvert.DeserializeObject<List<AutomatchColumn>>(automatchPropertyFromDB.Value);
                }

                //if map file exists then use that file.
                if (File.Exists(Global.GetMapFileName(_sessionConfig)))
                {
                    // The map file written by SetMapping has a "Qi Variable,Input Variable"
                    // header. Both columns are located by name, so their order does not matter.
                    // ColumnNumber is the data line number, starting at 1. Each line is split on
                    // plain commas.
                    var fl = File.ReadLines(Global.GetMapFileName(_sessionConfig)).ToList();
                    var hdrs = fl[0].Split(",");
                    var qiv = Array.IndexOf(hdrs, "Qi Variable");
                    var iv = Array.IndexOf(hdrs, "Input Variable");
                    for (var i = 1; i < fl.Count; i++)
                    {
                        hdrs = fl[i].Split(",");
                        mapInputVarList.Add(new DataMappingInputColumn { ColumnName = hdrs[iv], ColumnNumber = i, QiVariableName = hdrs[qiv] });
                    }
                }

                // A missing map file, or one holding only its header, leaves the list empty. The
                // list is then built from the input file's columns, and needToRecreateMap makes
                // the loop below assign targets. Without headings, a column's name is its position
                // and its target comes from the current mapping's entry at that position.
                if (mapInputVarList == null || mapInputVarList.Count == 0)
                {
                    needToRecreateMap = true;
                    for (var i = 0; i < colname.Length; i++)
                    {
                        if (firstRowIsColumnHeadings == true)
                            mapInputVarList.Add(new DataMappingInputColumn { ColumnName = colname[i], ColumnNumber = i + 1 });
                        else
                        {
                            //look inside the current mapping
                            var col = Global.CurrentMapping == null || !Global.CurrentMapping.IsValid ? null : Global.CurrentMapping.cols.FirstOrDefault(x => x.inputColPosition == (i + 1));
                            var outCol = col == null ? null : col.targetColumn;

                            mapInputVarList.Add(new DataMappingInputColumn { ColumnNumber = i + 1, ColumnName = (i + 1).ToString(), QiVariableName = outCol });
                        }
                    }
                }

                foreach (var dmiv in mapInputVarList)
                {
                    // Nameless entries cannot be matched by name and are left as they are.
                    if (dmiv.ColumnName == null) continue;

                    // When rebuilding, a column first takes the target whose name equals its own
                    // after trimming and upper-casing, so " Age " matches "AGE".
                    if (needToRecreateMap) dmiv.QiVariableName = qiVarListTmp.FirstOrDefault(x => x.TargetColumn.Trim().ToUpper() == dmiv.ColumnName.Trim().ToUpper())?.TargetColumn;
                    if (automatchProperties != null)
                    {
                        // Rules are looked up by heading text unless a valid current mapping is
                        // positional. In that case each rule's ColumnHeading is parsed as an int
                        // and compared with ColumnNumber.
                        var dmivInAutoMatch = currentMapping == null || !currentMapping.IsValid || currentMapping.MappingType == MappingType.ByName ? 
                                              automatchProperties.FirstOrDefault(x => x.ColumnHeading.Trim().ToUpper() == dmiv.ColumnName.Trim().ToUpper()) : 
                                              automatchProperties.FirstOrDefault(x => int.Parse(x.ColumnHeading) == dmiv.ColumnNumber);

                        if (dmivInAutoMatch != null)
                        {
                            var qivInDataset = qiVarListTmp.FirstOrDefault(x => x.TargetColumn == dmivInAutoMatch.TargetColumn);
                            // A rule hit overrides the name match. If the rule's target is not a
                            // dataset column, this sets the name to null.
                            if (needToRecreateMap) dmiv.QiVariableName = qivInDataset?.TargetColumn;
                            // IsRequired is set even for a list loaded from the map file, because
                            // it comes from the dataset column and not from the file.
                            dmiv.IsRequired = qivInDataset != null && qivInDataset.IsRequired;
                        }
                    }
                }

                List<object> hdrs_spl = new List<object>();
                // Without headings, a synthetic first row "1", "2", … is added, one entry per
                // input column, so the grid still has a heading row.
                if (firstRowIsColumnHeadings == false) //if no header becomes 1, 2, 3....
                {
                    var hdr = new string[mapInputVarList.Count()];
                    for (var i = 0; i < mapInputVarList.Count(); i++)
                    {
                        hdr[i] = (i + 1).ToString();
                    }
                    hdrs_spl.Add(hdr);
                }

                hdrs_spl.AddRange(f.GetSampleDataFromInputFile());
                // Each row gets its index in front, so the heading row starts with "0" and the
                // first sample row with "1". The cast requires every sample row to be a string[].
                for (var i = 0; i < hdrs_spl.Count(); i++)
                {
                    var temp = ((string[])hdrs_spl[i]).ToList();
                    temp.Insert(0, i.ToString());
                    hdrs_spl[i] = temp;
                }

                mappJson.Add("InputVars", mapInputVarList);
                mappJson.Add("QIVars", qiVarListTmp);
                mappJson.Add("SampleData", hdrs_spl);

                // Stored so that SetMapping can fall back to it when it gets no list.
                _sessionConfig.AddOrUpdateConfig(nameof(SessionConfig.configs.MapInputVarList), JsonConvert.SerializeObject(mapInputVarList));
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error getting mapping", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return mappJson;
        }

        /// <summary>
        /// Treats null, "" or the text "null" as no list and reuses the one stored by GetMapping.
        /// It records the map file path and list in the config, writes the map file, and returns
        /// WriteInputFileMapped's bool boxed as an object.
        /// </summary>
        public object SetMapping(string inputVars)
        {
            if (inputVars == "null" || inputVars == "" || inputVars == null)
            {
                inputVars = _sessionConfig.GetConfigValue("MapInputVarList");
            }

            List<DataMappingInputColumn> mapList = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(inputVars);
            string mapFile = Global.GetMapFileName(_sessionConfig);

            _sessionConfig.AddOrUpdateConfig(nameof(SessionConfig.configs.MapFile), mapFile);
            _sessionConfig.AddOrUpdateConfig(nameof(SessionConfig.configs.MapInputVarList), inputVars);

            // CreateText replaces any existing map file, which GetMapping then reads back in place
            // of rebuilding from the input file.
            using (StreamWriter sr = File.CreateText(mapFile))
            {
                sr.WriteLine("Qi Variable,Input Variable");
                //same varible twice can appear in maplist
                foreach (var line in mapList)
                {
                    sr.WriteLine(line.QiVariableName + "," + line.ColumnName);
                }
                sr.Close();
            }
            var res = WriteInputFileMapped(mapList);

            return res;
        }

        /// <summary>
        /// Returns true once the mapped file is fully written. Any exception is shown and logged,
        /// and false is returned.
        /// </summary>
        private bool WriteInputFileMapped(IEnumerable<DataMappingInputColumn> mapInputVarList)
        {
            var result = false;
            try
            {
                //doing dictionary that we will need to find corresponding qivariable by TargetColumn
                var qiVarDic = _dataTypeSettingRepository.GetDatasetColumns(Global.FileUploadDataType, _sessionConfig, Global).GroupBy(x => x.TargetColumn).ToDictionary(x => x.Key, y => y.First().ColumnHeading);

                // The output path is stored in the config so later steps can find the mapped file.
                var outputFileName = Global.GetMappedFileName(_sessionConfig);
                _sessionConfig.AddOrUpdateConfig(nameof(SessionConfig.configs.MappedInputFile), outputFileName);

                var firstRowIsColumnHeadings = Global.CurrentMapping == null ? true : Global.CurrentMapping.firstRowIsColumnHeadings;

                var theFile = _sessionConfig.GetConfigValue("InputFile");
                // The whole input file is read into memory, because it is copied line by line
                // after the header is built.
                string[] lines = File.ReadAllLines(theFile, System.Text.Encoding.UTF8); //include all the whitespaces, t
                List<string> mappedHdr = new List<string>();
                string mappedHdrFinal = string.Empty;

                //create header line output file.
                if (lines != null && lines.Length > 0)
                {
                    //check if it's tab of Comma
                    char spSep = Global.OtherOptions.SelSeparator == "Comma" ? ',' : '\t';

                    // first process Headers
                    var inputFileHeaders = lines[0].Split(spSep);

                    //generate new Header File
                    if (firstRowIsColumnHeadings == true) // check in mapping preferences also
                    {
                        // Each input heading is looked up in the map list by exact, case-sensitive
                        // name. The target it maps to is then translated into the dataset's
                        // ColumnHeading through qiVarDic. A target absent from qiVarDic is written
                        // unchanged, and an unmapped heading becomes empty. For example, headings
                        // "a,b" with only b mapped give ",<b's dataset heading>".
                        foreach (var inputFileLineHeader in inputFileHeaders)
                        {
                            var qivNameFromMapFile = mapInputVarList.FirstOrDefault(mvar => mvar.ColumnName == inputFileLineHeader)?.QiVariableName;

                            string qivFinalName = qivNameFromMapFile == null || !qiVarDic.ContainsKey(qivNameFromMapFile) ? qivNameFromMapFile ?? string.Empty : qiVarDic[qivNameFromMapFile];
                            mappedHdr.Add(qivFinalName);
                        }
                    }
                    else
                    {
                        //this was set up when the mapping screen was first loaded and if the radio button changes then this should get reset also.
                        for (int inputFileLineHeader = 0; inputFileLineHeader < inputFileHeaders.Length; inputFileLineHeader++)
                        {   //***FIND  USING THE INPUT FILE POSITION (COL 1 = 1)
                            // Positional files take targets from Global.CurrentMapping, not from
                            // the list passed in, so edits to that list do not affect this header.
                            ColEntry col = Global.CurrentMapping == null || !Global.CurrentMapping.IsValid ? null : Global.CurrentMapping.cols.FirstOrDefault(x => x.inputColPosition == (inputFileLineHeader + 1));
                            string qiNameFromMapFile = col == null ? null : col.targetColumn;

                            string qivFinalName = qiNameFromMapFile == null || !qiVarDic.ContainsKey(qiNameFromMapFile) ? qiNameFromMapFile ?? string.Empty : qiVarDic[qiNameFromMapFile];
                            mappedHdr.Add(qivFinalName);
                        }
                    }
                }
                //only save new header that was created Including all the 'something,,aa' cases
                mappedHdrFinal = String.Join(',', mappedHdr);

                // The header is always joined with commas, whatever the input separator.
                using (StreamWriter sr = File.CreateText(outputFileName))
                {
                    sr.WriteLine(mappedHdrFinal);

                    //now process every other line
                    var start = 0;
                    // When the file has headings, its first line is replaced by the mapped header.
                    // Otherwise every line, including the first, is copied as data.
                    if (firstRowIsColumnHeadings == true)
                        start = 1;
                    for (int j = start; j < lines.Length; j++)
                    {
                        if (Global.OtherOptions.SelSeparator == "Comma")
                        {
                            // Lines are copied as they are, so a quoted field containing a comma
                            // keeps its quotes and stays one column.
                            sr.WriteLine(lines[j]);
                        }
                        else
                        {
                            // For tab-separated input, all double quotes are removed first. Each
                            // line is then split on tabs, each field is passed through
                            // ReportGenerator.EscapeCsvValue, and the fields are joined with
                            // commas, so the output is comma-separated like the header.
                            sr.WriteLine(string.Join(",", lines[j].Replace("\"", "").Split('\t').Select(ReportGenerator.EscapeCsvValue)));
                        }
                    }
                    sr.Close();
                }
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                Logger.ShowError("", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return result;
        }
    }
}
