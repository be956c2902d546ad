/*
 * Sends one HTTP GET or POST per ProcessMessage call through the Connection handed in, and reports
 * progress to ServiceStatusUpdated subscribers through one shared
 * WelretoWebRequestServiceStatusUpdatedArgs. Callers set HttpRequestMethod, the address, optional
 * Headers and, for POST, a payload. ProcessMessage then binds the request, adds headers and body
 * through _create_request, sends, and fills the args in _process_response and Read. Subscribers
 * are called twice per send: once in the Opened state and once from ProcessMessageCompleted with
 * the final state. Reset returns the instance to a blank unsent state so it can carry another
 * request.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using ValsaVio.Client;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client.Network
{
    public class WelretoXMLHttpRequestService : PeriodicServiceBase
    {
        /// <summary>
        /// Carries one request's progress and result. The same instance goes to subscribers at
        /// start and at finish, so it is filled in place between the two calls.
        /// </summary>
        public class WelretoWebRequestServiceStatusUpdatedArgs : EventArgs
        {
            private string _url;
            private HttpRequestState _state;
            private HttpStatusCode _status;
            private string _statusMessage;
            private Hashtable _resultHeaders;
            private string _responseMime;
            public WelretoWebRequestServiceStatusUpdatedArgs(string address) : this() { _url = address; }
            /// <summary>
            /// Response body buffer; 20 is only the starting capacity of the chunk list, and each
            /// chunk holds 1024 bytes.
            /// </summary>
            readonly GrowableByteArray _responseData = new GrowableByteArray(20);
            public WelretoWebRequestServiceStatusUpdatedArgs()
            {
                _state = HttpRequestState.Unsent;
                _status = HttpStatusCode.Continue;
                _statusMessage = "Unsent";
                _resultHeaders = new Hashtable();
            }
            /// <summary>
            /// A null URL reads as an empty string, so subscribers can format it without a check.
            /// </summary>
            public string Url
            { get { return (_url != null) ? _url : string.Empty; } set { _url = value; } }
            public HttpRequestState State { get { return _state; } set { _state = value; } }
            public HttpStatusCode Status { get { return _status; } set { _status = value; } }
            public string StatusMessage { get { return (_statusMessage != null) ? _statusMessage : string.Empty; } set { _statusMessage = value; } }
            /// <summary>
            /// A null table reads as a new empty Hashtable, which is not stored back into the
            /// field.
            /// </summary>
            public Hashtable ResultHeaders { get { return (_resultHeaders != null) ? _resultHeaders : new Hashtable(); } set { _resultHeaders = value; } }
            public string ResponseMime { get { return _responseMime; } set { _responseMime = value; } }
            /// <summary>
            /// Builds a new flat array on every read by copying each chunk, so a caller pays for a
            /// full copy each time.
            /// </summary>
            public byte[] ResponseBytes
            { get { return _responseData.GetBytesAsArray(); } }
            // Conversion routines to manage types
            public string ResponseString
            {
                get
                {
                    // ASCIIEncoding replaces bytes above 127 with '?', so non-ASCII response text
                    // is not preserved.
                    ASCIIEncoding enc = new ASCIIEncoding();
                    return enc.GetString(ResponseBytes, 0, ResponseBytes.Length);
                }
            }
            public System.IO.Stream ResponseStream
            {
                get 
                { 
                    trace( "get_ResponseStream called");
                    // Wraps a fresh copy of the bytes, so every stream returned starts at position
                    // zero and reading it leaves the stored data unchanged.
                    return new MemoryStream(ResponseBytes); 
                }
                set
                {
                    trace("set_ResponseStream called, reading stream into byte array");
                    // Appends to the buffer rather than replacing it. Read sets this once per
                    // request on an args object that ProcessMessage has just created, so the body
                    // is not doubled.
                    for (int b = value.ReadByte(); b != -1; b = value.ReadByte()) 
                        _responseData.WriteByte((byte) b);
                }
            }
        }

		public delegate void WelretoWebRequestServiceStatusUpdated(object sender, WelretoWebRequestServiceStatusUpdatedArgs serviceStatusUpdatedArgs );
        /// <summary>
        /// Backing delegate for ServiceStatusUpdated; ProcessMessage and ProcessMessageCompleted
        /// invoke it directly.
        /// </summary>
        private WelretoWebRequestServiceStatusUpdated l;
        public event WelretoWebRequestServiceStatusUpdated ServiceStatusUpdated
        {
            add { l += value; }
            remove { l -= value; }
        }

        const string XMLHTTPREQUEST_CALLBACK = "XMLHTTPREQUEST_CALLBACK";
        const string XMLHTTPREQUEST_CALLER = "XMLHTTPREQUEST_CALLER";
        const string XMLHTTPREQUEST_RESULTARGS = "XMLHTTPREQUEST_RESULTARGS";

        /// <summary>
        /// Passed to SendReceive for GET and returned from Read to signal that the response length
        /// is not known in advance.
        /// </summary>
        const int CONTENT_LENGTH_UNKNOWN = -1;
        /// <summary>
        /// Set by Reset and cleared once a request has been sent, so each Reset permits one send.
        /// </summary>
        bool _sendReady;

        HttpRequestMethod _method;
        HttpWebRequest _request;
        Hashtable _headers = new Hashtable();

        byte[] _byte_payload;

        /// <summary>
        /// A zero interval is handed to the base service as its period.
        /// </summary>
        static readonly TimeSpan MAX_SERVICE_INTERVAL = TimeSpan.Zero;

        WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs _results; 
        
        public WelretoXMLHttpRequestService(Package package)
                    : this(package, null, null)
        {
        }

        /// <summary>
        /// Address and mime start as null, so SendReady stays false until an address and a method
        /// are assigned.
        /// </summary>
        private WelretoXMLHttpRequestService(Package package, string address, string mime)
            : base(package, address, mime, MAX_SERVICE_INTERVAL, Network.NoDelayAsynchronous)
        {
            // treat this as a one shot service
            IsOneShot = true;
            RetryEnabled = true;
            // Reset also sets Mime to text/plain, which replaces the null mime passed to the base.
            Reset();
        }

        public override string ToString()
        {
            return string.Format("[XMLHttpRequest] {0}", Address);
        }

        public HttpRequestMethod HttpRequestMethod
        {
            get { return _method; }
            set { _method = value; }
        }

        public byte[] Byte_payload
        {
            get { return _byte_payload; }
            set { _byte_payload = value; }
        }

        /// <summary>
        /// ASCII text view of the payload; when it is set, characters outside ASCII are stored as
        /// '?'.
        /// </summary>
        public string String_payload
        {
            get 
            { 
                if (_byte_payload != null)
                return Encoding.ASCII.GetString(_byte_payload, 0, _byte_payload.Length);
                else return null;
            }
            set { _byte_payload = Encoding.ASCII.GetBytes(value); }
        }

        public Hashtable Headers
        {
            get { return _headers; }
            set { _headers = value; }
        }

        public void Reset()
        {
            Mime = "text/plain";
            _method = HttpRequestMethod.Invalid;
            _request = null;
            _byte_payload = null;
            _sendReady = true;
            _results = new WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs();
        }

        public bool SendReady
        {
            get
            {
                // All three conditions must hold. For example, after Reset with Address set but
                // HttpRequestMethod still Invalid, this is false and ProcessMessage does nothing.
                return _sendReady && (_method != HttpRequestMethod.Invalid) && (Address != null);
            }
        }

        public override void ProcessMessage(Connection connection)
        {
            if (SendReady)
            {
                // Each send gets a new args object tied to the current Address, replacing the
                // blank one left by Reset.
                _results = new WelretoWebRequestServiceStatusUpdatedArgs(Address);
                _results.State = HttpRequestState.Opened;
                l(this,_results); // notify graph processing that we are starting
                try
                {
                    long contentLength;
                    System.IO.Stream requestStream;

                    // A method other than Get or Post sends nothing; the args stay in the Opened
                    // state and are still reported by the finally block.
                    switch (_method)
                    {
                        case HttpRequestMethod.Get:
                            _request = connection.Bind2Get(Address, Mime, Package, true);
                            // For GET, _create_request only adds the parameter headers; Write
                            // returns 0 because it writes a body only for POST.
                            _create_request(connection);
                            requestStream = connection.SendReceive(CONTENT_LENGTH_UNKNOWN);
                            // Cleared only after the send returns. If the bind or the send throws,
                            // _sendReady stays true and SendReady still allows another attempt.
                            _sendReady = false;
                            _process_response(connection, requestStream);
                            _results.State = HttpRequestState.Completed;
                            break;
                        case HttpRequestMethod.Post:
                            // POST overrides Mime with the form content type, so any earlier Mime
                            // is lost until Reset restores text/plain.
                            Mime = "application/x-www-form-urlencoded";
                            _request = connection.Bind2Post(Address, Mime, Package, true);
                            // The body is written to the request stream here, and its byte count
                            // becomes the content length passed to Post.
                            contentLength = _create_request(connection);
                            requestStream = connection.Post(contentLength);
                            _sendReady = false;
                            _process_response(connection, requestStream);
                            _results.State = HttpRequestState.Completed;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in binding, sending or reading ends as the Error state, with a
                    // message naming the address and the exception text.
                    _results.State = HttpRequestState.Error;
                    string error = string.Format("[RequestService] Failed to complete web request for url='{0}'. Error='{1}'", Address, ex.Message);
                    _results.StatusMessage = error;
                    LOG.INFO(error);
                }
                finally
                {
                    // Runs after success and failure alike, so subscribers get the second
                    // notification carrying the final state.
                    ProcessMessageCompleted(connection);
                }
            }
        }
        
        protected override void ProcessMessageCompleted(Connection connection)
        {
            l(this, _results); // notify graph processing that we are finished
            base.ProcessMessageCompleted(connection);
        }

        public void PreProcessRequest(Connection connection)
        {
            if (_headers != null)
            {
                // Each entry becomes a request header whose name is the key with a prefix: key
                // "id" with value 5 is sent as X-ZZParameterid: 5. This needs _request, which
                // Bind2Get or Bind2Post sets first.
                foreach (System.Collections.DictionaryEntry entry in _headers)
                    _request.Headers.Add("X-ZZParameter" + entry.Key, entry.Value.ToString());
            }
        }
        /// <summary>
        /// The stream argument is ignored. For POST the payload is copied byte by byte into the
        /// request stream, which is then closed, and the count is returned as the content length;
        /// GET returns 0.
        /// </summary>
        public long Write(System.IO.Stream PASS_IN_NULL)
        {
            int sendByteCount = 0; // return the count of bytes written
            if (_method == HttpRequestMethod.Post)
            {
                Stream requestStream = _request.GetRequestStream();
                if (_byte_payload != null)
                {
                    foreach (byte ch in _byte_payload)
                    {
                        requestStream.WriteByte(ch);
                        sendByteCount++;
                    }
                }
                requestStream.Close();
            }
            return sendByteCount;
        }

        public long Read(WebHeaderCollection headers, Stream httpResponseStream)
        {
            Hashtable resultHeaders = new Hashtable();
            if (headers != null)
            {
                foreach (string key in headers)
                {
                    string value = headers[key];
                    // Only headers whose names start with X-ZZResult are kept, and the prefix is
                    // stripped: X-ZZResultCode: 200 is stored under key Code.
                    if ( key.IndexOf("X-ZZResult") == 0)
                    {
                        string headerKey = key.Substring("X-ZZResult".Length);
                        resultHeaders[headerKey] = value;
                    }
                }
            }
            _results.ResultHeaders = resultHeaders;
            // Records the request's Mime, not the content type of the response.
            _results.ResponseMime = Mime;
            // Copies the whole response body into the args buffer through the ResponseStream
            // setter.
            _results.ResponseStream = httpResponseStream;
            // Because the body has been read without a known size, ReceiveComplete is told -1.
            return CONTENT_LENGTH_UNKNOWN;
        }
        /// <summary>
        /// The body is empty, so the trace calls in the args class produce no output.
        /// </summary>
        private static void trace(string message)
        {
        }

        /// <summary>
        /// Headers are added before Write, because HttpWebRequest rejects header changes once its
        /// request stream has been obtained.
        /// </summary>
        private long _create_request(Connection connection)
        {
            // 2. assume request is modified in some way by the time sendreceive is called.
            PreProcessRequest(connection);

            // 3. format the headers and the content-length for actual request
            long contentLength = Write(null);
            return contentLength;
        }

        private void _process_response(Connection connection, System.IO.Stream receiveStream)
        {
            // These defaults stand when there is no response or reading it throws:
            // InternalServerError, with the prefix message to which the exception text is
            // appended.
            HttpStatusCode status = HttpStatusCode.InternalServerError;
            string statusMsg = "Uknown Error: ";
            HttpWebResponse response = connection.Response;
            if (response != null)
            {
                try
                {
                    long bytes2Receive = Read(response.Headers, receiveStream);
                    connection.ReceiveComplete(bytes2Receive);
                    receiveStream.Close();
                    status = response.StatusCode;
                    statusMsg = response.StatusDescription;
                }
                catch (Exception ex)
                {
                    statusMsg += ex.Message;
                    LOG.WARN(ex, "[ZMHTTPRS] Failed to process response.");
                }
            }

            // The status and message are set last so that they hold the outcome of reading the
            // body as well.
            _results.Status = status;
            _results.StatusMessage = statusMsg;
        }

        private void _enqueue_callback_into_ui_queue()
        {
            // Get a copy of the event handler
            WelretoWebRequestServiceStatusUpdated localhandler = l;
            if (localhandler != null)
            {
                Hashtable storageEntry = new Hashtable();
                storageEntry.Add(XMLHTTPREQUEST_CALLBACK, localhandler);
                storageEntry.Add(XMLHTTPREQUEST_CALLER, this);
                storageEntry.Add(XMLHTTPREQUEST_RESULTARGS, _results);
                ThreadManager.UIProcessQueue.EnqueueItem(this.GetHashCode().ToString(),
                                                         _dequeue_callback_on_the_ui_queue,
                                                         storageEntry);
            }
        }
        private static void _dequeue_callback_on_the_ui_queue(IStorageProvider qEntry)
        {
            WelretoWebRequestServiceStatusUpdatedArgs args = qEntry[XMLHTTPREQUEST_RESULTARGS] as WelretoWebRequestServiceStatusUpdatedArgs;
            WelretoWebRequestServiceStatusUpdated callback = qEntry[XMLHTTPREQUEST_CALLBACK] as WelretoWebRequestServiceStatusUpdated;
            object caller = qEntry[XMLHTTPREQUEST_CALLER];
            if (callback != null)
                callback(caller,args);
            ThreadManager.UIProcessQueue.DequeueItem(qEntry);
        }
        /// <summary>
        /// Stores bytes in a list of fixed 1024-byte chunks, so appending never copies earlier
        /// data. Only the last chunk is partly filled, and _index marks its next free slot.
        /// </summary>
        public class GrowableByteArray
        {
            readonly ArrayList _byteList;
            byte[] _current;
            int _index = 0;
            readonly int _size = 1024;
            public GrowableByteArray(int initialNumberOfBuckets)
            {
                _byteList = new ArrayList(initialNumberOfBuckets);
                _add_bytes();
            }

            private byte _add_bytes()
            {
                _current = new byte[_size];
                _byteList.Add(_current);
                _index = 0;
                return _current[_index];
            }

            public void WriteByte(byte b)
            {
                // A new chunk is added only on the first write after the current one is full, so
                // writing exactly 1024 bytes leaves one full chunk with _index at 1024.
                if (_index > _size - 1)
                    _add_bytes();
                _current[_index++] = b;
            }

            public int ByteCount
            {
                // Counts full chunks minus the unused tail of the last one. After 1500 writes
                // there are 2 chunks and _index is 476, giving 2048 - 548 = 1500; when empty, 1024
                // - 1024 = 0.
                get { return (_byteList.Count * _size) - (_size - _index); }
            }

            public byte[] GetBytesAsArray()
            {
                int count = 0;
                byte[] bytes = new byte[ByteCount];
                foreach (byte[] buf in _byteList)
                {
                    // A reference comparison picks out the last chunk, the only one copied in
                    // part; earlier chunks are copied whole.
                    if (_current == buf )
                    {
                        // for the last current buffer, make sure not to get all the bytes
                        for (int i=0; i < _index; i++)
                            bytes[count++] = buf[i];
                    }
                    else
                    {
                        foreach (byte b in buf)
                            bytes[count++] = b;                        
                    }
                }
                return bytes;
            }
        }
    }
}
