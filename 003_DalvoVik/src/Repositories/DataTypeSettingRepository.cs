/*
 * Reads and writes per-data-type settings stored as rows keyed by data type and setting key, some
 * holding JSON lists. GetLookupVariables and GetDatasetColumns deserialize such a list and may pad
 * it. Padding happens only when the list holds some numbered diagnosis or procedure entries but
 * fewer than the configured maximums, and it clones the highest-numbered entry up to that maximum.
 * The padded lists exist only in memory, and UpdateValue is the only method here that writes to
 * the database.
 */
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DalvoVik.Business;

namespace DalvoVik.Repositories
{
    public class DataTypeSettingRepository
    {
        /// <summary>
        /// Rows read through GetValue stay tracked by this context, which is what lets UpdateValue
        /// save an edited value.
        /// </summary>
        private readonly QIContext _context;

        /// <summary>
        /// Each instance builds its own SQLite context from the static connection string, so
        /// repositories do not share a change tracker.
        /// </summary>
        public DataTypeSettingRepository()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;

            _context = new QIContext(options);
        }

        /// <summary>
        /// Returns the first row matching both keys, or null when none does.
        /// </summary>
        public DataTypeSetting GetValue(string dataType, string settingKey)
        {
            return _context.DataTypeSettings.FirstOrDefault(x => x.DataType == dataType && x.SettingKey == settingKey);
        }
        
        /// <summary>
        /// The LookupVariables row must exist, since its Value is read directly. For example, 18
        /// matching diagnosis entries with MaxDiags of 25 make "Diagnosis Code 18" the clone
        /// source, and entries 19 through 25 are appended.
        /// </summary>
        public List<LookupVariable> GetLookupVariables(string dataType, Global Global)
        {
            var settingsJson = GetValue(dataType,"LookupVariables").Value;

            var lookupVariables = JsonConvert.DeserializeObject<List<LookupVariable>>(settingsJson);

            int diagCount = lookupVariables.Where(lv => lv.QI_Variable.StartsWith("Diagnosis Code") || lv.QI_Variable.Equals("Principal Diagnosis")).Count();
            int procCount = lookupVariables.Where(lv => lv.QI_Variable.StartsWith("Procedure Code") || lv.QI_Variable.Equals("Principal Procedure")).Count();

            // Padding needs a count above zero and a positive shortfall, so a list with no such
            // entries, or one already at or over the maximum, is returned as read.
            int diagDifffCount = Global.OtherOptions.MaxDiags - diagCount;
            int procDifffCount = Global.OtherOptions.MaxProcs - procCount;

            if (diagCount > 0 & diagDifffCount > 0)
            {
                AddExtraLookupVariable(diagCount, Global.OtherOptions.MaxDiags, lookupVariables, "Diagnosis Code");
                // Present-on-admission entries reuse the diagnosis count, so nothing is added
                // unless an entry is named exactly "Present on Admission {diagCount}".
                AddExtraLookupVariable(diagCount, Global.OtherOptions.MaxDiags, lookupVariables, "Present on Admission");
            }

            if (procCount > 0 & procDifffCount > 0)
            {
                AddExtraLookupVariable(procCount, Global.OtherOptions.MaxProcs, lookupVariables, "Procedure Code");
                AddExtraLookupVariable(procCount, Global.OtherOptions.MaxProcs, lookupVariables, "Days to Procedure");
            }

            return lookupVariables;
        }

        /// <summary>
        /// Counts come from Description prefixes, while the clone source is found by a
        /// ColumnHeading such as DX18, so both naming schemes must agree on numbering.
        /// </summary>
        public List<DatasetColumn> GetDatasetColumns(string dataType, SessionConfig sessionConfig, Global Global)
        {
            var settingsJson = GetValue(dataType, "DatasetColumns").Value;

            var qiVars = JsonConvert.DeserializeObject<List<DatasetColumn>>(settingsJson);

            int diagCount = qiVars.Where(x => x.Description.StartsWith("ICD-10-CM Diagnosis Code")).Count();
            int procCount = qiVars.Where(x => x.Description.StartsWith("ICD-10-CM Procedure Code")).Count();

            int diagDifffCount = Global.OtherOptions.MaxDiags - diagCount;
            int procDifffCount = Global.OtherOptions.MaxProcs - procCount;

            if (diagCount > 0 & diagDifffCount > 0)
            {
                AddExtraDataColumns(diagCount, diagDifffCount, Global.OtherOptions.MaxDiags, qiVars, "DX");
                AddExtraDataColumns(diagCount, diagDifffCount, Global.OtherOptions.MaxDiags, qiVars, "DXPOA");
            }

            if (procCount > 0 & procDifffCount > 0)
            {
                AddExtraDataColumns(procCount, procDifffCount, Global.OtherOptions.MaxProcs, qiVars, "PR");
                AddExtraDataColumns(procCount, procDifffCount, Global.OtherOptions.MaxProcs, qiVars, "PRDAY");
            }

            return qiVars;
        }

