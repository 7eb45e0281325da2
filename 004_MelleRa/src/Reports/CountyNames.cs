/*
 * Loads county lookup data from lookupcounty.json in the assembly's Data folder and reports it as
 * a dictionary of string-keyed dictionaries. Generate runs the read on a worker thread. A missing
 * file, or a read or parse failure, raises the error event tagged "GetCounties" instead of a
 * result.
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

namespace MelleRa.Reports
{
    [Generator("PQE", "getcountyname")]
    internal class CountyNames : ResultGeneratorBase<Dictionary<string, Dictionary<string, string>>>
    {
       

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetCounties());
        }

        private void GetCounties() {
            string filePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "lookupcounty.json");
            if (!File.Exists(filePath)) {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = "GetCounties",
                    Message = "County file not found.",
                    StackTrace = null,
                });
                // Returning here means no result event is raised for this request.
                return;
            }

            try {
                Dictionary<string, Dictionary<string, string>> list;
                using (StreamReader reader = new StreamReader(filePath))
                {
                    string json = reader.ReadToEnd();
                    // The JSON must be an object whose values are objects of string values; any
                    // other shape throws and is reported by the catch below.
                    list = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                }
                
                OnResultGenerated(new ResultCallBackEvent<Dictionary<string, Dictionary<string, string>>>()
                    {
                        Result = list
                    });
            }
            catch (Exception ex) {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = "GetCounties",
                    Message = "Error reading county file: " + ex.Message,
                    StackTrace = ex.StackTrace,
                });
            }
        }

        /// <summary>
        /// No parameters are read, so any arguments pass.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            
        }
    }
}
