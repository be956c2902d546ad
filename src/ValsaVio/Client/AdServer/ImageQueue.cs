using System;
using System.Net;
using System.IO;
using ValsaVio.Diagnostics;
using ValsaVio.Client.Network;
using ValsaVio.Client.AdServer;
using System.Collections;
namespace ValsaVio.Client.AdServer
{

/// <summary>
/// The ImageQueue is a queue of ad images that need to be downloaded from the AdServer.
/// AdQueue holds the ads whose images have not been attempted yet.
/// Ads whose images fail to download are queued to BadAdQueue to try again.
/// </summary>
public class ImageQueue
{
    /// <summary>AdQueue holds the ads (with their tile names) whose images still need to be downloaded.</summary>
    private Queue AdQueue;

    /// <summary>BadAdQueue holds the ads (with their tile names) whose images failed to download.</summary>
    private Queue BadAdQueue;
    
    public ImageQueue()
    {
        Reset();
    }


    /// <summary>
    /// Initializes AdQueue and BadAdQueue.
    /// </summary>
    public void Reset()
    {
        // Any ads still pending in either queue are discarded.
        AdQueue    = new Queue();
        BadAdQueue = new Queue();
    }
    


    /// <summary>
    /// Adds all tile ads and house ads of the ad store whose images have not
    /// been downloaded yet to the ImageQueue.
    /// </summary>
    /// <returns>the number of ads queued</returns>
    public int EnqueueAdImagesForDownload(AdStore adstore)
    {
        if (adstore == null)
            return 0;

        int count = 0;

        // itterate through the tiles
        foreach (AdsTileNode  tile in adstore.getTiles())
        {
            if (tile == null)
                continue;

            // itterate through this tile's ads
            foreach (AdsAdNode ad in tile.getAds())
            {
                if (ad == null)
                    continue;
                
                if (ad.get_ImageSourceUrl() == null)
                    continue;

                // A non-empty bitmap path means the image is already stored. An empty path is
                // treated as not downloaded.
                if (ad.get_BitmapImagePath() != null && ad.get_BitmapImagePath().Length > 0) 
                    continue; // imageSourceUrl already downloaded

                // place the ad into the fifo queue
                AdQueue.Enqueue(new AdTuple(ad, tile.get_Name()));
                count++;
            }
        }


        // Insert house ad images into ImageQueue
        foreach (AdsAdNode ad in adstore.getHouseAds())
        {
            if (ad == null)
                continue;

            if (ad.get_ImageSourceUrl() == null)
                continue;

            if (ad.get_BitmapImagePath() != null && ad.get_BitmapImagePath().Length > 0)
                continue; // imageSourceUrl already downloaded

            // place the ad into the fifo queue

                AdQueue.Enqueue(new AdTuple(ad, "HOUSE"));
            count++;
        }

        // Only the ads added by this call are counted. Calling again before processing queues the
        // same ads again.
        return count;

    } // EnqueueAdImagesForDownload



    /// <summary>
    /// Processes the AdQueue items and BadAdQueue items.
    /// First process AdQueue items, because they have not been attempted yet.  
    /// Any AdsAdNodes that fail are queued to BadAdQueue.
    /// Then process BadAdQueue items, which failed the first time.  
    /// </summary>
    /// <param name="imageUrl"></param>
    /// <param name="connection"></param>
    /// <returns>if any queue items were processed</returns>
    public bool ProcessQueueItem(string imageUrl, Connection connection)
    {
        AdsAdNode.ProcessImageState ret = AdsAdNode.ProcessImageState.IMAGE_EXISTS_LOCALLY_NODOWNLOAD_NECESSARY;   // initial return state
        bool success = false;

        // process AdQueue items
        while (AdQueue.Count > 0 && (ret == AdsAdNode.ProcessImageState.IMAGE_EXISTS_LOCALLY_NODOWNLOAD_NECESSARY || ret == AdsAdNode.ProcessImageState.IMAGE_DOWNLOAD_FAILED))
        {
            // Items that are not AdTuples come out as null and are discarded.
            AdTuple item = AdQueue.Dequeue() as AdTuple;

            if (item != null && item.ad != null)
            {
                // load and store images, and update adstore with local bitmap paths
                if (item.ad.ProcessUrlToImage(imageUrl, connection, item.tilename) == AdsAdNode.ProcessImageState.IMAGE_DOWNLOAD_FAILED)
                {
                    // re-queue ads that failed
                    BadAdQueue.Enqueue(item);
                }

                // Any processed item counts as work, whether or not its download succeeded.
                success = true;// we've done some work here
            }
        }


        // Process BadAdQueue items

        ret = AdsAdNode.ProcessImageState.IMAGE_EXISTS_LOCALLY_NODOWNLOAD_NECESSARY;   // initial return state

        // Failed items get their second attempt only once AdQueue is empty. A failure here is
        // logged and the item is not queued again.
        while (AdQueue.Count <= 0 && ( BadAdQueue.Count > 0 && (ret != default(AdsAdNode.ProcessImageState) || ret != AdsAdNode.ProcessImageState.IMAGE_DOWNLOAD_FAILED) ))
        { // AdQueue has priority over BadAdQueue:
            AdTuple badad = BadAdQueue.Dequeue() as AdTuple;

            if (badad != null && badad.ad != null)
            {
                // load and store images, and update adstore with local bitmap paths
                try
                {
                    // With no connection the failed item is dequeued and dropped without another
                    // attempt.
                    if (connection != null)
                        ret = badad.ad.ProcessUrlToImage(imageUrl, connection, badad.tilename);
                }
                catch (Exception ex)
                {
                    LOG.WARN(ex, string.Format("AdServer: Unable to download the image from this url: {0}", badad.ad.get_ImageSourceUrl()));
                }
            }

            success = true; // we've done some work here
        }

        return success;
    } // ProcessQueueItem




