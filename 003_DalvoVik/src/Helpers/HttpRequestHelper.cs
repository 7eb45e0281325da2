/*
 * Records API calls for replay or logging, and tracks which user each client session belongs to.
 * Sessions are keyed by the dalvoVikSessionId header and kept in shared static concurrent
 * dictionaries that all requests read and write. ProcessRequestForAutomation refreshes the
 * session's access time and finds its Global object. It then maps the URL's last two segments to a
 * controller type and method by reflection. When that session is recording or logging, it captures
 * the parameters through GetRequestParams and appends a JSON-like entry under a lock.
 * ClearOlderDalvoVikSessionId prunes sessions idle for longer than TimeToHoldSessionIdsMinute.
 */
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Microsoft.Extensions.Primitives;

namespace DalvoVik.Helpers
{
    public static class HttpRequestHelper
    {
        /// <summary>
        /// In query mode the query string becomes an indented JSON object of strings, so
        /// "?a=1&amp;b=2" gives {"a":"1","b":"2"}. Otherwise the raw body text is returned
        /// unchanged.
        /// </summary>
        public static string GetRequestParams(HttpRequest request, bool hasQueryScript = false)
        {
            string bodyStr = "";
            if (hasQueryScript)
            {
                var dict = HttpUtility.ParseQueryString(request.QueryString.Value);
                bodyStr = (JsonConvert.SerializeObject(dict.AllKeys.ToDictionary(k => k, k => dict[k]), Formatting.Indented));

                return bodyStr;
            }
            else
            {
                // Disposing the reader also disposes the original body stream. The text is
                // therefore copied into a new MemoryStream, rewound to 0 and set as the body, so
                // later readers, such as the second call when both recording and logging are on,
                // can still read it.
                using (var sr = new StreamReader(request.Body))
                {
                    bodyStr = sr.ReadToEnd();
                    sr.Close();
                }

                var stream = new MemoryStream();
                byte[] contentBytes = Encoding.UTF8.GetBytes(bodyStr);
                stream.Write(contentBytes, 0, contentBytes.Length);
                stream.Seek(0, SeekOrigin.Begin);

                request.Body = stream;

                return bodyStr;
            }
        }

        public static string GetDalvoVikSessionId(this HttpRequest httpRequest)
        {
            // The header value is returned only when exactly one value is sent. A null request, a
            // missing header or repeated values all give "unclassified", so those requests share
            // one dictionary key.
            if (httpRequest?.Headers != null && httpRequest.Headers.TryGetValue("dalvoVikSessionId", out StringValues sessionId) && sessionId.Count == 1)
                return sessionId.ToString();
            else
                return "unclassified";
        }

        public static string GetBearerTokenOrException(HttpRequest httpRequest)
        {
            var tokenHeader = httpRequest.Headers.Authorization.FirstOrDefault()?.ToString();
            // The header is split on single spaces and the scheme is compared case-insensitively,
            // so "bearer abc" yields "abc". Extra spaces produce more than two parts, which
            // throws.
            var tokenHeaderSplits = tokenHeader.Split(" ");
            if (tokenHeaderSplits.Length != 2 || tokenHeaderSplits[0].ToLowerInvariant() != "bearer")
                throw new Exception("Not a Bearer Token");

            return tokenHeaderSplits[1];
        }

        /// <summary>
        /// Keyed by session id. NotifiedDalvoVikSessionIds holds the sessions that have already
        /// been told the same user has another session.
        /// </summary>
        public static ConcurrentDictionary<string, CurrentUserSessionInfo> CurrentUserInfoDictionary = new ConcurrentDictionary<string, CurrentUserSessionInfo>();
        public static ConcurrentDictionary<string, bool> NotifiedDalvoVikSessionIds = new ConcurrentDictionary<string, bool>();
        public const int TimeToHoldSessionIdsMinute = 30;

