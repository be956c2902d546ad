/*
 * Fetches tile packages over HTTP into local files and unpacks a package into a folder tree. A
 * package holds one folder record: a name, an Int32 file count, that many file records (name,
 * Int64 byte length, then the bytes), an Int32 subfolder count, and that many nested folder
 * records. Each name is an Int32 byte length followed by UTF-16 text. All reads go through the
 * static _inFile, so UnpackTile must open it before the recursive reads, and each read continues
 * where the last one stopped.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.IO;
using System.IO.Compression;

namespace ValsaVio
{
    internal class Loader
    {
        private const int BUFSIZE = 1024;
        private const int SIZEOF_INT = 4;
        private const int SIZEOF_LONG = 8;
        /// <summary>
        /// Shared by every instance; UnpackTile replaces it and closes it around each unpack.
        /// </summary>
        private static FileStream _inFile;

        internal void DownloadTile (string tileID)
        {
        }

        private void DownloadFile(string tileID)
        {
            // The tile id and a platform parameter are appended to the network host's TileDownload
            // address.
            Uri uri = new Uri(Client.Network.Network.HostUri + "TileDownload?tileid=" + tileID + "&platform=wm:80");
            WebRequest req = WebRequest.CreateDefault(uri);
            using (WebResponse resp = req.GetResponse())
            using (Stream rstr = resp.GetResponseStream())
            {
                CopyStreamToFile(rstr, tileID);
            }
        }

        private void CopyStreamToFile(Stream stream, string tileID)
        {
            // The download is saved under a name made of the tile id plus a fixed extension.
            string destinationFile = tileID + ".zzz";
            FileStream outFile = File.Create(destinationFile);
            byte[] buf = new byte[BUFSIZE];
            // The starting n of 1 only gets the loop going. The write runs after each read, so a
            // final read of 0 writes nothing and ends the loop. Example: 2500 bytes arrive as
            // reads of 1024, 1024, 452 and then 0.
            for (int n = 1; n > 0; outFile.Write(buf, 0, n))
            {
                n = stream.Read(buf, 0, BUFSIZE);
            }
            outFile.Flush();
            outFile.Close();
        }

        internal void UnpackTile(string fileName)
        {
            _inFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None, BUFSIZE);
            UnpackFolder("");
            _inFile.Close();
        }

        private void UnpackFolder(string rootName)
        {
            // The empty root passed by UnpackTile gives a path that starts with a backslash.
            string myName = rootName + "\\" + ReadName();
            DirectoryInfo newDir = new DirectoryInfo(myName);
            newDir.Create();
            int nFiles = ReadInt32();
            for (int i = 0; i < nFiles; ++i)
            {
                UnpackFile(myName);
            }
            int nSubfolders = ReadInt32();
            for (int i = 0; i < nSubfolders; ++i)
            {
                UnpackFolder(myName);
            }
        }

        private void UnpackFile(string newFolder)
        {
            string destinationFile = newFolder + "\\" + ReadName();
            long fileLen = ReadInt64();
            byte[] buf = new byte[BUFSIZE];
            FileStream outFile = new FileStream(destinationFile, FileMode.Create);
            // Reads never go past the file's length, so the next record is left in the stream.
            // Example: 2500 bytes are read as 1024, 1024 and 452; the remaining length is then 0,
            // the read asks for nothing, and the loop ends. A zero-length entry creates an empty
            // file.
            int n = (int)(Math.Min(fileLen, BUFSIZE));
            int r = _inFile.Read(buf, 0, n);
            Debug.Assert(r == n);
            while (r > 0)
            {
                fileLen -= r;
                outFile.Write(buf, 0, r);
                n = (int)(Math.Min(fileLen, BUFSIZE));
                r = _inFile.Read(buf, 0, n);
                Debug.Assert(r == n);
            }
            outFile.Flush();
            outFile.Close();
        }

        private string ReadName()
        {
            int nameLen = ReadInt32();
            byte[] buf = new byte[nameLen];
            int r = _inFile.Read(buf, 0, nameLen);
            Debug.Assert(r == nameLen);
            string theName = _encoding.GetString(buf, 0, nameLen);
            // Rejecting ".." and path separators keeps each name a single component inside its
            // parent folder.
            if (theName == ".." || theName.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
            {
                throw new IOException("Invalid entry name in tile package: " + theName);
            }
            return theName;
        }

        private int ReadInt32()
        {
            byte[] buf = new byte[SIZEOF_INT];
            int r = _inFile.Read(buf, 0, SIZEOF_INT);
            // The bytes are decoded in the running machine's byte order, as BitConverter does.
            int n = System.BitConverter.ToInt32(buf, 0);
            return n;
        }

        private long ReadInt64()
        {
            byte[] buf = new byte[SIZEOF_LONG];
            int r = _inFile.Read(buf, 0, SIZEOF_LONG);
            long n = System.BitConverter.ToInt64(buf, 0);
            return n;
        }

        private static UnicodeEncoding _encoding = new UnicodeEncoding();
    }
}
