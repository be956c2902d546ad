/*
 * Runs a one-shot personalization request over HTTP and hands the outcome back to the caller on
 * the UI thread. SubmitPersonalization builds a service and registers it with the default service
 * manager. PreProcessRequest sends the tile and the parameters as request headers with an empty
 * body. Read turns prefixed response headers into a result table. ProcessMessage posts the
 * request, kills the service afterwards and builds failure args if the post throws.
 * ProcessMessageCompleted then queues the callback for the UI thread, where
 * _ReportPersonalizationResults invokes it and dequeues the entry.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;

using ValsaVio;
using ValsaVio.Diagnostics;

using ValsaVio.Client;

namespace ValsaVio.Client.Network
{
    public class PersonalizationCompletedArgs : EventArgs
    {
        /// <summary>
        /// Failure form: keeps the given status and message and supplies an empty ResultValues, so
        /// handlers can enumerate results without a null check.
        /// </summary>
        public PersonalizationCompletedArgs(System.Net.HttpStatusCode result, string error)
        {
            Result = result;
            ErrorMessage = error;
            ResultValues = new Hashtable();
        }

        /// <summary>
        /// Success form: a non-null table means OK with no message; a null table is reported as
        /// ServiceUnavailable with a fixed message and an empty table.
        /// </summary>
        public PersonalizationCompletedArgs(Hashtable results)
        {
            if (results != null)
            {
                ResultValues = results;
                Result = System.Net.HttpStatusCode.OK;
                ErrorMessage = null;
            }
            else
            {
                Result = System.Net.HttpStatusCode.ServiceUnavailable;
                ResultValues = new Hashtable();
                ErrorMessage = "PersonalizationService: Failed, Service Unavailable";
            }
        }

        public System.Net.HttpStatusCode Result;
        public string ErrorMessage;
        public System.Collections.Hashtable ResultValues;
    }

    public delegate void PersonalizationCompleted(object sender, PersonalizationCompletedArgs args);

    public class PersonalizationService : PeriodicSenderService
    {
       const string _PERSONALIZATION_URL_ = "Personalize";

        // HTTP protocol constants

        const string _HEADER_PARAM_PREFIX_ = "X-ZZParameter";
        /// <summary>
        /// Response headers starting with this prefix carry results; Read strips the prefix to get
        /// the result key.
        /// </summary>
        const string _HEADER_RESULT_PREFIX_ = "X-ZZResult";
        const string _ERROR_HEADER_ = "X-ZZResultMessage";

        /// <summary>
        /// Applied as the request timeout in PreProcessRequest.
        /// </summary>
        const int _PERSONALIZATION_TIMEOUT_MS_ = 60000;// ms


        internal Hashtable _parameters;
        internal PersonalizationCompleted _callback;
        internal int   _retries=10;
        internal string _tileId;
        internal int _tileInstance;

        /// <summary>
        /// Filled by Read on success or by the catch block in ProcessMessage, then carried to the
        /// callback by ProcessMessageCompleted.
        /// </summary>
        internal PersonalizationCompletedArgs _resultargs = null;

        /// <summary>
        /// Fire-and-forget entry point: nothing is returned, and the outcome only reaches the
        /// caller through the callback.
        /// </summary>
        public static void SubmitPersonalization( Hashtable parameters, PersonalizationCompleted callback, string tileId, int tileInstance )
        {
            IProcessMessages requestor = new PersonalizationService(parameters, callback, tileId, tileInstance);
            Network.GetDefaultServiceManager().AddService(requestor);
        }

        /// <summary>
        /// Has no owner, targets HostUri plus "Personalize", and passes a two-minute interval to
        /// the base periodic sender.
        /// </summary>
        internal PersonalizationService(Hashtable parameters, PersonalizationCompleted callback, string tileId, int tileInstance)
            : base(null, Network.HostUri + _PERSONALIZATION_URL_, "text", new TimeSpan(0, 2, 0), Network.NoDelayAsynchronous)
		{
            
			_parameters = parameters;
			_callback = callback;
			_tileId = tileId;
			_tileInstance = tileInstance;
		}

		public override bool SendReady
		{
			get { return true; }
		}

        public override void PreProcessRequest(ValsaVio.Client.Network.Connection connection)
        {
            CONSTRAINT.REQUIRE(connection.Request != null, "request not opened.");

            WebHeaderCollection headers = connection.Request.Headers;

            // The timeout is set before headers are added; both go on the request opened by the
            // caller of this method.
            connection.Request.Timeout = _PERSONALIZATION_TIMEOUT_MS_;

            // add tile ID and instance ID

            headers.Add("X-ZZTileId", _tileId + "|" + _tileInstance.ToString());

            // add in the adapter and param headers

            foreach (string k in _parameters.Keys)
            {
                 // Each parameter becomes one header, e.g. key "Foo" with value 5 is sent as
                 // "X-ZZParameterFoo: 5"; a null value would throw on ToString.
                 headers.Add(_HEADER_PARAM_PREFIX_ + k, _parameters[k].ToString());
            }
        }

        public override long Write(Stream requestStream)
        {
            // The request carries everything in headers, so no body bytes are written.
            return 0;
        }

        public override long Read(System.Net.WebHeaderCollection headers, Stream receiveStream)
        {
            Hashtable results = new Hashtable();

            // read the headers here

            if (headers != null)
            {
                foreach (string k in headers)
                {
                    // IndexOf == 0 means the name begins with the prefix; e.g. "X-ZZResultScore:
                    // 7" is stored as results["Score"] = "7".
                    if ( k.IndexOf(_HEADER_RESULT_PREFIX_) == 0 )
                    {
                        string sk = k.Substring(_HEADER_RESULT_PREFIX_.Length);
                        results[sk] = headers[k];
                    }
                }
            }
            
            // A non-null table is always passed here, so a response that reaches Read is reported
            // as OK even if it has no result headers.
            _resultargs = new PersonalizationCompletedArgs(results);

            return -1;  // we return -1 anyway, so no need to waste time reading
        }

        public override void ProcessMessage(ValsaVio.Client.Network.Connection connection)
        {
            // Clears any earlier outcome so a stale result cannot reach the callback.
            _resultargs = null;

            try
            {
                base.PostMessage(connection);

                // we are done, so no need to keep checking - kill it

                base.Kill();
            }
            catch (Exception e)
            {
                // we received a failure here - we should report that to the querying caller

                string errmsg = "Unknown network error";
                HttpStatusCode status = HttpStatusCode.ServiceUnavailable;

                // With a response, its HTTP status and the server's error header are used; without
                // one, the status stays ServiceUnavailable.
                if (connection.Response != null)
                {
                    status = connection.Response.StatusCode;
                    LOG.INFO("PersonalizeService: Connection failed, http status code: " + status.ToString());

                    if ((connection.Response.Headers != null) && (connection.Response.Headers[_ERROR_HEADER_] != null))
                        errmsg = connection.Response.Headers[_ERROR_HEADER_];
                    else
                        errmsg = "Network service unavailable";

                    LOG.INFO("PersonalizeService: request error message: " + errmsg);
                }
                else
                {
                    errmsg = "PersonalizationService: Failed, ignoring";
                    LOG.INFO(errmsg);
                }

                _resultargs = new PersonalizationCompletedArgs(status, errmsg);
            }
            finally
            {
                // Runs on both success and failure, so the callback is queued exactly once per
                // ProcessMessage call.
                ProcessMessageCompleted(connection);
            }
        }

        protected override void ProcessMessageCompleted(ValsaVio.Client.Network.Connection connection)
        {
            // this is called in the async thread, so any UI calls must be enqueued to UI thread queue

            // NOTE:
            // We need to push a msg down the UI thread for message processing indepedent
            // of whether the caller has expired (gone away) or not...

            if (_callback != null)
            {
                Hashtable qEntry = new Hashtable();
                qEntry.Add("PScallback", _callback);
                qEntry.Add("PScaller", this);
                qEntry.Add("PScallbackArgs", _resultargs);

                // The item is keyed by this instance's hash code, and the table is handed to
                // _ReportPersonalizationResults on the UI thread.
                ZZQueue.IZZQItem latestRequest = ThreadManager.UIProcessQueue.EnqueueItem(GetHashCode().ToString(), _ReportPersonalizationResults, qEntry);
            }

            // The base completion runs only after the callback is queued.
            base.ProcessMessageCompleted(connection);
        }

        internal static void _ReportPersonalizationResults( IStorageProvider qEntry )
        {
            PersonalizationCompletedArgs args = qEntry["PScallbackArgs"] as PersonalizationCompletedArgs;
            PersonalizationCompleted cb = qEntry["PScallback"] as PersonalizationCompleted;
            Object caller = qEntry["PScaller"];

            if (cb != null)
                cb(caller, args);

            // The entry is removed after the callback returns, including when the callback is
            // null.
            ThreadManager.UIProcessQueue.DequeueItem(qEntry);
        }

    }
}
