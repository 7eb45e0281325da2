/*
 * Loads lookupcounty.json from the Data folder beside the assembly and deserializes it as a map
 * from string keys to string-to-string maps. That nested dictionary is returned through the result
 * event. A missing file, or a read or parse failure, ends with an error event tagged GetCounties,
 * and no result is sent in those cases.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PSIGenerator.Helpers;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getcountyname")]
    class CountyNames : ResultGeneratorBase<Dictionary<string, Dictionary<string, string>>>
    {
		public override async Task Generate(GenParams args, CancellationToken cancellationToken)
		{
            await Task.Run(() => GetCounties());
        }

        private void GetCounties()
        {
            // Specify the path to your JSON file.
            string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "lookupcounty.json");
            // After the error event the method simply ends, because the result is sent only from
            // the else branch.
            if (!File.Exists(filePath))
            {
                this.OnErrorOccurred(new ErrorCallBackEvent { Processor = "GetCounties", Message = $"County file not found.", StackTrace = null });
            }
            else
            {
                try
                {
                    Dictionary<string, Dictionary<string, string>> rsltCounties;
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        // Read the JSON file
                        string jsonData = reader.ReadToEnd();

                        // Deserialize the JSON data into a .NET data structure
                        rsltCounties = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonData);
                    }
                    // A file holding only the JSON literal null deserializes to null, which is
                    // passed on as the result unchanged.
                    OnResultGenerated(new ResultCallBackEvent<Dictionary<string, Dictionary<string, string>>>() { Result = rsltCounties });;
                }
                catch (Exception ex)
                {
                    this.OnErrorOccurred(new ErrorCallBackEvent { Processor = "GetCounties", Message = $"Error reading county file: {ex.Message}", StackTrace = ex.StackTrace });

                }
            }
        }
        /// <summary>
        /// Accepts any parameters; none are read.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            
        }
    }
}
