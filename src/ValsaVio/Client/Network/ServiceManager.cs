/*
 * Runs a queue of message-processing services against one Connection, ordered by how long each has
 * until its next run, with services that are already due placed at the front. AddService runs a
 * service at once when it has no initial delay, queues periodic or delayed services, and then
 * calls Resume, which makes the next pass due now and asks Network for service.
 * ProcessServiceRequest takes services from the head of the queue while they fall inside
 * Network.ServiceWindow, and runs each one under a lock on the connection. After the loop it drops
 * one-shot services and sets _nextServiceTime from the new head. Suspend and Resume move that due
 * time and toggle a flag that the loop checks.
 */
using System;
using System.Collections;

using ValsaVio.Diagnostics;

#pragma warning disable 1591

namespace ValsaVio.Client.Network {
    public sealed class ServiceManager {


        /// <summary>
        /// Absolute time the next pass is due. DateTime.MaxValue means nothing is scheduled, and
        /// TimeToService reports that as TimeSpan.MaxValue.
        /// </summary>
        private DateTime _nextServiceTime = DateTime.Now;

        /// <summary>
        /// Inserts and removals on this list are made under a lock on the list itself.
        /// </summary>
        internal ValsaVio.WrappedArrayList _serviceQueue = new ValsaVio.WrappedArrayList();

        public Connection Connection {
            get {
                return _connection;
            }
        }

        private Connection _connection;

        /// <summary>
        /// Set only by Suspend(-1). The next loop check in ProcessServiceRequest clears it and ends
        /// the pass.
        /// </summary>
        private bool _suspendSignal = false;

        public Uri BaseUri;

        /// <summary>
        /// Becomes negative once the due time has passed, for example -00:00:02 for a pass that was
        /// due two seconds ago.
        /// </summary>
        public TimeSpan TimeToService {
            get {
                if (_nextServiceTime == DateTime.MaxValue)
                    return TimeSpan.MaxValue;

                return _nextServiceTime.Subtract(DateTime.Now);
            }
        }

        internal ServiceManager(string uri) {
            Uri zzUri = new Uri(uri);
            BaseUri = new Uri(zzUri.GetLeftPart(UriPartial.Authority));
            _connection = new Connection(BaseUri);
            _connection.AddSideChannelHandler("X-ZZHash", new CryptoSideChannelHandler("X-ZZHash"));
        }

        internal void ProcessServiceRequest() {
            _OnProcessServiceStart();

            // Each iteration reads whatever sits at index 0, so sz only limits how many runs a
            // pass makes. A periodic service that stays at the head can run again within the same
            // pass.
            int  sz = 0;
            while (sz < _serviceQueue.Count) {
                IPeriodicMessageService    svc = null;
                IProcessMessages        msg = null;

                sz++;

                // Poll
                if (Network.Quitting || Network.Suspended)
                    return;
                if (_suspendSignal) {
                    _suspendSignal = false;
                    return;
                }

                lock (_serviceQueue) { msg = _serviceQueue[0] as IProcessMessages; } 
                svc = msg as IPeriodicMessageService;

                // Service not ready yet
                if (svc.TimeToService.CompareTo(Network.ServiceWindow) > 0) {
                    break;
                }

                // If the call throws, a periodic service gets its TimeToService reset to its
                // interval and stays queued. A service with no positive interval is removed in
                // finally. For a non-periodic service, RemoveService is called twice, and the
                // second call finds nothing and does nothing.
                try {
                    // Let the service process if there are any messages
                    lock (_connection) { msg.ProcessMessage(_connection); }
                } catch (Exception) {

                    // Remove service, but allow it to re-add itself on failure
                    if (svc != null) {
                        if (svc.ServiceInterval > TimeSpan.Zero)
                            svc.TimeToService = svc.ServiceInterval;
                    } else
                        RemoveService(msg);

                } finally {

                    // If it's not a periodic service, just remove in finally
                    if (svc == null || svc.ServiceInterval <= TimeSpan.Zero)
                        RemoveService(msg);

                }

            }

            // See if we have any left
            IPeriodicMessageService next = null;
            // The new head sets the next due time. A head with 5 s left gives now + 5 s, and an
            // empty queue gives MaxValue.
            lock (_serviceQueue) { 
                if (_serviceQueue.Count > 0)
                {
                    next = _serviceQueue[0] as IPeriodicMessageService;
                    CONSTRAINT.REQUIRE(next != null || _serviceQueue.Count == 0, "Invalid: enqueued service does not inherit from IPeriodicMessageService");
                }
            }

            // Fill and wait for more services
            if (next != null)
                _nextServiceTime = DateTime.Now.Add(next.TimeToService);
            else 
                _nextServiceTime = DateTime.MaxValue;
        }

        /// <summary>
        /// until is in seconds, so until = 3 makes the next pass due 3000 ms from now. Only -1 sets
        /// the flag that stops a pass already running.
        /// </summary>
        public void Suspend(int until) {
            if (until.Equals(-1)) {
                _nextServiceTime = DateTime.MaxValue;
                _suspendSignal = true;
            }
            else
                _nextServiceTime = DateTime.Now.AddMilliseconds(until * 1000);
        }
        /// <summary>
        /// Makes the next pass due immediately, clears any suspend request and asks Network to
        /// schedule service.
        /// </summary>
        public void Resume() {
            _nextServiceTime = DateTime.Now;
            _suspendSignal = false;
            Network.RequestService();
        }

#region Events
        public event ServiceManagerEventHandler ProcessServiceStart;
        public event ServiceManagerServiceEventHandler OnAddService;
        public event ServiceManagerServiceEventHandler OnRemoveService;

