/*
 * Queues time-series values and posts them in batches to a hub's webhook endpoint, and also runs
 * blocking webhook queries that return data logs and values. Nothing is sent until the
 * FrameworkInitialized message arrives: Initialize builds the webhook URI from the first known hub
 * and the installation ID, then starts a worker loop. AddValue only enqueues under _addvalueLock;
 * the worker takes up to _batchSize values, hands them to AddValues on another task and waits for
 * it to finish, and failed batches are put back in the queue. Every query builds a JSON body with
 * BuildBody, sends it through DoWebCall, then parses the "Result" JSON or throws the call's error.
 */
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils.JSON;
using Library.Utils;
using Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DS = DataRepositoryShared.Syncronization;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class RemoteTimeDataSeriesService : ITimeSeriesService
    {
        #region fields
        Uri _baseUrl = null;
        Uri _webhookUri = null;

        /// <summary>
        /// Set only in Initialize; while false, DoWebCall throws a WebException, so any query made
        /// before initialization, or when no hub is known, fails.
        /// </summary>
        bool _initialized = false;

        IMessenger _messenger;
        IEnvironment _environment;
        IUnityContainer _container;
        ILog _log;
        IDispatcherHelper _dispatcher;

        /// <summary>
        /// Guards _queuedValues, and is taken by AddValue, by the worker when it cuts a batch and
        /// by AddValues when it re-queues.
        /// </summary>
        readonly string _addvalueLock = "";
        /// <summary>
        /// Largest number of values per post; with 450 queued, the worker sends 200, then 200, then
        /// 50 on later cycles.
        /// </summary>
        int _batchSize = 200;
        /// <summary>
        /// Pause in milliseconds after each worker cycle, whether or not a batch was sent.
        /// </summary>
        int _sleepTime = 1000;
        Queue<QueuedValue> _queuedValues = new Queue<QueuedValue>();

        public class QueuedValue
        {
            public DataLogValue Value { get; set; }
            public string[] Dimensions { get; set; }
        }
        #endregion

        #region ctor
        /// <summary>
        /// Only stores dependencies and subscribes; no network work happens until Initialize runs.
        /// </summary>
        public RemoteTimeDataSeriesService(IUnityContainer container, IMessenger messenger, IDispatcherHelper dispatcher)
        {
            _container = container;
            _messenger = messenger;
            _environment = _container.Resolve<IEnvironment>();
            _log = container.Resolve<ILog>();
            _dispatcher = dispatcher;
            _messenger.Register<FrameworkInitialized>(this, Initialize);
        }

        /// <summary>
        /// Unregisters first so it runs once; if no hub is known, no worker starts and values added
        /// by AddValue stay in the queue.
        /// </summary>
        private void Initialize(FrameworkInitialized msg)
        {
            _messenger.Unregister(this);

            var dataStore = _container.Resolve<DS.IDataStore>();
            var hub = dataStore.CurrentSettings.KnownHubs.FirstOrDefault();

            if (hub != null)
            {
                var installationId = dataStore.InstallationID.ToString();
                _baseUrl = new Uri(string.Format("http://{0}/{1}/", hub.URL, installationId));
                _webhookUri = new Uri(_baseUrl, "api/webhook/");

                _initialized = true;

                Task.Factory.StartNew(WorkThread);
            }
        }
        #endregion

        #region worker
        private void WorkThread()
        {
            while (_environment.ShuttingDown == false)
            {
                try
                {
                    if (_queuedValues.Count > 0)
                    {
                        // Lets the worker block until AddValues finishes, so only one batch is
                        // ever in flight and a re-queued batch is back in the queue before the
                        // next cut.
                        ManualResetEvent waitUntilSent = new ManualResetEvent(false);

                        lock (_addvalueLock)
                        {
                            QueuedValue[] valuesToSend;
                            // A queue at or below the batch size is taken whole; otherwise only
                            // the oldest _batchSize values are dequeued and the rest wait.
                            if (_queuedValues.Count <= _batchSize)
                            {
                                valuesToSend = _queuedValues.ToArray();
                                _queuedValues.Clear();
                            }
                            else
                            {
                                valuesToSend = new QueuedValue[_batchSize];
                                for (int i = 0; i < _batchSize; i++)
                                    valuesToSend[i] = _queuedValues.Dequeue();
                            }

                            Task.Factory.StartNew(() => AddValues(valuesToSend, waitUntilSent));
                        }

                        // No timeout here; AddValues sets the event in its finally block, so this
                        // returns on success and on failure alike.
                        waitUntilSent.WaitOne();
                        waitUntilSent.Dispose();
                    }

                    Thread.Sleep(_sleepTime);
                }
                catch(Exception exp)
                {
                    // Errors are logged and the loop keeps running until shutdown.
                    _log.UnhandledException(exp, "WorkThread");
                }
            }
        }

        private void AddValues(QueuedValue[] values, ManualResetEvent finished)
        {
            try
            {
                string[] valueStrings = new string[values.Length];

                for (int i = 0; i < values.Length; i++)
                {
                    // Each value becomes "time|value|dimensions": 1.5 with dimensions "a" and "b"
                    // gives "<UTC time>|1.5|a,b"; invariant culture keeps the decimal point a dot.
                    valueStrings[i] = string.Format("{0}|{1}|{2}",
                        JsonService.DateTimeToUniversalTimeString(values[i].Value.Time),
                        values[i].Value.Value.ToString(CultureInfo.InvariantCulture),
                        string.Join(",", values[i].Dimensions)
                    );
                }

                // Records are separated by §, so the whole batch is sent as one string parameter.
                var value = string.Join("§", valueStrings);

                var body = BuildBody(@"086ffd33-f508-48fc-b921-ad3d1aadac20", Tuple.Create("values", value));
                var result = DoWebCall(body, _addvalueLock);
                if (result.Error != null)
                {
                    // The values go back in the queue, to be sent with a later batch.
                    lock (_addvalueLock)
                    {
                        // Failed values go to the back of the queue, behind anything added during
                        // the call, so send order is not kept across a retry.
                        foreach (var queued in values)
                            _queuedValues.Enqueue(queued);
                    }
                    // Rethrown only so the catch below logs it; the finally still releases the
                    // worker.
                    throw result.Error;
                }
            }
            catch (Exception exp)
            {
                _log.UnhandledException(exp, "AddValues");
            }
            finally
            {
                finished.Set();
            }
        }
        #endregion

        #region webhook helpers
        /// <summary>
        /// Produces one JSON member with the value as a JSON string; ("hash", 42L) gives
        /// "hash":"42", so numbers reach the hub as text.
        /// </summary>
        private string jsonify(string name, object value)
        {
            return string.Format("{0}:{1}", JsonConvert.ToString(name), JsonConvert.ToString(Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        private string unescape(string value)
        {
            // Strips every double quote from the text; used on dimension tokens read back from a
            // response.
            return value.Replace(@"""", "");
        }

        /// <summary>
        /// Parameters are read through dynamic as Item1/Item2, so they must be tuples;
        /// ("dimensions","a,b") yields {"webhookId":"&lt;id&gt;","dimensions":"a,b"}.
        /// </summary>
        private string BuildBody(string id, params object[] parameters)
        {
            var args = new List<string>();

            args.Add(jsonify("webhookId", id));

            foreach (dynamic parameter in parameters)
            {
                args.Add(jsonify(parameter.Item1, parameter.Item2));
            }

            return "{" + string.Join(",", args) + "}";
        }

        /// <summary>
        /// Expects a top-level object with a "Result" array and parses each element with the
        /// dynamic ParseDataLog overload.
        /// </summary>
        private List<DataLogResult> ParseDataLogs(string result)
        {
            List<DataLogResult> returnValue = new List<DataLogResult>();

            dynamic js = JsonConvert.DeserializeObject(result);
            var results = js["Result"] as JArray;

            foreach(var resultItem in results)
            {
                returnValue.Add(ParseDataLog(resultItem));
            }
            
            return returnValue;
        }

        /// <summary>
        /// Returns an empty list when "Result" is absent; each Time is marked UTC and then
        /// converted to local time.
        /// </summary>
        private List<DataLogValue> ParseValues(string result)
        {
            dynamic js = JsonConvert.DeserializeObject(result);

            List<DataLogValue> values = new List<DataLogValue>();

            if (js["Result"] != null)
            {
                foreach (var v in js["Result"] as JArray)
                {
                    var time = DateTime.SpecifyKind(DateTime.Parse(v["Time"].ToString()), DateTimeKind.Utc).ToLocalTime();
                    var value = (double)v["Value"];
                    values.Add(new DataLogValue(time, value));
                }
            }

            return values;
        }

        /// <summary>
        /// The "Result" token is dynamic, so the call binds at run time to the dynamic overload
        /// rather than back to this one.
        /// </summary>
        private DataLogResult ParseDataLog(string result)
        {
            dynamic js = JsonConvert.DeserializeObject(result);
            return ParseDataLog(js["Result"]);
        }

        /// <summary>
        /// Reads "Hash" as a long and "Dimensions" as strings; a missing "Values" array gives a log
        /// with no values.
        /// </summary>
        private DataLogResult ParseDataLog(dynamic jobj)
        {
            var hash = jobj["Hash"];
            var dimensions = ((JArray)jobj["Dimensions"]).Select(x => unescape(x.ToString())).ToArray();
            
            List<DataLogValue> values = new List<DataLogValue>();

            if (jobj["Values"] != null)
            {
                foreach (var v in jobj["Values"] as JArray)
                {
                    var time = DateTime.SpecifyKind(DateTime.Parse(v["Time"].ToString()), DateTimeKind.Utc).ToLocalTime();
                    var value = (double)v["Value"];
                    values.Add(new DataLogValue(time, value));
                }
            }

            return new DataLogResult(dimensions, (long)hash, values);
        }

        /// <summary>
        /// Returns at once; the worker posts the value later, and before initialization it simply
        /// waits in the queue.
        /// </summary>
        public void AddValue(DateTime time, double value, params string[] dimensions)
        {
            lock (_addvalueLock)
            {
                _queuedValues.Enqueue(new QueuedValue()
                {
                    Value = new DataLogValue(time, value),
                    Dimensions = dimensions
                });
            }
        }
        
        /// <summary>
        /// Same pattern as the other queries: build a body with a webhook id and the parameters,
        /// call synchronously, then parse the response or throw its error.
        /// </summary>
        public IEnumerable<DataLogResult> GetDataLogResults(DateTime start, DateTime end, params string[] dimensions)
        {
            var body = BuildBody(@"79632763-1c50-4ec6-b132-38c7d76a03b9",
                    Tuple.Create("start", JsonService.DateTimeToUniversalTimeString(start)),
                    Tuple.Create("end", JsonService.DateTimeToUniversalTimeString(end)),
                    Tuple.Create("dimensions", string.Join(",", dimensions))
                );

            var result = DoWebCall(body, _addvalueLock);

            if (result.Error == null)
            {
                return ParseDataLogs(result.Result);
            }
            else
            {
                throw result.Error;
            }
        }

        /// <summary>
        /// The hash passes through jsonify, so it is sent as a quoted decimal string.
        /// </summary>
        public DataLogResult GetDataLogValues(DateTime start, DateTime end, long hash)
        {
            var body = BuildBody(@"cf2bc55f-6f7a-449e-b908-2af82f7e18a2",
                Tuple.Create("start", JsonService.DateTimeToUniversalTimeString(start)),
                Tuple.Create("end", JsonService.DateTimeToUniversalTimeString(end)),
                Tuple.Create("hash", hash)
            );

            var result = DoWebCall(body, _addvalueLock);

            if (result.Error == null)
            {
                return ParseDataLog(result.Result);
            }
            else
            {
                throw result.Error;
            }
        }

        /// <summary>
        /// Dimension-only variant with no time range and its own webhook id.
        /// </summary>
        public IEnumerable<DataLogResult> GetEmptyDataLogResults(params string[] dimensions)
        {
            var body = BuildBody(@"4655cfe4-00c7-4ba5-a0bd-72960f420e17",
                Tuple.Create("dimensions", string.Join(",", dimensions))
            );

            var result = DoWebCall(body, _addvalueLock);

            if (result.Error == null)
            {
                return ParseDataLogs(result.Result);
            }
            else
            {
                throw result.Error;
            }
        }

        /// <summary>
        /// Time-ranged variant of the query above, with a different webhook id.
        /// </summary>
        public IEnumerable<DataLogResult> GetEmptyDataLogResults(DateTime start, DateTime end, params string[] dimensions)
        {
            var body = BuildBody(@"0c27e825-7d7a-40d1-a17f-f6a71ba70c28",
                    Tuple.Create("start", JsonService.DateTimeToUniversalTimeString(start)),
                    Tuple.Create("end", JsonService.DateTimeToUniversalTimeString(end)),
                    Tuple.Create("dimensions", string.Join(",", dimensions))
                );

            var result = DoWebCall(body, _addvalueLock);

            if (result.Error == null)
            {
                return ParseDataLogs(result.Result);
            }
            else
            {
                throw result.Error;
            }
        }

        /// <summary>
        /// Returns bare values rather than data logs, parsed by ParseValues.
        /// </summary>
        public IEnumerable<DataLogValue> GetValues(DateTime start, DateTime end, params string[] dimensions)
        {
            var body = BuildBody(@"ea9cd7b8-18a4-44b6-aace-8f4802783fcf",
                Tuple.Create("start", JsonService.DateTimeToUniversalTimeString(start)),
                Tuple.Create("end", JsonService.DateTimeToUniversalTimeString(end)),
                Tuple.Create("dimensions", string.Join(",", dimensions))
            );

            var result = DoWebCall(body, _addvalueLock);

            if (result.Error == null)
            {
                return ParseValues(result.Result);
            }
            else
            {
                throw result.Error;
            }
        }
        #endregion

        #region webhook calls
        /// <summary>
        /// Carries the response from the completion handler back to DoWebCall; ReadyFlag is set by
        /// the handler once Result and Error are filled.
        /// </summary>
        class WebResult
        {
            public WebResult()
            {
                ReadyFlag = new ManualResetEvent(false);
            }

            public string Result { get; set; }

            public ManualResetEvent ReadyFlag { get; private set; }

            public Exception Error { get; internal set; }

            /// <summary>
            /// Returns after the timeout even if the flag was never set, leaving both Result and
            /// Error null.
            /// </summary>
            public void Wait(int timeout = 60000)
            {
                ReadyFlag.WaitOne(timeout);
            }
        }

        /// <summary>
        /// Blocks the caller for up to 10 seconds and always returns a WebResult; failures come
        /// back in Error rather than being thrown, except before initialization.
        /// </summary>
        private WebResult DoWebCall(string body, object lockVariable)
        {
            if (_initialized == false)
                throw new WebException("URL not yet initialized");

            WebResult result = new WebResult();

            var client = new WebClient();

            client.Headers["Content-type"] = "application/json";
            // The bearer token is derived by GUIDHelper from a fixed text plus the installation
            // ID.
            client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + GUIDHelper.GetGUIDFromString("*RS TimeSeries generated user id " + _environment.InstallationID.ToString()));
            client.Encoding = Encoding.UTF8;
            // Attached before the upload and removed in the finally below, once the upload has
            // completed or the wait has run out.
            client.UploadStringCompleted += client_UploadStringCompleted;

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    // The WebResult is passed as user state, which is how the shared completion
                    // handler finds which call it belongs to.
                    client.UploadStringAsync(_webhookUri, "POST", body, result);
                    result.Wait(60 * 1000);
                }
                catch (Exception exp)
                {
                    result.Error = exp;
                }
                finally
                {
                    client.UploadStringCompleted -= client_UploadStringCompleted;
                    client.Dispose();
                }
            });

            // The outer wait is 10 seconds while the inner one is 60; a hub answering after 15
            // seconds yields a timeout error here while the inner task keeps running.
            if (!task.Wait(10 * 1000))
                result.Error = new WebException("The hub did not answer in time", WebExceptionStatus.Timeout);

            return result;
        }

        /// <summary>
        /// Stores the response only when there is no error, copies the error and then releases the
        /// waiting task; exceptions here are only logged.
        /// </summary>
        private void client_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                var result = (WebResult)e.UserState;
                result.Result = e.Error == null ? e.Result : null;
                result.Error = e.Error;
                result.ReadyFlag.Set();
            }
            catch (Exception exp)
            {
                _log.UnhandledException(exp, "client_UploadStringCompleted");
            }
        }
        #endregion
    }
}
