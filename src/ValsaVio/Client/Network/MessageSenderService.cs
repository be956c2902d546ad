/*
 * Sends one text message to a recipient as an HTTP POST and reports the outcome to a callback the
 * caller supplies. The constructor stores the text, recipient and tile id. ProcessMessage binds
 * the connection, then writes the ASCII body with the recipient, tile and type headers. An OK
 * status maps to SUCCESS, while any other status or a WebException yields FAILURE.
 */
using System.Net;
using System.Text;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
    public class MessageSenderService : PeriodicServiceBase
    {
        public delegate void MessageSendCompleted (ResultCode result);

        public enum ResultCode
        {
            NONE = -1,
            SUCCESS = 0,
            FAILURE = 1
        }

        private const string P2PMessageType = "1";
        private const string MsgTypeHeader = "X-ZZMsgType";
        private const string ToHeader = "X-ZZTo";

        private string _msgText;
        private string _toAddress;
        private string _tileId;
        private MessageSendCompleted _callback;

        public MessageSenderService (string url, string msgText, string toAddress, string tileId,
                                     MessageSendCompleted callback)
            : base (null, url, "text/plain", Network.DefaultRetryInterval, Network.NoDelayAsynchronous)
        {
            IsOneShot = true;
            // Required because ProcessMessage invokes the callback unconditionally in its finally
            // block.
            CONSTRAINT.REQUIRE (callback != null, "A callback delegate method is required.");

            _msgText = msgText;
            _toAddress = toAddress;
            _tileId = tileId;
            _callback = callback;
        }

        #region Public Methods

        public override void ProcessMessage (Connection connection)
        {
            // Starts as FAILURE so that a WebException, a non-OK status or any other exception
            // leaves the callback reporting failure.
            ResultCode result = ResultCode.FAILURE;

            try
            {
                HttpWebRequest request = connection.Bind2Post (Address, Mime, this, true);

                ASCIIEncoding encoder = new ASCIIEncoding ();
                byte [] bytes = encoder.GetBytes (_msgText);
                // The length is the ASCII byte count and is set before the request stream is
                // opened. Characters outside ASCII are encoded as '?'.
                connection.Request.ContentLength = bytes.Length;
                connection.Request.Headers [ToHeader] = Network.UrlEncode (_toAddress);
                connection.Request.Headers ["X-ZZTileId"] = _tileId;
                connection.Request.Headers [MsgTypeHeader] = P2PMessageType;
                System.IO.Stream stream = connection.Request.GetRequestStream ();
                stream.Write (bytes, 0, bytes.Length);
                stream.Flush ();
                stream.Close ();

                System.IO.Stream receive = connection.SendReceive (-1L);

                if (connection.StatusCode == System.Net.HttpStatusCode.OK) result = ResultCode.SUCCESS;

            }
            catch (WebException e)
            {
                LOG.INFO (
                    "MessageSenderService: Connection failed (" + e.Message + ")");
            }
            finally
            {
                // Runs even when an exception other than WebException escapes, so completion and
                // the callback still happen before that exception propagates.
                ProcessMessageCompleted (connection);
                _callback.Invoke(result);
            }
        }
        #endregion
    }
}
