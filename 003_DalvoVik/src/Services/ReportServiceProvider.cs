/*
 * Fetches lookup data for a module from a generation orchestrator and hands it back to callers
 * synchronously. Each query method builds a GenParams with its own action string, the module and
 * the data version stored at construction, and adds at most one extra named parameter. It then
 * runs the orchestrator on a thread-pool task and blocks with Wait until that task completes.
 * Progress and error events are only logged through the two private handlers. The result callback
 * overwrites a local that starts as an empty collection or empty string, so a run that reports an
 * error instead of a result gives the caller that empty default.
 */
using DalvoVik.Business;
using DalvoVik.Generator;
using DalvoVik.Generator.Common.Indicators.Models;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace DalvoVik.Services
{
    public class ReportServiceProvider
    {
        /// <summary>
        /// Read once in the constructor and sent as the version of every request, so all queries
        /// from one instance target the same data version.
        /// </summary>
        private readonly string _version;
        private readonly GenOrchestrator _genOrchestrator;

        /// <summary>
        /// Passed to every Logger.Log call; the field has the same name as its type.
        /// </summary>
        private readonly Global Global;

        public ReportServiceProvider(SessionConfig session, GenOrchestrator genOrchestrator, Global global)
        {
            // Read only here, so a later change to this session setting is not seen by an existing
            // instance.
            this._version = session.GetConfigValue("Current Data Version");
            this._genOrchestrator = genOrchestrator;
            this.Global = global;
        }

        /// <summary>
        /// Returns the nested dictionary produced by the "getcountyname" action, or an empty one if
        /// no result was delivered.
        /// </summary>
        internal Dictionary<string, Dictionary<string, string>> GetCountyNames(string module)
        {
            var counties = new Dictionary<string, Dictionary<string, string>>();

            var genParams = new GenParams()
            {
                action = "getcountyname",
                module = module,
                version = this._version
            };

            // The await runs on a thread-pool thread, so its continuation does not need the
            // caller's synchronization context, which Wait is blocking; an exception thrown by Run
            // reaches the caller wrapped in an AggregateException from Wait.
            Task.Run(async () =>
            {
                // The type argument tells the orchestrator what result type to deliver; the
                // generation id callback is ignored.
                await _genOrchestrator.Run<Dictionary<string, Dictionary<string, string>>>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        // Replaces the empty default; because the outer task is awaited with Wait,
                        // this assignment is visible to the return below only if the callback ran
                        // before Run completed.
                        counties = result;
                    });
            }).Wait();


            return counties;
        }

        /// <summary>
        /// Returns the QIFormat list for the given stratifiers, or an empty list when no result
        /// arrives.
        /// </summary>
        internal List<QIFormat> GetStratifierCodes(string module, string stratifiers)
        {
            var stratifierCodes = new List<QIFormat>();

            var genParams = new GenParams()
            {
                action = "getstratifiercodelist",
                module = module,
                version = this._version
            };

            // The stratifiers string is passed through unchanged under the key "stratifiers"; the
            // orchestrator interprets its format.
            genParams.parameters.Add("stratifiers", stratifiers);

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<List<QIFormat>>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        stratifierCodes = result;
                    });
            }).Wait();


            return stratifierCodes;
        }

        /// <summary>
        /// Same pattern with a "target" parameter; the default is a new IndicatorsList rather than
        /// null, so callers get an empty object on failure.
        /// </summary>
        internal IndicatorsList GetIndicators(string target, string module)
        {
            var indicators = new IndicatorsList();

            var genParams = new GenParams()
            {
                action = "getindicatorslist",
                module = module,
                version = this._version
            };

            // Adding to parameters assumes GenParams creates that collection itself, since the
            // initializer above does not set it.
            genParams.parameters.Add("target", target);

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<IndicatorsList>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        indicators = result;
                    });
            }).Wait();


            return indicators;
        }

        /// <summary>
        /// Returns the stratifier list as one string, "" if nothing was delivered; the
        /// GetStratifierCodes argument takes a string of this same type.
        /// </summary>
        internal string GetStratifiers(string module)
        {
            var stratifers = "";

            var genParams = new GenParams()
            {
                action = "getstratifiers",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<string>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        stratifers = result;
                    });
            }).Wait();


            return stratifers;
        }

        /// <summary>
        /// Returns reference values keyed by string, empty if the run delivered no result.
        /// </summary>
        internal Dictionary<string, double> GetPopulationRef(string module)
        {
            var populationRef = new Dictionary<string, double>();

            var genParams = new GenParams()
            {
                action = "getpopulationref",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<Dictionary<string, double>>(genParams,
                    generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },         
                    result =>
                    {
                        populationRef = result;
                    });
            }).Wait();
            
            return populationRef;
        }

        /// <summary>
        /// Returns the report variable list as a single string; an empty string means no result
        /// callback fired.
        /// </summary>
        internal string GetReportVariable(string module)
        {
            var reportVariables = "";

            var genParams = new GenParams()
            {
                action = "getreportvariablelist",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<string>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        reportVariables = result;
                    });
            }).Wait();


            return reportVariables;
        }

        /// <summary>
        /// Returns the composite indicator list as a string; "" on no result.
        /// </summary>
        internal string GetCompositeIndicatorList(string module)
        {
            var compositeIndicators = "";

            var genParams = new GenParams()
            {
                action = "getcompositeindicatorlist",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<string>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        compositeIndicators = result;
                    });
            }).Wait();


            return compositeIndicators;
        }

        /// <summary>
        /// Only logs; it does not throw or record failure, so the calling query still returns its
        /// empty default and the caller cannot tell an error from an empty answer.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent error)
        {
            Logger.Log(error.Message, Global);
        }

        /// <summary>
        /// Progress events can carry no text; only non-empty messages are logged.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent progress)
        {
            var message = progress.Message;
            // Skipping null or "" keeps blank lines out of the log, and a null message never
            // reaches Logger.Log.
            if (!string.IsNullOrEmpty(message))
            {
                Logger.Log(message, Global);
            }
        }

        /// <summary>
        /// Returns the denominator names for the module, or an empty list if no result was
        /// delivered.
        /// </summary>
        internal List<string> GetDenominators(string module)
        {
            var denominators = new List<string>();

            var genParams = new GenParams()
            {
                action = "getdenominators",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<List<string>>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        denominators = result;
                    });
            }).Wait();


            return denominators;
        }

        /// <summary>
        /// Sends the code set name under the "codename" key with the "getcodelist" action and
        /// returns the data as one string, "" if none.
        /// </summary>
        internal string GetCodeSetList(string module, string codename)
        {
            var codeSetData = "";

            var genParams = new GenParams()
            {
                action = "getcodelist",
                module = module,
                version = this._version
            };

            genParams.parameters.Add("codename", codename);

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<string>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        codeSetData = result;
                    });
            }).Wait();


            return codeSetData;
        }

        /// <summary>
        /// Returns the states with visit links as one string; like the other string queries it
        /// gives "" when the run yields no result.
        /// </summary>
        internal string GetStatesWithVisitLinks(string module)
        {
            var statesWithVisitLinks = "";

            var genParams = new GenParams()
            {
                action = "getstateswithvisitlinks",
                module = module,
                version = this._version
            };

            Task.Run(async () =>
            {
                await _genOrchestrator.Run<string>(genParams,
                generationId => { },
                    progress =>
                    {
                        OutputHandler(progress);
                    },
                    error =>
                    {
                        OutputErrorHandler(error);
                    },
                    result =>
                    {
                        statesWithVisitLinks = result;
                    });
            }).Wait();


            return statesWithVisitLinks;
        }
    }
}
