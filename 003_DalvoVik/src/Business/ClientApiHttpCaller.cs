/*
 * Runs the apiServices entries of an automation script against in-process services, using the same
 * URL-to-method mapping as ClientApiCaller.ExecuteAPIs but with no session logging, progress
 * polling or ObjectResult unwrapping. Each entry's URL selects a type marked
 * DalvoVikServiceAttribute and a method marked DalvoVikAPIAttribute. The method is resolved from a
 * new scope of the supplied provider and invoked with the script's parameters. Any failure,
 * whether a missing type or method or a set error flag on the response, throws an exception, so no
 * later entry is run.
 */
using DalvoVik.Attributes;
using DalvoVik.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalvoVik.Business
{
    public static class ClientApiHttpCaller
    {        
        /// <summary>
        /// serviceProvider must be non-null; unlike ClientApiCaller, there is no fallback container
        /// here.
        /// </summary>
        public static void ExecuteAPIs(JArray aipService, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal, IServiceProvider serviceProvider)
        {
            foreach (JToken eachAPI in aipService.Children())
            {
                string apiURL = ((object)eachAPI["apiurl"]).ToString();
                JToken apiParam = eachAPI["apiparam"];
                string apiParamType = ((object)eachAPI["apiparamtype"]) == null ? "body" : ((object)eachAPI["apiparamtype"]).ToString();

                if (apiURL != "" && apiURL.Length > 0)
                {
                    if (apiURL[apiURL.Length - 1] == '/')
                        apiURL = apiURL.Substring(0, apiURL.Length - 1);
                    apiURL = !apiURL.StartsWith("/") ? "/" + apiURL : apiURL;

                    Console.WriteLine("executing :{0}", apiURL);

                    // The path maps to a type name. For example, "/API/Foo/Run" gives the type
                    // "Dalvovik.Controllers.Foo" and the method "Run".
                    string targetService = "Dalvovik" + Regex.Replace(apiURL.Substring(0, apiURL.LastIndexOf("/")).Replace("/", "."), @"(?<=^|\.)API(?=\.|$)", "Controllers", RegexOptions.IgnoreCase);
                    // For example, "/api/MyAPIs/Run" gives "Dalvovik.Controllers.MyAPIs": the
                    // regular expression above replaces "API" only where it is a whole path
                    // segment, in any case.
                    string targetMethod = apiURL.Substring(apiURL.LastIndexOf("/") + 1);
                    Type service = Assembly.GetExecutingAssembly().GetTypes()
                                               .Where(t => t.GetCustomAttributes(false).Any(a => a is DalvoVikServiceAttribute) && t.FullName.Equals(targetService, StringComparison.OrdinalIgnoreCase))
                                               .FirstOrDefault();

                    if (service == null)
                    {
                        throw new Exception("API not found: " + apiURL);
                    }

                    using (var scope = serviceProvider.CreateScope())
                    {
                        object instance = scope.ServiceProvider.GetRequiredService(service);
                        // Only a public method with this exact, case-sensitive name is found; a
                        // method without DalvoVikAPIAttribute is then treated as missing.
                        MethodInfo methodInfo = instance.GetType().GetMethod(targetMethod);
                        if (methodInfo != null && !Attribute.IsDefined(methodInfo, typeof(DalvoVikAPIAttribute)))
                            methodInfo = null;
                        var parameters = new Dictionary<string, object>();

                        if (methodInfo == null)
                        {
                            throw new Exception("API not found: " + apiURL);
                        }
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

                        // Controllers get a synthetic HTTP context carrying the session id header
                        // and the caller's ClaimsPrincipal, since no real request exists.
                        if (instance is Controller)
                        {
                            ((Controller)instance).ControllerContext = new ControllerContext() { HttpContext = new DefaultHttpContext() { Request = { Headers = { { "dalvoVikSessionId", dalvoVikSessionId } } }, User = claimsPrincipal } };
                        }
                        // It return a ObjectResult, not a task
                        object response = methodInfo.InvokeWithNamedParameters(instance, parameters, isMultipleParam);
                        // The response is not unwrapped, so the error property is looked up on the
                        // returned object itself; a null response throws here.
                        Type type = response.GetType();

                        // A missing property or no configured name counts as no error; a property
                        // that is not bool makes the cast throw.
                        bool? isError = hasError != null ? type.GetProperty(hasError) != null ? (bool)type.GetProperty(hasError).GetValue(response) : false : false;
                        if (isError == true)
                        {
                            throw new Exception(string.Format("Unexpected Error of API call ({0}). Please view session log for more details.\n", apiURL));
                        }

                        // A 100 ms pause between entries.
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
