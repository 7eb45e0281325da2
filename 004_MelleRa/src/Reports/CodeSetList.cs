/*
 * Answers a request for code-set details. It looks up a description for the given code name and
 * the matching format records from two CSV files in the Data folder next to the assembly, then
 * reports both as one JSON string. ParseArgs first insists that the only parameter is codename;
 * Generate reads it and runs the lookup on a worker thread. Failures are reported through the
 * error event rather than thrown.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Common.SetNewDescriptions;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace MelleRa.Reports
{
    [Generator("PQE", "getcodelist")]
    public class CodeSetList : ResultGeneratorBase<string>
    {

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            string codename = args.parameters["codename"];
            await Task.Run(() => GetCodeSetList(codename));
        }

        private async Task GetCodeSetList(string codename) {
            try {
                string setNameFilePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "Set_Name_Description.csv");
                var setNameDescriptionProvider = new SetNameDescriptionsProvider(setNameFilePath);
                // The description is looked up with the whole codename, commas included, while the
                // format matching below splits it.
                var setNameDescription = setNameDescriptionProvider.GetDescription(codename);

                string formatsFilePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "PQE_Formats.csv");
                var outList = new List<QIFormat>();
                var qiFormatList = QIFormatsProvider.GetCSVResource(formatsFilePath);
                // A list such as "A,B" collects the exact-name matches for A, then those for B,
                // keeping input order. A name given twice contributes its formats twice.
                if (codename.Contains(",")) {
                    string[] fmts = codename.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string fmtValue in fmts) {
                        outList.AddRange(qiFormatList.Where(p => p.Name == fmtValue).ToList());
                    }
                }
                else {
                    outList.AddRange(qiFormatList.Where(p => p.Name == codename).ToList());
                }
               
                // The anonymous object serializes to JSON with the properties SetNameDescription
                // and QIFormats.
                OnResultGenerated(new ResultCallBackEvent<string>(){
                        Result = JsonConvert.SerializeObject(new
                        {
                            SetNameDescription = setNameDescription,
                            QIFormats = outList
                        })
                    });
                
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Message = ex.Message,
                    StackTrace = ex.StackTrace
                });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Any extra parameter fails validation, even when codename is also present.
            if (args.parameters.Count!=1) {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("codename")) {
                throw new ArgumentException("Error: Code name was not provided"); 
            }
        }
    }
}