    /// <summary>
    /// Downloads the ad image and saves it under imageFileName in the images directory. Returns the
    /// full local path.
    /// </summary>
    public static string DownloadImageFromServer(AdsAdNode ad, string imageurl, string imageFileName, Connection connection)
    {
        if (ad == null)             throw new System.ArgumentNullException("ad");
        if (imageurl == null)       throw new System.ArgumentNullException("imageurl");
        if (connection == null)     throw new System.ArgumentNullException("connection");
        if (imageFileName == null)  throw new System.ArgumentNullException("imageFileName");
        if (imageurl.Length <= 0)   throw new System.ArgumentException("imageurl length must be > 0");
        // The name must be a bare file name so the file always lands directly in the images
        // directory: "sub/a.gif" gives "a.gif" from GetFileName and is rejected, as are "." and
        // "..".
        if (imageFileName.Length <= 0 || imageFileName == "." || imageFileName == ".."
            || System.IO.Path.GetFileName(imageFileName) != imageFileName)
            throw new System.ArgumentException("imageFileName must be a plain file name", "imageFileName");

        Stream httpStream = null;
        try
        {
            HttpWebRequest request = connection.Bind2Get(imageurl, "image", ad, true);
            httpStream = connection.SendReceive(-1L);

            string imagesDirectory = GlobalAdStore.SingletonAdStore.get_ImagesDirectory();
            // The images directory is created on first use.
            if (!Directory.Exists(imagesDirectory))
                Directory.CreateDirectory(imagesDirectory);

            string localFilename = System.IO.Path.Combine(imagesDirectory, imageFileName);

            // write the memory stream to nonvolatile storage
            using (FileStream saveStream = new FileStream(localFilename, FileMode.Create, FileAccess.Write))
            {
                ReadWriteStream(httpStream, saveStream);
            }

            return localFilename;
        }
        catch (Exception ex)
        {
            LOG.WARN(ex, "Failure in DownloadImageFromServer: "+ad.get_ImageSourceUrl());
            // The failure is logged, then rethrown so the caller sees it. FileMode.Create has
            // already replaced any file of the same name.
            throw;
        } 
        finally
        {
            if (httpStream != null)
                httpStream.Close();

            // The connection is released on every path, success or failure, after the response
            // stream is closed.
            connection.Release();
        }

    } // DownloadImageFromServer

    public static string GetFileNameFromUrl(string url)
    {
        CONSTRAINT.REQUIRE(url != null, "Url cannot be null.");
        CONSTRAINT.REQUIRE(url.Length > 0, "Url must not be empty");

        string fileName = null;
        try
        {
            string[] parts = url.Split('/');
            fileName = parts[parts.Length - 1];
        }
        catch (Exception)
        { }

        return fileName;

    } // GetFileNameFromUrl

    /// <summary>
    /// Copies what's in a read stream into a write stream, then closes both streams.
    /// </summary>
    /// <param name="readStream"></param>
    /// <param name="writeStream"></param>
    private static void ReadWriteStream(Stream readStream, Stream writeStream)
    {
        if (readStream == null || writeStream == null)
            throw new System.ArgumentNullException();

        // declare the buffer
        int length = 256;

        try
        {
            byte[] buffer = new byte[length];
            int read = readStream.Read(buffer, 0, length);

            // Read returns 0 only at end of stream, which ends the copy.
            while (read > 0)
            {
                writeStream.Write(buffer, 0, read);
                read = readStream.Read(buffer, 0, length);
            }
        }
        catch (Exception ex)
        {
            LOG.WARN(ex, "ReadWriteStream failed: ");
            throw;
        }
        finally
        {
            // Both streams are closed here even when the copy fails, so callers need not close
            // them.
            if (readStream != null)
                readStream.Close();

            readStream.Close();

            if (writeStream != null)
                writeStream.Close();
        }

    } // ReadWriteStream

    /// <summary>
    /// Pairs an ad with the tile name passed to ProcessUrlToImage.
    /// </summary>
    private class AdTuple
    {
        public AdsAdNode ad;
        public string tilename;

        public AdTuple(AdsAdNode ad, string tilename)
        {
            this.ad = ad;
            this.tilename = tilename;
        }
    }

} // public class ImageQueue
} // namespace
