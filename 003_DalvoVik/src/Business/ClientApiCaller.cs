/*
 * Runs an automation script: a JSON file whose "version" must appear in the
 * SupportAutomationVersion list of appsettings.json and whose apiServices array names in-process
 * controller methods to call in order. RunApisFromFile checks the path, the file, the JSON and the
 * version, and each failure returns its own ReturnCode after writing to the console, the error
 * logger and the per-session HTML log kept by AutomationList. It then fills the shared Global
 * automation fields, passes the array to ExecuteAPIs, and clears those fields in a finally block
 * whatever the outcome. ExecuteAPIs maps each URL to a service type and method by reflection,
 * resolves the service from a DI scope, invokes it and checks a configurable error flag on the
 * result. For methods marked as background work it then polls progress methods and draws a
 * progress bar, and the first failing entry stops the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalvoVik.Attributes;
using DalvoVik.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvoVik.Helpers;
using System.IO;
using System.Threading;
using System.Web;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Security.Claims;

namespace DalvoVik.Business
{
    public class ClientApiCaller
    {
        /// <summary>
        /// Both bar strings must stay exactly 50 characters, because they are indexed by percent /
        /// 2 to build a bar of 50 cells.
        /// </summary>
        const string PROGRESS_BAR_REMAINING = "                                                  ";
        const string PROGRESS_BAR_DONE = "##################################################";
        /// <summary>
        /// Eight spinner frames, matching the modulo 8 used to advance curCount.
        /// </summary>
        const string PROGRESS_ANIMATION = "\\|/-\\|/-";
        // This is the host's service provider that can resolve all the DI instances

        private IServiceProvider _serviceProvider;
        /// <summary>
        /// The Global instance passed in is written by RunApisFromFile at the start and end of each
        /// run, so code it calls can read the current run's settings from it.
        /// </summary>
        private readonly Global Global;

        // Custom constructor to pass the host's service provider
        public ClientApiCaller(IServiceProvider serviceProvider, Global global)
        {
            // This may be null; ExecuteAPIs then builds its own provider on first use and stores
            // it back in this field.
            _serviceProvider = serviceProvider;
            this.Global = global;
        }
        /// <summary>
        /// Checks run in a fixed order: empty path (InvalidParameters), missing file
        /// (FileNotFound), unreadable JSON (UnspecifiedError), unsupported version
        /// (CompatibilityError). Only after all pass are the APIs executed.
        /// </summary>
        public ReturnCode RunApisFromFile(string autofileLoc, string automationInput, string automationMapping, string automationExportLoc, string automationIsAppend, string automationDataVersion, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal)
        {
            // The session log is emptied first, so it holds only this run's messages.
            AutomationList.ClearLogDictionary(dalvoVikSessionId, "");
            // Only the empty string is caught here; a null path passes on to File.Exists, which
            // returns false, and so yields FileNotFound.
            if (autofileLoc == "")
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine("\nPlease specify the automation script file location.\n");
                Console.ForegroundColor = ConsoleColor.White;                
                Logger.ShowError("Please specify the script file location.", Global);
                AutomationList.AddToLogDictionary(dalvoVikSessionId, "<br/>Please specify the automation script file location.<br/>");
                return ReturnCode.InvalidParameters;
            }

            if (!File.Exists(autofileLoc))
            {
                string errmsg = "Automation file \"" + autofileLoc + "\" does not exist";
                Console.ForegroundColor = ConsoleColor.Red;                
                Console.Error.WriteLine(errmsg);
                Console.ForegroundColor = ConsoleColor.White;
                Logger.ShowError(errmsg, Global);
                AutomationList.AddToLogDictionary(dalvoVikSessionId, "<br/>" + errmsg + "<br/>");
                return ReturnCode.FileNotFound;
            }

            bool isSupport = false;
            JObject joExec;
            try
            {
                // The file is parsed here only to read its version; a parse error returns
                // UnspecifiedError with the exception message.
                joExec = JObject.Parse(File.ReadAllText(autofileLoc));
            }
            catch (Exception e)
            {
                string errmsg = e.Message;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(errmsg);
                Console.ForegroundColor = ConsoleColor.White;
                Logger.ShowError(errmsg, Global);
                AutomationList.AddToLogDictionary(dalvoVikSessionId, errmsg + "<br/>");
                return ReturnCode.UnspecifiedError;
            }
            // A missing "version" becomes "", which leaves isSupport false and gives
            // CompatibilityError.
            string strVersion = joExec["version"]?.Value<string>() ?? "";
            // The platform suffix is dropped before comparing, so "2.1 x64" and "2.1 x86" are both
            // checked as "2.1".
            string checkVersion = strVersion.Replace("x64","").Replace("x86","").Trim();
            if(!string.IsNullOrEmpty(checkVersion))
            {
                // The settings file is read on each call and is required: AddJsonFile without the
                // optional flag makes Build throw if it is absent, and this is outside any try
                // here.
                IConfigurationRoot configurationBuilder = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
                string[] checkVersions = configurationBuilder.GetSection("SupportAutomationVersion").Get<string[]>();
                foreach (string version in checkVersions)
                {
                    // The comparison is exact and case-sensitive against each configured entry.
                    if (checkVersion == version)
                    {
                        isSupport = true;
                        break;
                    }
                }
            }

            if (isSupport == false)
            {
                string errmsg = "The automation script version is not supported by the application and may produce unexpected results. Please create a new automation using Basic tab or \"Record and Play\"";
                Console.ForegroundColor = ConsoleColor.Red;                
                Console.Error.WriteLine(errmsg);
                Console.ForegroundColor = ConsoleColor.White;                
                Logger.ShowError(errmsg, Global);
                AutomationList.AddToLogDictionary(dalvoVikSessionId, "<br/>" + errmsg + "<br/><br/>");
                return ReturnCode.CompatibilityError;
            }

            Console.WriteLine("Starting Automation...");
            AutomationList.AddToLogDictionary(dalvoVikSessionId, "Starting Automation...<br/>");
            // The file is read a second time for the run itself; only this copy is used below.
            string fileContent = File.ReadAllText(autofileLoc);

            // These values are set before the try so the finally block below can reset every one
            // of them, even if ExecuteAPIs throws.
            Global.AutomationIsRunning = true;
            Global.AutomationInputFilePath = automationInput;
            Global.AutomationMappingFilePath = automationMapping;
            Global.AutomationExportFolderPath = automationExportLoc;
            Global.AutomationIsAppend = automationIsAppend;
            Global.AutomationDataVersion = automationDataVersion;
            // The format is stored once here, so it stays the same for every call made during this
            // run.
            Global.AutomationDateTimeFormat = Global.GetDateTimeFileFormat();

            try
            {
                JObject joAutoInfo = JObject.Parse(fileContent);
                // The property name matches in any case. If it is missing, apiService is null and
                // ExecuteAPIs throws, which the catch below turns into UnspecifiedError.
                JArray apiService = joAutoInfo.GetValue("apiServices", StringComparison.OrdinalIgnoreCase)?.Value<JArray>();
                // When ExecuteAPIs returns false it has already logged the specific reason, so
                // only the generic code is returned here.
                return ExecuteAPIs(apiService, dalvoVikSessionId, claimsPrincipal) ? ReturnCode.Success : ReturnCode.UnspecifiedError;
            }
            catch (Exception e)
            {
                string errmsg = e.Message;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(errmsg);
                Console.ForegroundColor = ConsoleColor.White;
                Logger.ShowError(errmsg, Global);
                AutomationList.AddToLogDictionary(dalvoVikSessionId, errmsg + "<br/>");
                return ReturnCode.UnspecifiedError;
            }
            finally
            {
                // The finally block runs on success, on a false result and on an exception, so
                // Global never stays in the running state after this method returns.
                Global.AutomationIsRunning = false;
                Global.AutomationInputFilePath = null;
                Global.AutomationMappingFilePath = null;
                Global.AutomationExportFolderPath = null;
                Global.AutomationIsAppend = null;
                Global.AutomationDataVersion = null;
                Global.AutomationDateTimeFormat = null;
            }
        }

        /// <summary>
        /// Returns false at the first entry whose service or method is missing or whose result
        /// reports an error; later entries are not run. Returns true, and logs "Completed", when
        /// every entry finishes.
        /// </summary>
        private bool ExecuteAPIs(JArray aipService, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal)
        {
            foreach (JToken eachAPI in aipService.Children())
            {
                // Each entry needs an "apiurl"; the string value becomes the path to map.
                string apiURL = ((object)eachAPI["apiurl"]).ToString();
                JToken apiParam = eachAPI["apiparam"];
                // A missing "apiparamtype" defaults to "body", which sends the whole apiparam as
                // one argument.
                string apiParamType = ((object)eachAPI["apiparamtype"]) == null ? "body" : ((object)eachAPI["apiparamtype"]).ToString();

                // Entries with an empty URL are skipped without any message.
                if (apiURL != "" && apiURL.Length > 0)
                {
                    // Only one trailing slash is removed and a leading one is added, so
                    // "API/Foo/Run/" becomes "/API/Foo/Run".
                    if (apiURL[apiURL.Length - 1] == '/')
                        apiURL = apiURL.Substring(0, apiURL.Length - 1);
                    apiURL = !apiURL.StartsWith("/") ? "/" + apiURL : apiURL;

                    Console.WriteLine("executing :{0}", apiURL);
                    AutomationList.AddToLogDictionary(dalvoVikSessionId, string.Format("executing :{0}<br/>", apiURL));

                    // The type name comes from the URL path. For example, "/API/Foo/Run" gives
                    // "Dalvovik.Controllers.Foo" and the method "Run". The match ignores case and
                    // also requires DalvoVikServiceAttribute.
                    string targetService = "Dalvovik" + apiURL.Substring(0, apiURL.LastIndexOf("/")).Replace("/", ".").Replace("API", "Controllers", StringComparison.OrdinalIgnoreCase);
                    string targetMethod = apiURL.Substring(apiURL.LastIndexOf("/") + 1);
                    // Only types in the executing assembly are searched, and the first match is
                    // taken. The "API" replacement above affects every occurrence in the namespace
                    // part, not just a whole segment.
                    Type service = Assembly.GetExecutingAssembly().GetTypes()
                                               .Where(t => t.GetCustomAttributes(false).Any(a => a is DalvoVikServiceAttribute) && t.FullName.Equals(targetService, StringComparison.OrdinalIgnoreCase))
                                               .FirstOrDefault();
                    
                    if (service == null)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;                        
                        Console.Error.WriteLine(string.Format("Service not found.\nno QualanixService implementation for : {0} ", targetService));
                        Console.ForegroundColor = ConsoleColor.White;
                        AutomationList.AddToLogDictionary(dalvoVikSessionId, string.Format("Service not found.\nno QualanixService implementation for : {0} <br/>", targetService));
                        return false;                        
                    }

                    // The fallback provider is built once via StartupHelper and kept in the field,
                    // so later entries and later runs reuse it.
                    if (_serviceProvider == null)
                    {
                        var serviceCollection = new ServiceCollection();
                        StartupHelper.ConfigureServices(serviceCollection);

                        _serviceProvider = serviceCollection.BuildServiceProvider();
                    }
                    // Each entry gets its own scope, so scoped services are not shared between
                    // entries and are disposed only after any progress polling below has finished.
                    using (var scope = _serviceProvider.CreateScope())
                    {                        
                        object instance = scope.ServiceProvider.GetRequiredService(service);
                        // GetMethod matches the exact, case-sensitive name of a public instance
                        // method. An overloaded name makes it throw AmbiguousMatchException, which
                        // reaches the caller's catch.
                        MethodInfo methodInfo = instance.GetType().GetMethod(targetMethod);
                        // Only public methods marked DalvoVikAPIAttribute may be called from a
                        // script. Other methods with the same name are treated as not found.
                        if (methodInfo != null && !Attribute.IsDefined(methodInfo, typeof(DalvoVikAPIAttribute)))
                            methodInfo = null;
                        var parameters = new Dictionary<string, object>();

                        if (methodInfo == null)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;                            
                            Console.Error.WriteLine(string.Format("API not found.\nno QualanixAPI implementation for : {0} ", targetMethod));
                            Console.ForegroundColor = ConsoleColor.White;
                            AutomationList.AddToLogDictionary(dalvoVikSessionId, string.Format("API not found.\nno QualanixAPI implementation for : {0} <br/>", targetMethod));
                            return false;                            
                        }
                        // The attribute's hasError holds the name of a property on the result
                        // payload that signals failure; it is null when the attribute sets none.
                        string hasError = ((DalvoVikAPIAttribute)Attribute.GetCustomAttribute(methodInfo, typeof(DalvoVikAPIAttribute)))?.hasError;

                        bool isMultipleParam = apiParamType.Equals("queryscript", StringComparison.OrdinalIgnoreCase);
                        if (isMultipleParam)
                        {
                            // The parameter is a json that will assisgn the key value directly to method parameter
                            parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(apiParam));
                        }
                        else
                        {
                            // the parameter is a json that will hold all the parameter for the endpoint
                            parameters.Add("postParams", apiParam);
                        }                        

                        // No real HTTP request exists here, so controllers get a synthetic context
                        // carrying the session id as a request header and the caller's
                        // ClaimsPrincipal as User.
                        if(instance is Controller)
                        {
                            ((Controller)instance).ControllerContext = new ControllerContext(){ HttpContext = new DefaultHttpContext() { Request = { Headers = { { "dalvoVikSessionId", dalvoVikSessionId } } }, User = claimsPrincipal } };
                        }
                        // It return a ObjectResult, not a task
                        object response = methodInfo.InvokeWithNamedParameters(instance, parameters, isMultipleParam);
                        // An ObjectResult is unwrapped so the error flag is read from its Value
                        // rather than from the result wrapper.
                        object payload = response is ObjectResult objectResult ? objectResult.Value : response;
                        Type type = payload?.GetType();

                        // With hasError "HasError" and a payload whose bool HasError is true,
                        // isError is true. A null payload, a missing property or no configured
                        // name all give false, and a property that is not bool makes the cast
                        // throw.
                        bool? isError = hasError != null && type != null ? type.GetProperty(hasError) != null ? (bool)type.GetProperty(hasError).GetValue(payload) : false : false;
                        if (isError == true)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;                            
                            Console.Error.WriteLine(string.Format("Unexpected Error of API call ({0}). Please view session log for more details.\n", apiURL));
                            Console.ForegroundColor = ConsoleColor.White;
                            AutomationList.AddToLogDictionary(dalvoVikSessionId, string.Format("Unexpected Error of API call ({0}). Please view session log for more details.<br/>", apiURL));
                            return false;
                        }

                        // A 100 ms pause after each call before any progress check or the next
                        // entry.
                        Thread.Sleep(100);
                        // after calling the API - determine if there is "Background" attribute
                        if (methodInfo.GetCustomAttributes(typeof(DalvoVikApiBackgroundAttribute), false).Length != 0)
                        {
                            // First() cannot fail here because the attribute count was checked to
                            // be non-zero just above.
                            DalvoVikApiBackgroundAttribute backgroundAtt = (DalvoVikApiBackgroundAttribute)methodInfo.GetCustomAttributes(typeof(DalvoVikApiBackgroundAttribute), false).First();

                            List<MethodInfo> methodInfos = new List<MethodInfo>();
                            // The progress method is found by name in any case, and it must also
                            // carry DalvoVikAPIAttribute.
                            var progressMethod = instance.GetType().GetMethods()
                                                .Where(m => m.GetCustomAttributes(false).Any(a => a is DalvoVikAPIAttribute) && m.Name.ToLower().Equals(backgroundAtt.ProgressAPI, StringComparison.OrdinalIgnoreCase))
                                                .FirstOrDefault();

                            methodInfos.Add(progressMethod);
                            if (!string.IsNullOrWhiteSpace(backgroundAtt.ProgressAPI2))
                            {
                                var secondaryProgressMethod = instance.GetType().GetMethods()
                                                    .Where(m => m.GetCustomAttributes(false).Any(a => a is DalvoVikAPIAttribute) && m.Name.ToLower().Equals(backgroundAtt.ProgressAPI2, StringComparison.OrdinalIgnoreCase))
                                                    .FirstOrDefault();
                                methodInfos.Add(secondaryProgressMethod);
                            }    
                            // Progress methods are polled one after the other, so the secondary
                            // one is checked only after the first reaches 100 percent.
                            foreach (MethodInfo eachProgressMethod in methodInfos)
                            {
                                // Each progress method must carry
                                // DalvoVikApiProgressStatusAttribute. First() throws if it is
                                // absent, and a ProgressAPI name that matches no method leaves a
                                // null entry here.
                                DalvoVikApiProgressStatusAttribute progAtt = (DalvoVikApiProgressStatusAttribute)eachProgressMethod.GetCustomAttributes(typeof(DalvoVikApiProgressStatusAttribute), false).First();                                
                                int percent = 0;
                                int curCount = 0;
                                bool hasError2 = false;
                                string prevHtml = "";
                                string prevLog;
                                // The log as it stood before polling is kept so the bar can be
                                // drawn after it on each poll and removed afterwards.
                                AutomationList.AutomationRunLogDictionary.TryGetValue(dalvoVikSessionId, out prevLog);
                                if (prevLog == null) prevLog = "";
                                // Polling has no limit on attempts; it ends only when percent
                                // reaches 100 or the error flag is set, and an exception from the
                                // progress method propagates out.
                                while (percent < 100)
                                {
                                    // After running a BG - check progress by QualanixAPI API, unless it is error
                                    var returnValue = eachProgressMethod.InvokeWithNamedParameters(instance, parameters, false);

                                    // The return value must expose a Result property whose value
                                    // has a Value property, such as a Task wrapping an
                                    // ObjectResult; the status object is read from that Value.
                                    var actionResultProp = returnValue.GetType().GetProperty("Result").GetValue(returnValue);
                                    var objectProp = actionResultProp.GetType().GetProperty("Value").GetValue(actionResultProp);
                                    // The error check uses the property named by the progress
                                    // attribute; if the payload lacks that property, the poll
                                    // counts as not failed.
                                    hasError2 = objectProp.GetType().GetProperty(progAtt.hasError) != null ? (bool)objectProp.GetType().GetProperty(progAtt.hasError).GetValue(objectProp) : false;
                                    if (hasError2)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Example: for percent 40, percent / 2 is 20, so done
                                        // takes the last 20 '#' characters and remain the last 30
                                        // spaces, giving 50 cells in total. The Substring calls
                                        // need percent / 2 between 0 and 50.
                                        percent = Convert.ToInt32(objectProp.GetType().GetProperty(progAtt.PercentProcessed).GetValue(objectProp));
                                        string done = PROGRESS_BAR_DONE.Substring(50 - (percent / 2));
                                        string remain = PROGRESS_BAR_REMAINING.Substring(percent / 2);
                                        string addPrevHtml = "";
                                        string addRemainHtml = "";
                                        // One span per character keeps the HTML bar the same width
                                        // as the console bar.
                                        if (done.Length > 0)
                                        {
                                            for (int i = 0; i < done.Length; i++)
                                                addPrevHtml += "<span>#</span>";
                                        }
                                        else
                                            addPrevHtml = "";
                                        if (remain.Length > 0)
                                        {
                                            for (int i = 0; i < remain.Length; i++)
                                                addRemainHtml += "<span>&nbsp;</span>";
                                        }
                                        else
                                            addRemainHtml = "";
                                        // The leading carriage return moves back to the start of
                                        // the console line, so each poll redraws the bar in place.
                                        Console.Write("\r[{0}] {1} ( {2}% )", done + remain, PROGRESS_ANIMATION.Substring(curCount, 1), percent);
                                        // curCount is advanced before the HTML is built, so the
                                        // session log shows the frame after the one just written
                                        // to the console.
                                        curCount = (curCount + 1) % 8;
                                        prevHtml = string.Format("<div class=\"progressBar\">{0}</div> {1} ( {2}% )", "<span>[</span>" + addPrevHtml + addRemainHtml + "<span class=\"textRight\">]</span>", "<span>" + PROGRESS_ANIMATION.Substring(curCount, 1) + "</span>", percent);
                                        // The log is set to the saved text plus only the latest
                                        // bar, so the bars replace each other instead of piling
                                        // up.
                                        AutomationList.ClearLogDictionary(dalvoVikSessionId, prevLog + prevHtml);
                                        Thread.Sleep(100);
                                    }
                                }

                                // Overwrites the console bar with spaces and returns to the line
                                // start.
                                Console.Write("\r {0}            \r", PROGRESS_BAR_REMAINING);
                                // Restores the log saved before polling, which removes the bar
                                // from the session log.
                                AutomationList.ClearLogDictionary(dalvoVikSessionId, prevLog);
                                if (hasError2)
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;                                    
                                    Console.Error.WriteLine(string.Format("Unexpected Error of API call ({0}). Please view session log for more details.\n", apiURL));
                                    Console.ForegroundColor = ConsoleColor.White;
                                    AutomationList.AddToLogDictionary(dalvoVikSessionId, string.Format("Unexpected Error of API call ({0}). Please view session log for more details.<br/>", apiURL));
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            // This is reached only when every entry, including its progress polling, has finished
            // without error.
            AutomationList.AddToLogDictionary(dalvoVikSessionId, "Completed");
            return true;
        }

    }

}
