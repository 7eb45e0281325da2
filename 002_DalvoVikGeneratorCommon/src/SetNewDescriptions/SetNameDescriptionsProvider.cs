/*
 * Loads a two-column CSV from the path given to the constructor into SetNames, mapping column 0 to
 * column 1. GetDescription then looks up keys in that dictionary. The file is read once, eagerly,
 * so a missing or unreadable file makes construction throw.
 */
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;

namespace DalvoVik.Generator.Common.SetNewDescriptions
{
    public class SetNameDescriptionsProvider
    {
        public Dictionary<string, string> SetNames { get; set; }

        public SetNameDescriptionsProvider(string setNameFilePath)
        {
            SetNames = GetCSVResourceAsDictionary(setNameFilePath);
        }

        public Dictionary<string, string> GetCSVResourceAsDictionary(string setNameFilePath)
        {
            var assembly = typeof(SetNameDescriptionsProvider).Assembly;
            string[] resourceNames = assembly.GetManifestResourceNames();
            Dictionary<string, string> setNames = new Dictionary<string, string>();
            string key = null, val = null;
            using (var reader = new StreamReader(setNameFilePath))
            {
                using (var csv = new CsvReader(reader))
                {
                    csv.Configuration.MissingFieldFound = null;
                    // No header row is skipped, so every row, including the first, is loaded as
                    // data.
                    while (csv.Read())
                    {
                        key = csv.GetField(0);
                        val = csv.GetField(1);
                        // A repeated key makes Add throw ArgumentException, and construction
                        // fails.
                        if (key != null && val != null)
                            setNames.Add(key, val);
                    }
                }
            }            
            return setNames;
        }

        public string GetDescription(string key)
        {
            // An unknown key returns an empty string, while a null key makes ContainsKey throw
            // ArgumentNullException.
            if (SetNames.ContainsKey(key))
            {
                return SetNames[key];
            }
            return "";
        }

    }
}