        /// <summary>
        /// Pruning runs only after this moment, which limits the full scan to once per hold period.
        /// </summary>
        public static DateTime DateTimeToClearDalvoVikSessionIds = DateTime.Now.AddMinutes(TimeToHoldSessionIdsMinute);
        /// <summary>
        /// When run at time T, it moves the next run to T+30 min and removes every session last
        /// accessed before T−30 min from both dictionaries.
        /// </summary>
        public static void ClearOlderDalvoVikSessionId() {
            if (DateTimeToClearDalvoVikSessionIds < DateTime.Now)
            {
                var now = DateTime.Now;
                DateTimeToClearDalvoVikSessionIds = now.AddMinutes(TimeToHoldSessionIdsMinute);
                var deleteOlderThan = now.AddMinutes(-TimeToHoldSessionIdsMinute);

                List<string> toDelete = CurrentUserInfoDictionary.Where(x => x.Value.LastAccessed < deleteOlderThan).Select(x => x.Key).ToList();

                toDelete.ForEach(key => { CurrentUserInfoDictionary.TryRemove(key, out _); });
                toDelete.ForEach(key => { NotifiedDalvoVikSessionIds.TryRemove(key, out _); });
            }
        }

        public static void AssociateSessionIdWithUser(HttpRequest httpRequest, string userName) {
            var dalvoVikSessionId = GetDalvoVikSessionId(httpRequest);

            if (dalvoVikSessionId == null) return;

            // A new entry gets only the IP and access time. UserName is set only in the update
            // branch, that is, when the session already has an entry.
            CurrentUserInfoDictionary.AddOrUpdate(dalvoVikSessionId, new CurrentUserSessionInfo { IPAddress = httpRequest.HttpContext.Connection.RemoteIpAddress?.ToString(), LastAccessed = DateTime.Now }, (key, value) =>
            {
                value.UserName = userName; return value;
            });
        }
        public static void RemoveSession(string dalvoVikSessionId)
        {
            if (dalvoVikSessionId == null) return;

            // Only the user-info entry is removed; any notified flag stays until pruning.
            CurrentUserInfoDictionary.Remove(dalvoVikSessionId, out _);
        }
        public static bool NotifyOtherSession(HttpRequest httpRequest, string userName)
        {
            var dalvoVikSessionId = GetDalvoVikSessionId(httpRequest);

            if (dalvoVikSessionId == null) return false;

            // Once a session has been notified it gets false from then on, so each session sees
            // true at most once until it is pruned.
            if (NotifiedDalvoVikSessionIds.ContainsKey(dalvoVikSessionId)) return false;

            bool anyOther = CurrentUserInfoDictionary.Any(x => x.Key != dalvoVikSessionId && x.Value.UserName == userName);
            if (anyOther)
                NotifiedDalvoVikSessionIds.TryAdd(dalvoVikSessionId, true);
            return anyOther;
        }
        /// <summary>
        /// A single lock is shared by both output files, so entries from concurrent requests never
        /// interleave.
        /// </summary>
        public static object AutomationWriteLock = new object();
        public static void ProcessRequestForAutomation(HttpContext context)
        {
            var request = context.Request;
            Global globalObj = new Global();

            // Failures in the session update or lookup are swallowed, and the request falls back
            // to a fresh Global.
            try
            {
                var sessionId = GetDalvoVikSessionId(context.Request);
                if (sessionId != null)
                {
                    CurrentUserInfoDictionary.AddOrUpdate(sessionId, new CurrentUserSessionInfo { IPAddress = context.Connection.RemoteIpAddress?.ToString(), LastAccessed = DateTime.Now }, (key, value) =>
                    {
                        value.LastAccessed = DateTime.Now;
                        return value;
                    });
                    globalObj = QUALANIXServiceProvider.GetIfExists<Global>(sessionId) as Global
                        ?? globalObj;
                }
            }
            catch { }

            // "/api/Users/GetAll/" matches because one segment equals "API" in any case. After the
            // trailing slash is trimmed it targets type DalvoVik.Controllers.Users and method
            // GetAll.
            var splitUrl = request.Path.Value.Split("/");
            if (Array.Exists(splitUrl, x => x.ToUpper().Equals("API")))
            {
                var fullteUrl = request.Path.Value;
                if (fullteUrl[fullteUrl.Length - 1] == '/') fullteUrl = fullteUrl.Substring(0, fullteUrl.Length - 1);
                splitUrl = fullteUrl.Split("/");
                string targetService = "DalvoVik.Controllers." + splitUrl[splitUrl.Length - 2];
                string targetAPI = splitUrl[splitUrl.Length - 1];

                // Type names are compared case-insensitively against every type in the executing
                // assembly, and an unknown controller throws.
                var ifServiceExist = Assembly.GetExecutingAssembly().GetTypes()
                                        .Where(t => t.FullName.ToLower().Equals(targetService, StringComparison.OrdinalIgnoreCase))
                                         .FirstOrDefault();
                if (ifServiceExist == null)
                {
                    throw new Exception(string.Format("Service not found.\n No QualanixService implementation for : {0} ", targetService));
                }

                // Only methods with at least one custom attribute are eligible. If none matches by
                // name, nothing is recorded or logged.
                var methodObj = ifServiceExist.GetMethods()
                        .Where(m => (m.GetCustomAttributes(false)).Any() && m.Name.ToLower().Equals(targetAPI, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (methodObj != null)
                {
                    var attributeDataList = (DalvoVikAPIAttribute)Attribute.GetCustomAttribute(methodObj, typeof(DalvoVikAPIAttribute));

                    // If the attribute is absent or of another type, both skip flags default to
                    // false.
                    var skipRecording = attributeDataList?.SkipRecording ?? false;
                    var hasQueryScript = false;
                    if (globalObj.isRecording && !skipRecording)
                    {
                        // Query mode applies only to GET requests that have query values; all
                        // others read the body.
                        hasQueryScript = request.Method.Equals("get", StringComparison.OrdinalIgnoreCase) && request.Query.Count > 0;
                        var bodyStr = GetRequestParams(request, hasQueryScript);
                        lock (AutomationWriteLock)
                        {
                            // The parameters are inserted unquoted as raw JSON, or "null" when
                            // empty. The trailing comma lets entries be joined as array items.
                            globalObj.automationFile.WriteLine(string.Format(@"{{
                                                ""apiurl"": ""{0}"",
                                                ""apiparam"":{1},
                                                ""apiparamtype"":""{2}""
                                            }},",
                                                                        fullteUrl.StartsWith("/") ? fullteUrl.Substring(1) : fullteUrl,
                                                                        !string.IsNullOrEmpty(bodyStr) ? bodyStr : "null",
                                                                        hasQueryScript ? "queryscript" : "body"));
                            globalObj.automationFile.Flush();
                        }
                    }

                    var skipLogging = attributeDataList?.SkipLogging ?? false;
                    if (globalObj.isLogging && !skipLogging)
                    {
                        // Recomputed so the logging block does not depend on whether recording
                        // ran.
                        hasQueryScript = request.Method.Equals("get", StringComparison.OrdinalIgnoreCase) && request.Query.Count > 0;

                        var bodyStr = GetRequestParams(request, hasQueryScript);
                        lock (AutomationWriteLock)
                        {
                            globalObj.advLogFile.WriteLine(string.Format(@"{{
                                                ""apiurl"": ""{0}"",
                                                ""apiparam"":{1},
                                                ""apiparamtype"":""{2}"",
                                                ""timestamp"": ""{3}""
                                                }},", fullteUrl.StartsWith("/") ? fullteUrl.Substring(1) : fullteUrl,
                                                        !string.IsNullOrEmpty(bodyStr) ? bodyStr : "null",
                                                        hasQueryScript ? "queryscript" : "body",
                                                        DateTime.Now.ToString()
                                                ));
                            globalObj.advLogFile.Flush();
                        }
                    }
                }
            }
        }

    }
}
