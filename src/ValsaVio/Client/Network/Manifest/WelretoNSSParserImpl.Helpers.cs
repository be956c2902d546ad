/*
 * Holds the helpers shared by the sync objects: resolving child URLs, passing event callbacks to
 * the UI process queue, logging script exceptions, and writing downloaded files to disk. A
 * callback travels as a Hashtable with "_CALLBACK" and "_ARGS" entries, queued under the caller's
 * hash code. On the UI queue the dequeue handler reads both entries back, invokes the handler,
 * logs any exception, and then removes the entry.
 */
using System;
using System.Collections;
using System.IO;

using ValsaVio;
using ValsaVio.Diagnostics;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Client;

namespace ValsaVio.Client.Network.Manifest {
	public class NodeSyncHelper {

		public static string normalizeURL(string parentUrl, string url) {
			// A null or empty url gives String.Empty instead of throwing.
			if(parentUrl==null || url==null || url.Length<=0)
				return String.Empty;
			
			Uri child;

			// relative urls are resolved against the parent url,
			// all others are taken as absolute urls
			if(url.StartsWith("./"))
				child = new Uri(new Uri(parentUrl), url);
			else
				child = new Uri(url);

			return(child.AbsoluteUri);
		}


		internal static void _enqueueCallbackToUIThread(ClientEventHandler handler, ClientEventArgs args, object caller) {
			// handle any registered events
			ClientEventHandler h = handler;
			// With no handler nothing is queued.
			if(h!=null) {
				Hashtable uiQEntry = new Hashtable();
				uiQEntry.Add("_CALLBACK", h);
				uiQEntry.Add("_ARGS", args);
				ThreadManager.UIProcessQueue.EnqueueItem(
					caller.GetHashCode().ToString(),
					new StorageNodeEventHandler(_dequeue_callback_on_the_ui_queue),
					uiQEntry);
			}
		}

		private static void _dequeue_callback_on_the_ui_queue(IStorageProvider qEntry) {
			ClientEventHandler handler = qEntry["_CALLBACK"] as ClientEventHandler;
			ClientEventArgs args = qEntry["_ARGS"] as ClientEventArgs;
			
			try {
				if(handler!=null)
					handler.Invoke(args);
			} catch (ScriptingRuntimeException ex) {
				ReportRuntimeException(ex, "[NSS] callback error");
			} catch (Exception uex) {
				LOG.WARN(uex, "[NSS] unknown callback error" + uex.Message);
			}
			// Both catches swallow handler errors, so the entry is removed from the queue even
			// when the handler throws.
			ThreadManager.UIProcessQueue.DequeueItem(qEntry);
		}


		internal static void ReportRuntimeException(ScriptingRuntimeException exception, string context)
		{
			LOG.WARN(exception, "*** ScriptingRuntime exception caught");
			LOG.WARN(exception, "*** Context: " + context);
			// A line number of 0 is treated as having no source location, so the file and line are
			// skipped.
			if (exception.state.lineNumber!=0) {
				LOG.WARN(exception, "*** Source file: " + exception.state.sourceFile);
				LOG.WARN(exception, "*** Line number: " + exception.state.lineNumber);
			}
			LOG.WARN(exception, exception.Message);
			LOG.WARN(exception, "See log from desktop run for more information.");
		}


		internal static bool _genericFileParse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args, IStorageProvider temp_node, string file_type, string file_path) {
			bool parseError = false;
			try {
				string url = args.Url;
				Uri requestUri = new Uri(url);
				string [] urlSegments = requestUri.Segments;
				string filename_populate_to_Src = urlSegments[urlSegments.Length-1];
				string srcLocation;	// should be just FILENAME w/o path
				string sourceMetadata = string.Empty;
				string metaDataSource = NodeSyncService.GetMetadata(temp_node,"src");
				// GetMetadata may return null. The next check treats null and empty alike.
				if (metaDataSource!=String.Empty) sourceMetadata = metaDataSource;
				if(sourceMetadata==null || sourceMetadata==String.Empty)
					srcLocation = filename_populate_to_Src;
				else {
					// GetFileName drops any directories in src, so "img/x/pic.png" gives
					// "pic.png". A src ending in a separator gives an empty name, which falls back
					// to the URL's name.
					srcLocation = System.IO.Path.GetFileName(sourceMetadata);
					if(srcLocation==null || srcLocation==String.Empty)
						srcLocation = filename_populate_to_Src;
				}
				string fileLocation = System.IO.Path.Combine(file_path, srcLocation);

				// make sure the path exists
				if(!Directory.Exists(file_path))
					Directory.CreateDirectory(file_path);

				// delete old files so we don't get exceptions
				if(File.Exists(fileLocation))
					File.Delete(fileLocation);

				PathUtil.WriteStreamToFile(args.ResponseStream, fileLocation);

				// set file type 
				temp_node.Type = file_type;
			} catch {
				// Any exception in the steps above, including a bad URL, a missing stream or an IO
				// error, makes the result false instead of propagating.
				parseError = true;
			} finally {
			}
			return !parseError;
		}

	}
}
