/*
 * Produces the list of denominator group names from the header line of POPFILE.txt, under
 * Data/ParmFiles next to the assembly. It skips the first five space-separated tokens and returns
 * the rest sorted in descending order. A missing file, a short header or a read failure raises the
 * error event tagged "GetDenominators" instead of a result.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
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
    [Generator("PQE", "getdenominators")]
    public class DenomiatorList : ResultGeneratorBase<List<string>>
    {
        

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetDenominators());
        }

        private void GetDenominators() {
            string filePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "ParmFiles", "POPFILE.txt");
            if (!File.Exists(filePath)) {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = "GetDenominators",
                    Message = "POP file not found.",
                    StackTrace = null,
                });
                return;
            }

            try {
                // An empty file makes First throw, and the catch below reports it.
                var txt = File.ReadLines(filePath).First();
                // A header with exactly five tokens passes this check and yields an empty list.
                if (txt.Split(' ',StringSplitOptions.RemoveEmptyEntries).Length <5) {
                    OnErrorOccurred(new ErrorCallBackEvent()
                    {
                        Processor = "GetDenominators",
                        Message = "POP file header is not in correct format.",
                        StackTrace = null,
                    });
                    return;
                }
                // For example, the header "a b c d e G1 G3 G2" gives ["G3","G2","G1"]. Repeated
                // spaces do no harm because empty entries are removed.
                var groups = txt.Split(' ',StringSplitOptions.RemoveEmptyEntries).Skip(5).OrderByDescending(x => x);
                OnResultGenerated(new ResultCallBackEvent<List<string>>()
                    {
                        Result = groups.ToList()
                    });
            }
            catch (Exception ex) {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = "GetDenominators",
                    Message = "Error reading POP file: " + ex.Message,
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
