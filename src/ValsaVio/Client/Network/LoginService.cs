using System;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Net;  
using System.IO;

using ValsaVio.Runtime.Interop;
using ValsaVio.Diagnostics;
using ValsaVio.Client;

namespace ValsaVio.Client.Network {
    /// <summary>
    /// A client must authenticate in order to request application packages or access
    /// protected network resources. The login request sends the user credentials and
    /// device information to the identity service; the identity package returned by
    /// the server is stored under the user storage node.
    /// </summary>
    public class LoginService : PeriodicServiceBase {
		#region Construction

        /// <summary>
        /// Login runs once rather than periodically. A callback is required because it is the only
        /// way the result reaches the caller.
        /// </summary>
        public LoginService(string login, string password, 
            LoginCompleted callback) 
            : base(
                null,
                Network.SecureHostUri + _LOGIN_URL_, 
               "application/x-www-form-urlencoded",
                Network.DefaultRetryInterval,
                Network.NoDelayAsynchronous) {
        		this.IsOneShot = true;			

				CONSTRAINT.REQUIRE(callback != null, "A callback delegate method is required.");
				
				_login = login;
				_password = password;
				_callback = callback;
		}
		
		#endregion
		#region Events

		public delegate void LoginCompleted(object sender, 
			LoginCompletedArgs args);

		#endregion
		/// <summary>
		/// Response data retrieved from the authentication server
		/// </summary>
		public class LoginCompletedArgs : EventArgs {
			public HttpStatusCode Status;

			public LoginCompletedArgs(HttpStatusCode status) {
				Status = status;
			}
		}
		
		#region Overrides
		
        public override void ProcessMessage(Connection connection) {
			LoginCompletedArgs args = null;
			
			try {
				/* construct the authentication query */
				StringBuilder query = new StringBuilder(50);

				// A null login or password leaves that field out of the query entirely. The device
				// fields are always sent.
				if (_login != null)
					query.Append(string.Format("login={0}&", Network.UrlEncode(_login)));
				if (_password != null)
					query.Append(string.Format("password={0}&", Network.UrlEncode(_password)));

				query.Append(string.Format("oeminfo={0}&", Network.UrlEncode(DeviceMapping.oeminfo)));
				query.Append(string.Format("manufacturer={0}&", Network.UrlEncode(DeviceMapping.manufacturer)));
				query.Append(string.Format("platform={0}&", Network.UrlEncode(DeviceMapping.platform)));
				query.Append(string.Format("os_version_platform={0}&", Network.UrlEncode(DeviceMapping.osversion_platform)));
				query.Append(string.Format("os_version_version={0}&", Network.UrlEncode(DeviceMapping.osversion_version)));
				query.Append(string.Format("environment_version={0}&", Network.UrlEncode(DeviceMapping.environment_version)));
				query.Append(string.Format("buildinfo={0}&", Network.UrlEncode(DeviceMapping.zumobibuild)));
				// This is the last field, so it has no trailing '&'. Any field appended after it
				// must add the separator.
				query.Append(string.Format("distributor={0}", Network.UrlEncode(DeviceMapping.distributor)));
				
				// Make the bind to authentication server.  In this case
				// we need to set the mime type
				HttpWebRequest web = connection.Bind2Get(this.Address + "?" + query.ToString(), this.Mime, this, true);

                // The response is read through connection.Response below, not through the returned
                // stream.
                Stream stream = connection.SendReceive(-1L);
				
				// Only an exact 200 stores the identity package. Any other status is passed
				// through unchanged to the callback.
				if ((int)connection.StatusCode == (int)HttpStatusCode.OK) {
					// Expect an identity package as a response!!!
					CONSTRAINT.REQUIRE( connection.Response != null, "No user.xml in authentication response");

					if (connection.Response != null) {
						
						// deserialize the response stream into the user storage node
						IStorageProvider user_node = ClientStore._Root.OpenKey(USER_STORE_PATH).GetNonVolatileReference();
						XmlStorageNodeReader reader = new XmlStorageNodeReader(
							connection.Response.GetResponseStream(), ClientStore.Store,
							StorageNodeSerializationSettings.Recursive |
							StorageNodeSerializationSettings.Metadata |
							StorageNodeSerializationSettings.OverwriteExisting);
						try {
							// OverwriteExisting with Recursive means the returned package replaces
							// matching entries under /user, including their metadata.
							reader.ReadNode(user_node);
						}
						finally {
							// The reader is closed even if ReadNode throws. The outer catch then
							// reports ServiceUnavailable.
							reader.Close();
						}

						LOG.INFO("LoginService: Login completed");
					}
					else {
						// A 200 with no response body is reported to the caller as RequestTimeout,
						// not OK.
						connection.StatusCode = HttpStatusCode.RequestTimeout;  
					}
				}
				
				// update login task state
				args = new LoginCompletedArgs(connection.StatusCode);	
			}
			catch (WebException logginException) {
				// Every failure, network or otherwise, is reported as ServiceUnavailable. Only the
				// log message tells them apart.
				LOG.INFO("LoginService: Connection failed (" + logginException.Message + ")");
				args = new LoginCompletedArgs(HttpStatusCode.ServiceUnavailable);
			}
			catch (Exception e) {
				LOG.INFO("LoginService: Failed (" + e.Message + ")");
				args = new LoginCompletedArgs(HttpStatusCode.ServiceUnavailable);
			}		
			finally {
				// The connection is released before the callback is queued, so the callback never
				// runs while this request holds it.
				ProcessMessageCompleted(connection);
			}
			
			// The callback is marshalled to the UI queue. The key names must match those read in
			// _ReportLoginResults.
			Hashtable h = new Hashtable();

			h.Add("LScallback", _callback);
			h.Add("LScaller", this);
			h.Add("LSargs", args);

			// The queue key comes from this instance's hash code.
			ThreadManager.UIProcessQueue.EnqueueItem(GetHashCode().ToString(), new StorageNodeEventHandler(_ReportLoginResults), h);
		}

		#endregion
		#region Fields
		
        private string _login;
		private string _password;
		private LoginCompleted _callback;

		#endregion
		#region Operations

		/// <summary>
		/// Invokes the login done delegate to report login status
		/// </summary>
		internal static void _ReportLoginResults(IStorageProvider qEntry) {
			// A missing or mistyped entry yields null, so the callback can receive null args.
			LoginCompletedArgs args = qEntry["LSargs"] as LoginCompletedArgs;
			LoginCompleted callback = qEntry["LScallback"] as LoginCompleted;
			object sender = qEntry["LScaller"];
			
			if (callback != null)
				callback(sender, args);
				
            // The entry is removed only after the callback returns. If the callback throws, this
            // line is not reached.
            ThreadManager.UIProcessQueue.DequeueItem(qEntry);
        }

		#endregion
		#region Constants
		
		public const string USER_STORE_PATH = "/user";

		private const string _LOGIN_URL_ = "IdentityDownload";

		#endregion
    }
}
