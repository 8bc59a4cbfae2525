/*
 * Talks to the data hub over HTTP with JSON bodies and raises events as data arrives.
 * GetCurrentDefinitions must run first, because it picks the hub and sets _baseUri, which every
 * later request builds on. GetCurrentModel then fetches the whole model on a background task,
 * hands it out in packages, raises both load-complete events and starts one polling loop. That
 * loop fetches other clients' changes, resends queued changes, reports the hub's time and the
 * connection state, and stops on Disconnect or when the hub no longer knows this client. Sends and
 * acknowledgements block the caller until the hub answers or the timeout passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DataRepositoryShared.Data;
using Newtonsoft.Json;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The client of the data hub over HTTP and JSON, at http://{hub}/{installation}/api/. The
    /// first known hub that answers is used; it is the main hub when it is the first of the list.
    /// After the model is loaded the hub is polled for the changes of the other clients and its
    /// time; a hub that no longer knows this client has a new model.
    /// </summary>
    public class RSClient : IDataStore
    {
        /// <summary>
        /// The number of records per EntityPackageRecievedEvent.
        /// </summary>
        private const int PackageSize = 10000;
        private const int PollIntervalMs = 500;
        private static readonly TimeSpan ServerTimeInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// One HttpClient is shared by all calls, including the poll loop's background thread; each
        /// request fails after 60 seconds.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly ILog _log;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Uri _baseUri;
        /// <summary>
        /// Starts true, so the first successful poll raises no ConnectedEvent, while the first
        /// failed poll raises ConnectionLostEvent.
        /// </summary>
        private bool _connected = true;
        /// <summary>
        /// MinValue makes the first successful poll always report the server time.
        /// </summary>
        private DateTime _lastServerTime = DateTime.MinValue;
        /// <summary>
        /// Changes whose send failed, kept in order; Poll resends them from the front once the hub
        /// answers.
        /// </summary>
        private readonly ConcurrentQueue<ChangeBase> _unsent = new ConcurrentQueue<ChangeBase>();
        /// <summary>
        /// Stays 0 until polling starts and then becomes 1; Interlocked.Exchange in GetCurrentModel
        /// uses it so that a second call never starts a second loop.
        /// </summary>
        private int _polling;

        public RSClient(StoreSettings settings, long installationId, ILog log)
        {
            CurrentSettings = settings;
            InstallationID = installationId;
            _log = log;
        }

        /// <summary>
        /// A new Guid for each instance, so each RSClient counts as a new client to the hub; it is
        /// sent as client= on the model, poll and acknowledge requests.
        /// </summary>
        public Guid ID { get; } = Guid.NewGuid();
        public long InstallationID { get; private set; }
        public StoreSettings CurrentSettings { get; private set; }
        public bool IsMainHub { get; private set; }
        public bool InitializeOnPreInit { get; } = false;
        public ConcurrentDictionary<Guid, DateTime> DeletedItems { get; } = new ConcurrentDictionary<Guid, DateTime>();

        public event EventHandler<EntityPackageRecievedEventArgs> EntityPackageRecievedEvent;
        public event EventHandler<PreInitLoadCompleteEventArgs> PreInitLoadCompleteEvent;
        public event EventHandler<PostInitLoadCompleteEventArgs> PostInitLoadCompleteEvent;
        public event EventHandler<DataModelResetEventArgs> DataModelResetEvent;
        public event EventHandler<ChangeRecievedEventArgs> ChangeRecievedEvent;
        public event EventHandler<ConnectedEventArgs> ConnectedEvent;
        public event EventHandler<ConnectionLostEventArgs> ConnectionLostEvent;
        public event EventHandler<SettingsChangedEventArgs> SettingsChangedEvent;
        public event EventHandler<ServerTimeUpdateEventArgs> ServerTimeUpdateEvent;

        public IEnumerable<RSMetaEntity> GetCurrentDefinitions()
        {
            // Hubs are tried in list order, and the first one whose definitions request succeeds
            // becomes _baseUri for all later requests.
            foreach (var hub in CurrentSettings.KnownHubs)
            {
                var uri = new Uri(string.Format("http://{0}/{1}/api/", hub.URL, InstallationID));
                try
                {
                    var definitions = Get<List<RSMetaEntity>>(new Uri(uri, "definitions"));
                    _baseUri = uri;
                    // This is a reference comparison against the first entry, so IsMainHub is true
                    // only when that exact settings object answered and false when a fallback hub
                    // did.
                    IsMainHub = hub == CurrentSettings.KnownHubs[0];
                    return definitions;
                }
                catch (Exception e)
                {
                    _log.Warning("Hub " + hub.URL + " does not answer: " + e.Message, "GetCurrentDefinitions");
                }
            }
            // Reached only when every hub failed, including when KnownHubs is empty.
            throw new InvalidOperationException("None of the known hubs answers.");
        }

        /// <summary>
        /// Every record, the method and method parameter definitions among them, comes in the
        /// pre-init packages, so that all references and back references are set when the
        /// pre-init load completes and the login statistics at post-init see the whole model; no
        /// record is left for post-init.
        /// </summary>
        public void GetCurrentModel(Guid startupModuleId)
        {
            // Returns at once; all loading and every event that follows run on a thread-pool
            // thread, so handlers run off the caller's thread.
            Task.Run(() =>
            {
                List<RSEntity> model;
                try
                {
                    // Both the model and the deleted ids are fetched before any package is raised.
                    // If either request fails, only PreInitLoadCompleteEvent with Error set is
                    // raised, and no packages, post-init event or polling follow.
                    model = Get<List<RSEntity>>(new Uri(_baseUri, "model?client=" + ID + "&module=" + startupModuleId));
                    foreach (var id in Get<List<Guid>>(new Uri(_baseUri, "deleted")))
                        DeletedItems[id] = DateTime.Now;
                }
                catch (Exception e)
                {
                    PreInitLoadCompleteEvent?.Invoke(this, new PreInitLoadCompleteEventArgs { Error = e });
                    return;
                }

                RaisePackages(model);
                PreInitLoadCompleteEvent?.Invoke(this, new PreInitLoadCompleteEventArgs { InitializeManyReferences = true });
                PostInitLoadCompleteEvent?.Invoke(this, new PostInitLoadCompleteEventArgs());

                // Exchange returns the old value, so only the call that finds 0 starts Poll, and
                // later calls leave the running loop alone.
                if (Interlocked.Exchange(ref _polling, 1) == 0)
                    Task.Run(Poll);
            });
        }

        /// <summary>
        /// Sends a change; one the hub cannot be reached for is sent again once it answers.
        /// </summary>
        public void AddNewChangeDataItem(ChangeBase change)
        {
            // The id is set before the send and before any queueing, so a change resent later
            // still carries this client's id.
            change.SourceClientID = ID;
            // A change that carries a disabled entity is a removal, so its id is marked deleted
            // locally right away, even if the send below fails.
            if (change.NewEntity != null && change.NewEntity.Disabled)
                DeletedItems[change.EntityInstanceID] = DateTime.Now;
            try
            {
                Post(new Uri(_baseUri, "changes"), change);
            }
            catch (Exception e)
            {
                _log.Error("Could not send change " + change.Id + ", it is sent again when the hub answers", e, "AddNewChangeDataItem");
                // Nothing is thrown to the caller; the change waits in _unsent and goes out after
                // the next successful poll, in the order it was queued.
                _unsent.Enqueue(change);
            }
        }

        public void ChangeMergedInModel(Guid changeId)
        {
            Acknowledge("merged", new List<Guid> { changeId });
        }

        public void ReportSavedChanges(List<Guid> changeIds)
        {
            Acknowledge("saved", changeIds);
        }

        public void Disconnect()
        {
            // Cancels the poll loop, which exits after its current request or wait, because
            // WaitOne on the token's handle returns as soon as the token is cancelled.
            _stop.Cancel();
        }

        private void RaisePackages(List<RSEntity> entities)
        {
            // This is ceiling division: 25000 records give (25000 + 9999) / 10000 = 3 packages of
            // 10000, 10000 and 5000, numbered 0 to 2. An empty model gives 0 packages and raises
            // no package event.
            int packages = (entities.Count + PackageSize - 1) / PackageSize;
            for (int i = 0; i < packages; i++)
            {
                EntityPackageRecievedEvent?.Invoke(this, new EntityPackageRecievedEventArgs
                {
                    PacketNumber = i,
                    NoOfPackets = packages,
                    RecievedEntities = entities.Skip(i * PackageSize).Take(PackageSize).ToList()
                });
            }
        }

        /// <summary>
        /// Fetches the changes of the other clients until the client disconnects.
        /// </summary>
        private void Poll()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var reply = Get<ChangePoll>(new Uri(_baseUri, "changes?client=" + ID));
                    SetConnected(true);
                    // The change is peeked first and dequeued only after Post succeeds, so if the
                    // send throws it stays at the front. The exception leaves through the catch
                    // below, and the change is tried again in the next cycle.
                    while (_unsent.TryPeek(out ChangeBase unsent))
                    {
                        Post(new Uri(_baseUri, "changes"), unsent);
                        _unsent.TryDequeue(out unsent);
                    }
                    // The loop ends here after raising DataModelResetEvent. Queued changes have
                    // already been sent by then, but the changes in this reply are not raised.
                    if (reply.UnknownClient)
                    {
                        DataModelResetEvent?.Invoke(this, new DataModelResetEventArgs());
                        return;
                    }
                    // Throttles the server time to about once a minute: with 500 ms polls, roughly
                    // one reply in 120 raises ServerTimeUpdateEvent.
                    if (DateTime.Now - _lastServerTime > ServerTimeInterval)
                    {
                        _lastServerTime = DateTime.Now;
                        ServerTimeUpdateEvent?.Invoke(this, new ServerTimeUpdateEventArgs { ServerTime = reply.ServerTime.ToLocalTime() });
                    }
                    foreach (var change in reply.Changes)
                    {
                        // ToLocalTime treats a time of Unspecified kind as UTC, so hub times that
                        // arrive without a zone are taken as UTC before conversion.
                        change.ChangeDate = change.ChangeDate.ToLocalTime();
                        if (change.NewEntity != null && change.NewEntity.Disabled)
                            DeletedItems[change.EntityInstanceID] = DateTime.Now;
                        ChangeRecievedEvent?.Invoke(this, new ChangeRecievedEventArgs { Change = change });
                    }
                }
                catch (Exception e)
                {
                    // Logs only on the transition away from connected, so a long outage writes one
                    // warning instead of one every 500 ms.
                    if (_connected)
                        _log.Warning("Lost the connection to the hub: " + e.Message, "Poll");
                    SetConnected(false);
                }
                // Waits 500 ms between polls, or less if Disconnect cancels the token.
                _stop.Token.WaitHandle.WaitOne(PollIntervalMs);
            }
        }

        private void SetConnected(bool connected)
        {
            // Events fire only when the state changes, so repeated successes or repeated failures
            // raise nothing.
            if (connected == _connected)
                return;
            _connected = connected;
            if (connected)
                ConnectedEvent?.Invoke(this, new ConnectedEventArgs());
            else
                ConnectionLostEvent?.Invoke(this, new ConnectionLostEventArgs());
        }

        /// <summary>
        /// A failed acknowledgement is only logged and not retried, unlike a failed change, which
        /// is queued.
        /// </summary>
        private void Acknowledge(string what, List<Guid> changeIds)
        {
            try
            {
                Post(new Uri(_baseUri, what + "?client=" + ID), changeIds);
            }
            catch (Exception e)
            {
                _log.Warning("Could not acknowledge " + what + " changes: " + e.Message, "Acknowledge");
            }
        }

        private T Get<T>(Uri uri)
        {
            // Blocks on the async calls; a non-success status makes EnsureSuccessStatusCode throw
            // HttpRequestException, which the callers' catch blocks handle like a hub that does
            // not answer.
            var response = _http.GetAsync(uri).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        private void Post(Uri uri, object body)
        {
            // Bodies go through Json.NET, so a ChangeBase's NewValue and OldValue are written by
            // FieldValueConverter.WriteJson.
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            _http.PostAsync(uri, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        /// <summary>
        /// The hub's answer to a poll.
        /// </summary>
        private class ChangePoll
        {
            public DateTime ServerTime { get; set; }
            public bool UnknownClient { get; set; }
            /// <summary>
            /// A reply that omits Changes keeps this empty list, so the foreach in Poll has nothing
            /// to walk.
            /// </summary>
            public List<ChangeBase> Changes { get; set; } = new List<ChangeBase>();
        }
    }
}