        /// <summary>
        /// Returns true whether or not a row matched, so an unknown key writes nothing yet still
        /// reports success; save errors are rethrown.
        /// </summary>
        public bool UpdateValue(string dataType, string settingKey, string value)
        {
            var item = GetValue(dataType, settingKey);

            try
            {
                if (item is not null)
                {
                    item.Value = value;
                    _context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Locates the column headed {dataType}{itemCount}; without one, nothing changes. Otherwise
        /// every column sorted after it moves down by diffCount before clones numbered itemCount+1
        /// to maxCount are appended. Example: DX18 at SortOrder 40, MaxDiags 25, diffCount 7:
        /// columns at 41 and later move to 48 and later, and DX19 to DX25 are added, each given
        /// SortOrder 41.
        /// </summary>
        private void AddExtraDataColumns(int itemCount, int diffCount, int maxCount, List<DatasetColumn> qiVars, string dataType)
        {
            var lastOne = qiVars.FirstOrDefault(qi => qi.ColumnHeading == $"{dataType}{itemCount}");

            if (lastOne is not null)
            {
                foreach (var item in qiVars)
                {
                    if (item.SortOrder > lastOne.SortOrder)
                    {
                        item.SortOrder = item.SortOrder + diffCount;
                    }
                }

                for (int i = itemCount + 1; i <= maxCount; i++)
                {
                    var newItem = Global.CloneDataColumn(lastOne);

                    // Code columns pair their null check with the previous code number, while POA
                    // and days columns pair with the code of the same number; any other dataType
                    // leaves an unchanged copy.
                    switch (dataType)
                    {
                        case "DX":
                            newItem.TargetColumn = $"Diagnosis Code {i}";
                            newItem.Description = $"ICD-10-CM Diagnosis Code {i}. (Secondary diagnoses or E-code)";
                            newItem.DatabaseNumber = i;
                            newItem.ColumnHeading = $"{dataType}{i}";
                            newItem.PairedNullCheck = $"Diagnosis Code {i - 1}";
                            newItem.SortOrder = lastOne.SortOrder + 1;
                            break;
                        case "DXPOA":
                            newItem.TargetColumn = $"Present on Admission {i}";
                            newItem.Description = $"Diagnosis Code {i} is present on admission";
                            newItem.DatabaseNumber = i;
                            newItem.PairedNullCheck = $"Diagnosis Code {i}";
                            newItem.ColumnHeading = $"{dataType}{i}";
                            newItem.SortOrder = lastOne.SortOrder + 1;
                            break;
                        case "PR":
                            newItem.TargetColumn = $"Procedure Code {i}";
                            newItem.Description = $"ICD-10-CM Procedure Code {i}. (secondary procedures)";
                            newItem.DatabaseNumber = i;
                            newItem.PairedNullCheck = $"Procedure Code {i - 1}";
                            newItem.ColumnHeading = $"{dataType}{i}";
                            newItem.SortOrder = lastOne.SortOrder + 1;
                            break;
                        case "PRDAY":
                            newItem.TargetColumn = $"Days to Procedure {i}";
                            newItem.Description = $"Days from Admission to Procedure {i}. (secondary procedures)";
                            newItem.DatabaseNumber = i;
                            newItem.PairedNullCheck = $"Procedure Code {i}";
                            newItem.ColumnHeading = $"{dataType}{i}";
                            newItem.SortOrder = lastOne.SortOrder + 1;
                            break;
                    }

                    qiVars.Add(newItem);
                }
            }
        }

        /// <summary>
        /// Clones the entry named "{dataType} {itemCount}" once per missing number, renaming only
        /// QI_Variable, and appends the clones to the end of the list.
        /// </summary>
        private void AddExtraLookupVariable(int itemCount, int maxCount, List<LookupVariable> qiVars, string dataType)
        {
            var lastOne = qiVars.FirstOrDefault(qi => qi.QI_Variable == $"{dataType} {itemCount}");

            if (lastOne is not null)
            {
                for (int i = itemCount + 1; i <= maxCount; i++)
                {
                    var newItem = Global.CloneLookupVariable(lastOne);

                    newItem.QI_Variable = $"{dataType} {i}";

                    qiVars.Add(newItem);
                }
            }
        }
    }
}
