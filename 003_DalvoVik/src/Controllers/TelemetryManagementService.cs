/*
 * Forwards locally stored telemetry and user feedback to external services whose URLs come from
 * configuration, and purges stored telemetry. Repositories and configuration are looked up through
 * the service provider, keyed by the session id read from the current request, each time a
 * property is read. TransmitTelemetry fetches untransmitted records, posts their log strings in
 * groups of ten, and records each group's outcome in the transmission log repository. Each
 * endpoint catches exceptions and turns them into a response.
 */
using DalvoVik.Attributes;
using DalvoVik.Database.Models;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TelemetryManagementService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        private readonly HttpClient _httpClient;

        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(this.Request);
        /// <summary>
        /// Looked up on every access rather than cached, so these properties only work while
        /// Request is set, which is inside an action.
        /// </summary>
        private TelemetryRepository _telemetryRepository => _qualanixServiceProvider.GetOrSet<TelemetryRepository>(sessionId);
        private TelemetryTransmissionLogRepository _telemetryTransmissionHistoryRepository => _qualanixServiceProvider.GetOrSet<TelemetryTransmissionLogRepository>(sessionId);
        private IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);


        public TelemetryManagementService(IAHRQServiceProvider qualanixServiceProvider, IHttpClientFactory httpClientFactory)
        {

            _qualanixServiceProvider = qualanixServiceProvider;
            _httpClient = httpClientFactory.CreateClient();
        }

        /// <summary>
        /// Lazily splits the input into consecutive lists of batchCount items, with a shorter final
        /// list. For example, 25 items with batchCount 10 yield lists of 10, 10 and 5. Empty input
        /// yields nothing.
        /// </summary>
        private IEnumerable<List<T>> InBatchesOf<T>(IEnumerable<T> list, int batchCount)
        {
            List<T> resultList = new List<T>();
            int count = 0;
            foreach (T item in list)
            {
                count++;
                resultList.Add(item);
                if (count == batchCount)
                {
                    yield return resultList;
                    count = 0;
                    // A new list is created instead of clearing the old one, because the list
                    // already yielded is held by the caller and clearing it would empty it.
                    resultList = new List<T>();
                }
            }
            if (count > 0)
                yield return resultList;
        }

        [HttpGet("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public async Task<IActionResult> TransmitTelemetry()
        {
            var telemetryServiceUrl = _configuration.GetValue<string>("TelemetryServiceUrl");
            string statusMessage = "";
            try
            {
                List<Telemetry> untransmittedTelemetries = _telemetryRepository.GetUntransmittedTelemetry(batchSize: 1000);
                // With nothing pending, the method returns before any HTTP call is made.
                if (!untransmittedTelemetries.Any())
                {
                    return Ok("There are no new telemetries to transmit");
                }

                foreach(List<Telemetry> batchTelemetries in InBatchesOf(untransmittedTelemetries, 10))
                {
                    
                    // Only the Log strings are sent, so the request body is a JSON array of
                    // strings.
                    string[] dataArray = batchTelemetries.Select(x => x.Log).ToArray();
                    string jsonData = JsonSerializer.Serialize(dataArray);
                    var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                    var response = await _httpClient.PostAsync(telemetryServiceUrl, content);

                    if (response.IsSuccessStatusCode)
                    {
                        // Only a successful post passes its batch to the history update.
                        _telemetryTransmissionHistoryRepository.UpdateTransmissionHistory(isSuccessful: true, untransmittedTelemetries: batchTelemetries);
                        statusMessage = "Telemetry has been sent successfully";
                    }
                    else
                    {
                        // A failed post records an unsuccessful attempt without the batch, and the
                        // loop goes on to the next batch. statusMessage keeps only the last
                        // batch's result.
                        _telemetryTransmissionHistoryRepository.UpdateTransmissionHistory(isSuccessful: false);
                        statusMessage = "End point returned an error";
                    }
                }
                
            }
            catch
            {
                // A throw here can come after earlier batches were already posted and recorded;
                // the caller gets only the 500.
                return StatusCode(500, "An error occurred while transmitting telemetry");
            }

            return Ok(statusMessage);
        }

        [HttpGet("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public async Task<IActionResult> CleanTelemetry()
        {
            try
            {
                await _telemetryRepository.CleanTelemetry();
                // Runs after the telemetry clean; if that first call throws, the history is not
                // cleaned.
                await _telemetryTransmissionHistoryRepository.CleanTelemetryHistory();
            }
            catch
            {
                return StatusCode(500, "An error occurred while cleaning telemetry");
            }

            return Ok("Telemetry has been cleaned successfully");
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public async Task<IActionResult> SendFeedback([FromBody] Feedback postParams)
        {
            try
            {
                var feedbackServiceUrl = _configuration.GetValue<string>("SendFeedbackServiceUrl");

                // Feedback is serialized to a string with Newtonsoft, then wrapped in a
                // one-element array and serialized again with System.Text.Json. The body has the
                // same array-of-strings shape as a telemetry batch.
                string[] dataArray = new string[] { JsonConvert.SerializeObject(postParams) };
                var jsonData = JsonSerializer.Serialize(dataArray);

                using var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(feedbackServiceUrl, content);
                bool isSuccess = response.IsSuccessStatusCode;
                string responseContent = await response.Content.ReadAsStringAsync();

                // Always 200 to the caller, with the outcome in isSuccess. On failure the message
                // is the response body, or the status code when the body is blank.
                return Ok(new
                {
                    isSuccess,
                    message = (isSuccess) ? "" : (string.IsNullOrWhiteSpace(responseContent)) ? $"Error: Received Status Code - {response.StatusCode}" : responseContent,
                    postParams
                });
            }
            catch (Exception e)
            {
                // Exceptions also return 200, with isSuccess false, the exception message and the
                // original parameters echoed back.
                return Ok(new
                {
                    isSuccess = false,
                    message = e.Message,
                    postParams
                });
            }
        }
    }
}
