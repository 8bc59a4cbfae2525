using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Deedle;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.MeasurementTypes;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using Newtonsoft.Json;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// Measures are queued by AddMeasure and posted in batches by one background loop. Querying is
    /// separate and only needs the licence token.
    /// </summary>
    public class IOMetricServiceClient : IIOMetricServiceClient
    {

        // Design note, in case we loose connectivity to the service, or fail to POST for some reason
        // we need to have a plan to make sure our asynchronous execution doesn't run forever, nor
        // we loose any datapoints we have received. 

        // Therefore we use a Concurrent Queue. When we call AddMeasure, the method has two important things to do:
        //  1. Tag the datapoint with the metric and installation information.
        //  2. Post the datapoint to the ConcurrentQueue
        // So we accumulate needed measures here, faster than we can post measurements in general. So we use a constant
        // backgrounded worker thread to repeatedly check the queue and take a defined batch of measures to post
        // to the service.

        private readonly ILog log;

        private readonly IEnvironment environment;

        private readonly IMessenger messenger;

        // Concurrency control
        private bool isRunning = false;
        private Task workThreadTask = null;

        // Service definition
        private string bucket;
        private string installationId;

        // Worker thread sleeptime, we want our task to run once per minute by default, and it can then
        // bundle up to 5000 items in a HTTP POST if the queue is full

        private int workerThreadSleepTime = 0;
        private int WorkerThreadSleepTime
        {
            get
            {
                // A configured value is used only after framework initialization, when an
                // IOMetricSettings section exists and the value is above zero. Otherwise it falls
                // back to the constructor default of 60000 ms.
                return environment.FrameworkInitialized ? TypeHelper.PropertyExist(environment.Settings, "IOMetricSettings") && environment.Settings.IOMetricSettings.WorkerThreadSleepTime > 0 ? environment.Settings.IOMetricSettings.WorkerThreadSleepTime : workerThreadSleepTime : workerThreadSleepTime;
            }
        }

        private int workerThreadBatchSize = 0;
        private int WorkerThreadBatchSize
        {
            get
            {
                // The same fallback rule as the sleep time applies here: a configured batch size
                // of zero or less falls back to the constructor default of 5000.
                return environment.FrameworkInitialized ? TypeHelper.PropertyExist(environment.Settings, "IOMetricSettings") && environment.Settings.IOMetricSettings.WorkerThreadBatchSize > 0 ? environment.Settings.IOMetricSettings.WorkerThreadBatchSize : workerThreadBatchSize : workerThreadBatchSize;
            }
        }

        // Client to hold and use this single-threaded worker in an async fashion
        private static readonly Uri baseUri = new Uri("https://iometrics.example/IOMetricAPI/");
        /// <summary>
        /// A single static client shared by all instances reuses connections. Relative request
        /// paths resolve against baseUri, which must keep its trailing slash so "AddMeasures" lands
        /// under IOMetricAPI/.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(1), BaseAddress = baseUri };

        // ConcurrentQueue for measurements
        private ConcurrentQueue<SingleMetricValue> queue;

        // Local mutable setting vars
        private string apiToken = "";
        private bool initialized = false;
        private string logSection = "IOMetricService";

        public IOMetricServiceClient(IEnvironment environment, ILog log, IMessenger messenger)
        {
            // In different environments this may be necessary, added here for compatibility reasons.
            //https://stackoverflow.com/questions/1922308/the-underlying-connection-was-closed-an-unexpected-error-occurred-on-a-receive
            ServicePointManager.Expect100Continue = true;
            // This sets the process-wide protocol, so it also affects every other
            // ServicePointManager-based connection in the application.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // End compatibility

            this.log = log;
            this.environment = environment;
            this.messenger = messenger;
            this.queue = new ConcurrentQueue<SingleMetricValue>();

            // 1 minute is 60000 ms. Together with a batch size of 5000, at most 5000 measures are
            // posted per minute unless the settings override these values.
            this.workerThreadSleepTime = (int)TimeSpan.FromMinutes(1d).TotalMilliseconds;
            this.workerThreadBatchSize = 5000; 

            // Register for license loaded messages
            messenger.Register<LicenseLoadedMessage>(this, Init);
        }

        public void StartWorkQueue()
        {
            if (!isRunning)
            {
                isRunning = true;
                // The loop runs on a thread-pool thread until isRunning is cleared.
                workThreadTask = Task.Run(() => WorkerThreadFunction());
            }
        }

        public void StopWorkQueue()
        {
            // Wait can block for up to one sleep interval, because the loop only rechecks
            // isRunning after its delay ends.
            isRunning = false;
            if (workThreadTask != null)
                workThreadTask.Wait();
        }

        /// <summary>
        /// The worker is started even without a valid licence. In that case it loops without
        /// posting, and queued measures stay in memory.
        /// </summary>
        private void Init(LicenseLoadedMessage initMessage)
        {
            // Important - only do our things if we have a valid license.
            if (environment.LicenseHandler.HasValidRSEnergyLicense)
            {
                apiToken = HttpUtility.UrlEncode(environment.LicenseHandler.RSEnergyLicense.APIKey);
                initialized = true;
                LogInformation("IOMetricServiceClient - Initialized");
            }
            else
            {
                LogInformation("IOMetricServiceClient - No valid license found, skipping initialization");
            }

            // Posts use this value as the installationId and queries use it as the default bucket.
            // Measure tags use Installation.ID instead.
            bucket = environment.Installation.InstallationID.ToString(); 
            LogInformation("IOMetricServiceClient - Installation ID: " + bucket);

            installationId = environment.Installation.ID.ToString();
            LogInformation("IOMetricServiceClient - Installation ID: " + installationId);

            StartWorkQueue();
            LogInformation("IOMetricServiceClient - Started work queue");
        }

        /// <summary>
        /// Add a measurement to the queue, to be sent to metric service data store
        /// </summary>
        /// <param name="metric"></param>
        /// <param name="time"></param>
        /// <param name="value"></param>
        public void AddMeasure(dynamic metric, DateTime time, double value)
        {
            // Metrics without a PhysicalQuantity are dropped silently. Any exception from the
            // dynamic member access is logged rather than thrown to the caller.
            if (metric != null && metric.PhysicalQuantity != null)
            {
                try
                {
                    dynamic measurement = metric.PhysicalQuantity.Name;
                    dynamic tags = new Dictionary<string, string>();
                    tags.Add("Metric", metric.ID.ToString());
                    tags.Add("InstallationID", installationId);

                    dynamic measures = new List<SingleMetricValue>();
                    measures.Add(new SingleMetricValue(typeof(SingleMetricValue), time, value, measurement, tags));
                    EnqueueItems(measures);
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }
        }

        // Main access methods for querying data

        public List<DataLogResult> QueryMeasurementAsync(string measurement, string field, DateTime start, DateTime end, Dictionary<string, string> tagFilters = null, string @aggregatorFunction = null, TimeSpan? @aggregateWindow = null, bool createEmpty = false, string extraFlux = null, string bucketName = null)
        {
            return QueryMeasurementAsync(measurement, field, start, end, tagFilters, aggregatorFunction, aggregateWindow, createEmpty, extraFlux, bucketName, true);
        }

        /// <summary>
        /// When async is true, the call still blocks the caller on the HttpClient task. When it is
        /// false, it uses a synchronous WebRequest.
        /// </summary>
        public List<DataLogResult> QueryMeasurementAsync(string measurement, string field, DateTime start, DateTime end, Dictionary<string, string> tagFilters = null, string @aggregatorFunction = null, TimeSpan? @aggregateWindow = null, bool createEmpty = false, string extraFlux = null, string bucketName = null, bool @async = true)
        {
            if (bucketName == null)
                bucketName = bucket;

            StringBuilder influxQuery = new StringBuilder();
            // Every user-supplied string is escaped before it goes inside a Flux string literal.
            // extraFlux is the one exception.
            influxQuery.AppendLine($"from(bucket: \"{EscapeFlux(bucketName)}\")");
            // Both bounds are sent as UTC with whole-second precision.
            influxQuery.AppendLine($"  |> range(start: {ToInfluxTime(start)}, stop: {ToInfluxTime(end)})");
            influxQuery.AppendLine($"  |> filter(fn: (r) => r._measurement == \"{EscapeFlux(measurement)}\")");
            influxQuery.AppendLine($"  |> filter(fn: (r) => r._field == \"{EscapeFlux(field)}\")");

            if (tagFilters != null)
            {
                foreach (var filter in tagFilters)
                {
                    influxQuery.AppendLine($"  |> filter(fn: (r) => r[\"{EscapeFlux(filter.Key)}\"] == \"{EscapeFlux(filter.Value)}\")");
                }
            }

            // Aggregation is added only when both a function name and a window are given. The
            // function name is inserted unescaped as a Flux identifier.
            if (!string.IsNullOrEmpty(aggregatorFunction) && aggregateWindow.HasValue)
            {
                // For example, a 15-minute window gives "every: 900s", and a 90-second window gives
                // "every: 90s".
                long windowSeconds = (long)aggregateWindow.Value.TotalSeconds;

                influxQuery.AppendLine($"  |> aggregateWindow(every: {windowSeconds}s, fn: {aggregatorFunction}, createEmpty: {createEmpty.ToString().ToLowerInvariant()})");
            }

            if (!String.IsNullOrEmpty(extraFlux))
            {
                influxQuery.AppendLine($"  {extraFlux}"); // But you should really know what you are doing if it is manual flux, you are mostly on your own
            }

            string query = influxQuery.ToString();

            // Either path returns an empty list when the request fails or is not initialized,
            // because the getters then return "".
            if (@async)
            {
                Task<string> response = GetMeasuresByQueryAsync(query);
                response.Wait();
                return DeserializeInfluxJson(response.Result);
            }
            else
            {
                return DeserializeInfluxJson(GetMeasuresByQuery(query));
            }
        }

        private static string EscapeFlux(string value)
        {
            // Backslashes must be doubled first. Otherwise the backslash added before a quote
            // would be doubled too. For example, a"b\c becomes a\"b\\c. A null input returns null.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private string ToInfluxTime(DateTime dt)
        {
            // An Unspecified DateTime is treated as local by ToUniversalTime. Milliseconds are
            // dropped, so a range can widen or narrow by up to one second.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Helper method to attempt to deserialize a Json resulting from influx
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public List<DataLogResult> DeserializeInfluxJson(string json)
        {
            // Failed or uninitialized queries return "", which maps to an empty list here rather
            // than an exception.
            if (string.IsNullOrWhiteSpace(json))
                return new List<DataLogResult>();

            dynamic parsedJson = Newtonsoft.Json.JsonConvert.DeserializeObject(json);

            if (parsedJson == null)
                return new List<DataLogResult>();

            List<DataLogResult> results = new List<DataLogResult>();

            // begin to parse InfluxResult
            foreach (var result in parsedJson)
            {
                Dictionary<string, string> tags = new Dictionary<string, string>();

                // Each result is expected to have a tags object and a values array. A duplicate
                // tag name throws from Dictionary.Add.
                foreach (var tag in result.tags)
                {
                    tags.Add((string)tag.Name, (string)tag.Value.ToString());
                }


                List<DataLogValue> values = new List<DataLogValue>();
                foreach (var value in result.values)
                {
                    // Times come back in UTC and are converted to local time, mirroring how query
                    // bounds are converted to UTC.
                    DateTime time = value.time.Value.ToLocalTime();
                    double val = (double)value.value.Value;
                    values.Add(new DataLogValue(typeof(DataLogValue), time, val));
                }

                results.Add(new DataLogResult(tags, values));
            }

            return results;
        }
        
        /// <summary>
        /// Whenever the worker thread is ready to take items from the queue, it checks if there
        /// are any out there and posts them. 
        /// </summary>
        private void WorkerThreadFunction()
        {
            // Any exception is logged and the loop keeps going. Only StopWorkQueue ends it.
            while (isRunning)
            {
                try
                {
                    if (initialized)
                    {
                        LogInformation("IO Metric worker thread is alive.");

                        HandleMetricQueue();
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                finally
                {
                    // The delay runs in finally, so a failing post is retried no sooner than one
                    // interval later.
                    Task.Delay(this.WorkerThreadSleepTime).Wait();
                }
            }
        }

        /// <summary>
        /// At most one batch is sent per call. A backlog larger than the batch size drains over
        /// several intervals.
        /// </summary>
        public void HandleMetricQueue()
        {
            // The batch is removed from the queue before posting, so concurrent AddMeasure calls
            // never see or resend these items.
            var sendItems = DequeueItems(WorkerThreadBatchSize);
            if (sendItems.Count > 0)
            {
                LogInformation($"Found {sendItems.Count} items to post from the queue");
                try
                {
                    PostItems(sendItems);
                }
                catch (Exception ex)
                {
                    LogInformation($"ERROR: Unable to post items, reverting and putting back {sendItems.Count} items to the queue.");
                    // Failed items go to the tail of the queue, behind newer measures. Retried
                    // points can therefore be posted out of time order, but none are lost.
                    EnqueueItems(sendItems);
                    LogException(ex);
                }
            }
        }

        private void LogInformation(string msg)
        {
            log.Information(msg, logSection);
        }

        private void LogException(Exception ex, string msg = "")
        {
            log.UnhandledException(msg, ex, logSection);
        }

        /// <summary>
        /// Single method for all work - takes items and posts them to the external metric api.
        /// </summary>
        /// <param name="items"></param>
        private void PostItems(List<SingleMetricValue> items)
        {
            // Any exception thrown in here to signal its failure should be caught by caller,
            // which is responsible for enqueueing items needed to resend.

            string apiMethod = "AddMeasures?token=" + apiToken + "&installationId=" + HttpUtility.UrlEncode(bucket);

            // The list is serialized to JSON by the Web API formatter. The call blocks this worker
            // thread until the response arrives or the one-minute timeout throws.
            Task<HttpResponseMessage> responseTask = httpClient.PostAsJsonAsync(apiMethod, items);
            responseTask.Wait();

            if (responseTask.Result.IsSuccessStatusCode)
            {
                LogInformation($"SUCCESS: Posted {items.Count} items to IOMetricService, successfully.");
            }
            else
            {
                throw new Exception("Something when wrong posting the data.", responseTask.Exception);
            }

        }

        /// <summary>
        /// Calls the Metric Web API
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public async Task<string> GetMeasuresByQueryAsync(string query)
        {
            if (initialized)
            {
                try
                {
                    // The query is multi-line Flux with quotes and pipes, so it must be
                    // URL-encoded to survive in the query string.
                    query = HttpUtility.UrlEncode(query);

                    string requestUrl = "GetMeasures?token=" + apiToken + "&query=" + query;
                    HttpResponseMessage response = await httpClient.GetAsync(requestUrl);
                    HandleResponseCode(response);

                    LogInformation($"Executed query with success");
                    LogInformation($" - using request: GetMeasures?query={query}");

                    // Return the stream
                    return await response.Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }
            return "";
        }

        public string GetMeasuresByQuery(string query)
        {
            if (initialized)
            {
                try
                {
                    string requestUrl = "GetMeasures?token=" + apiToken + "&query=" + HttpUtility.UrlEncode(query);

                    // BaseAddress already ends with "/", so concatenating the relative path gives
                    // the same URL that HttpClient would build.
                    WebRequest request = WebRequest.Create(httpClient.BaseAddress?.ToString() + requestUrl);

                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream responseDataStream = response.GetResponseStream())
                        {
                            using (StreamReader responseReader = new StreamReader(responseDataStream))
                            {
                                return responseReader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }
            return "";
        }

        private async void HandleResponseCode(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Put an item back on the queue
        /// </summary>
        /// <param name="items"></param>
        private void EnqueueItems(List<SingleMetricValue> items)
        {
            foreach (var item in items)
            {
                queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Used to take a set amount of items of the queue to post to the
        /// batch metric api
        /// </summary>
        /// <param name="numberOfItems"></param>
        private List<SingleMetricValue> DequeueItems(int numberOfItems)
        {
            // The count is capped at the current size. For example, with 120 queued items and a
            // batch size of 5000, 120 are taken. Items added during the loop wait for the next
            // batch.
            numberOfItems = Math.Min(numberOfItems, queue.Count);
            List<SingleMetricValue> batch = new List<SingleMetricValue>();
            for (int i = 0; i < numberOfItems; i++)
            {
                // A failed TryDequeue just yields a shorter batch rather than blocking.
                if (queue.TryDequeue(out SingleMetricValue dequeueItem))
                {
                    batch.Add(dequeueItem);
                }
            }
            return batch;
        }
    }

}