        /// <summary>
        /// Each raiser invokes its event only when it has subscribers.
        /// </summary>
        private void _OnProcessServiceStart() {
            if (ProcessServiceStart != null)
                ProcessServiceStart(this);
        }
        private void _OnAddService(IProcessMessages service) {
            if (OnAddService != null)
                OnAddService(this, service);
        }
        private void _OnRemoveService(IProcessMessages service) {
            if (OnRemoveService != null)
                OnRemoveService(this, service);
        }
#endregion Events

#region Service Management

        /// <summary>
        /// Worked cases: interval 10 s with no delay runs now and is also queued; delay 2 s with no
        /// interval is not run now but is queued; a non-periodic service runs once and is never
        /// queued.
        /// </summary>
        public void AddService(IProcessMessages service) {
            bool    doResume = false;
            _OnAddService(service);
            IPeriodicMessageService svc = service as IPeriodicMessageService;

            // Service messages right away
            // initial delay
            if (svc == null || svc.InitialDelay.Equals(TimeSpan.Zero)) {
                lock (_connection) { service.ProcessMessage(_connection); }
                doResume = true;
            }

            // if the interval or a delay is set, add the service to the queue; a one-shot
            // without interval leaves it after its run
            if (svc != null && (svc.ServiceInterval > TimeSpan.Zero || !svc.InitialDelay.Equals(TimeSpan.Zero))) {
                // Enqueue the service
                _EnqueueService(svc);

                // If the service can request immediate servicing, respond
                IRequestService req = svc as IRequestService;
                // Lets the service ask for service on its own, through OnServiceRequested.
                if (req != null)
                    req.OnServiceRequested += OnServiceRequested;

                doResume = true;
            }

            if (doResume)
                Resume();
        }

        /// <summary>
        /// Removes the service and inserts it again by its current TimeToService, so its position
        /// matches its new time. A service with no positive interval is dropped here without
        /// raising OnRemoveService.
        /// </summary>
        void OnServiceRequested(IProcessMessages s) {
            IPeriodicMessageService svc = s as IPeriodicMessageService;
            if (svc != null) {
                lock (_serviceQueue) {
                // Yank from queue and re-enqueue
                    if (_serviceQueue.Contains(svc)) {
                        _serviceQueue.Remove(svc);
                        if (svc.ServiceInterval > TimeSpan.Zero)
                            _EnqueueService(svc);
                    }
                }
            }

            // Poke the service manager
            Network.RequestService();
        }

        /// <summary>
        /// OnRemoveService fires only when an entry was actually in the queue and got removed.
        /// </summary>
        public void RemoveService(IProcessMessages service) {
            lock (_serviceQueue) {
                if (_serviceQueue.Contains(service)) {
                    _serviceQueue.Remove(service);
                    _OnRemoveService(service);

                    _DEBUG_DUMP_SERVICE_MANAGER();
                }
            }
        }

        private void _DEBUG_DUMP_SERVICE_MANAGER() {
        }
#endregion Service Management

#region Queue
        /// <summary>
        /// A zero or negative wait goes straight to the front. Any other wait gets a sorted insert.
        /// </summary>
        private void _EnqueueService(IPeriodicMessageService service) {
            if (service.TimeToService <= TimeSpan.Zero)
                _EnqueueServiceFirst(service, _serviceQueue);
            else
                _EnqueueServiceStandard(service, _serviceQueue);
        }

        /// <summary>
        /// Place service in the service queue based on service.TimeToService
        /// </summary>
        private void _EnqueueServiceStandard(IPeriodicMessageService service, ArrayList serviceQueue) {
            int pos = 0;

            lock (serviceQueue) {
                // Already in queue?
                if (serviceQueue.Contains(service))
                    return;

                // Reset my wait if it's sooner
                if (service.TimeToService.CompareTo(TimeToService) < 0)
                    _nextServiceTime = DateTime.Now + service.TimeToService;

                // Put it in the right place
                for (pos = 0; pos < serviceQueue.Count; pos++) {
                    IPeriodicMessageService svc = serviceQueue[pos] as IPeriodicMessageService;
                    CONSTRAINT.REQUIRE(svc != null, "Invalid Parameter: Enqueued Service does not inherit from IPeriodicMessageService");

                    if (svc.TimeToService.CompareTo(service.TimeToService) > 0)
                        break;
                }

                serviceQueue.Insert(pos, service);
            }
        }
        /// <summary>
        /// This is for high-priority services. Enqueue it on the queue, regardless of the ordering
        /// </summary>
        private void _EnqueueServiceFirst(IPeriodicMessageService service, ArrayList serviceQueue) {
            lock (serviceQueue) {
                // Already in queue?
                if (serviceQueue.Contains(service))
                    return;

                // Reset my wait if it's sooner
                if (service.TimeToService.CompareTo(TimeToService) < 0)
                    _nextServiceTime = DateTime.Now + service.TimeToService;

                // Skips the time ordering, so a due service runs before earlier queued entries.
                serviceQueue.Insert(0, service);
            }
        }
#endregion Queue

    }

}

#pragma warning restore 1591
