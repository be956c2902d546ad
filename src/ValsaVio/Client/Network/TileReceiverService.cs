/*
 * Downloads one tile package over HTTP and unpacks it into the client's tiles directory, then
 * reports a single result code to the caller's callback. PreProcessRequest must run before Read,
 * because Read takes the response Content-Type from the connection stored there. The code chooses
 * gzip-then-tar or plain tar from that header and extracts into the tiles root.
 * ProcessMessageCompleted then passes on whatever result Read recorded.
 */
using System;
using System.IO;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	public class TileReceiverService : ReceiverService
	{
		public enum ResultCode
		{
			NONE = -1,
			SUCCESS = 0,
			READ_ERROR = 1
		}

		public delegate void TileDownloadCompleted(ResultCode result);

		#region Constants

		private const string TILE_DOWNLOAD_URL = "TileDownload?tileid=";

		#endregion Constants

		#region Fields

		private string _tileId;
		/// <summary>
		/// Starts as a failure so that a missing stream, an exception or an unpacking error all
		/// reach the callback as READ_ERROR. Only a successful unpack changes it.
		/// </summary>
		private ResultCode _resultCode = ResultCode.READ_ERROR;
		private TileDownloadCompleted _completedCallback;
		private Connection _connection;

		#endregion Fields

		#region Initialization

		/// <summary>
		/// The tile id is appended directly to the query, so tile "42" requests HostUri +
		/// "TileDownload?tileid=42". IsOneShot marks the service to run once.
		/// </summary>
		public TileReceiverService(string tileId, TileDownloadCompleted completedCallback) :
			base((Package)null, Network.HostUri + TILE_DOWNLOAD_URL + tileId, "application/octet-stream", Network.DefaultRetryInterval, Network.NoDelayAsynchronous)
		{
			IsOneShot = true;
			_tileId = tileId;
			_completedCallback = completedCallback;
		}

		#endregion Initialization

		#region IProcessMessages Members

		/// <summary>
		/// We need to keep a copy of the connection allocated for this service incase we need to look some information up.
		/// </summary>
		/// <param name="connection"></param>
		public override void PreProcessRequest(Connection connection)
		{
			_connection = connection;
		}

		public override long Read(Stream receiveStream)
		{
			try
			{
				if (receiveStream != null)
				{
					// A missing Content-Type header becomes an empty string, which UnpackTile
					// rejects as an unrecognized format.
					string mime = _connection.Response.Headers.Get("Content-Type");
					if (UnpackTile(receiveStream, mime ?? string.Empty))
						_resultCode = ResultCode.SUCCESS;
				}
			}
			catch (Exception ex)
			{
				LOG.INFO("[TileDownload] Error receiving tile " + _tileId + ". Error: " + ex.Message);
			}

			return -1;
		}

		protected override void ProcessMessageCompleted(Connection connection)
		{
			base.ProcessMessageCompleted(connection);

			// Runs after the base completion logic, and receives SUCCESS only if Read fully
			// unpacked the package.
			_completedCallback(_resultCode);
		}

		#endregion IProcessMessages Members

		#region Tile unpacking

		private void CleanupTile(string path)
		{
			try
			{
				// Deletes recursively. A missing directory is silently accepted, and other errors
				// are only logged, so unpacking still goes ahead.
				System.IO.Directory.Delete(path, true);
			}
			catch (System.IO.DirectoryNotFoundException) { }
			catch (Exception x)
			{
				LOG.INFO("[TileDownlaod] Unable to clean out existing Tile data for " + _tileId + "(" + x.Message + ")");
			}
		}

		private bool UnpackTile(Stream receiveStream, string mime)
		{
			string tilesDir = string.Format(@"{0}\{1}\", ClientStore.RootStorePath, "tiles");
			// Clears any earlier data for this tile before extracting over it.
			CleanupTile(tilesDir + _tileId);

			// The comparison is lowercased, so "Application/X-Tar" also matches. "x-compressed" is
			// treated as a gzip stream that wraps a tar archive.
			if (mime.ToLower().Equals("application/x-compressed"))
			{
				receiveStream = UnZipArchive(receiveStream);

				if (null == receiveStream || false == UnTarArchive(receiveStream, tilesDir))
				{
					LOG.INFO("[TileDownload] Malformed " + mime + " tile package");
					return false;
				}
			}
			else if (mime.ToLower().Equals("application/x-tar"))
			{
				if (false == UnTarArchive(receiveStream, tilesDir))
				{
					LOG.INFO("[TileDownload] Malformed " + mime + " tile package");
					return false;
				}
			}
			else
			{
				LOG.INFO("Tile package for " + _tileId + " is in an unrecognized format: " + mime);
				return false;
			}

			return true;
		}

		private Stream UnZipArchive(Stream receiveStream)
		{
			try
			{
				// Wraps the response stream and returns it in its place. Null is returned only if
				// construction throws.
				ICSharpCode.SharpZipLib.GZip.GZipInputStream gzipStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(receiveStream);
				return gzipStream;
			}
			catch (Exception x)
			{
				LOG.INFO("FAILED to unzip Tile archive for " + _tileId + "(" + x.Message + ")");
				return null;
			}
		}

		private bool UnTarArchive(Stream receiveStream, string path)
		{
			try
			{
				ICSharpCode.SharpZipLib.Tar.TarArchive tar = ICSharpCode.SharpZipLib.Tar.TarArchive.CreateInputTarArchive(receiveStream);
				tar.ExtractContents(path);
				return true;
			}
			catch (Exception x)
			{
				LOG.INFO("FAILED to extract Tile archive for " + _tileId + "(" + x.Message + ")");
				// Removes a partial extraction for this tile so that a failed package leaves no
				// half-written data.
				CleanupTile(path + _tileId);
				return false;
			}
		}

		#endregion Tile unpacking
	}
}
