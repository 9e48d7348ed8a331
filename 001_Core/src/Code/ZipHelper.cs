/*
 * Packs a list of files into one gzip-compressed stream with its own record layout, and unpacks it
 * again; this is not the zip format. Each record is a 4-byte name length, the UTF-8 file name, a
 * 4-byte content length and the raw content. serializeFile writes the records and parseFile reads
 * them back in the same order. Only file names are stored, so on extraction a later file
 * overwrites an earlier one with the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace Core.Code
{
    public static class ZipHelper
    {
        private const int DEF_BUFFER_SIZE = 4096;
        private const int DEF_INT_LENGTH = 4;

        /// <summary>
        /// Any existing archive is deleted first, so the result holds exactly the listed files, in
        /// list order.
        /// </summary>
        public static void AddToZipArchive(string pathToZipFile, List<string> filesToAdd)
        {
            if (File.Exists(pathToZipFile))
            {
                File.Delete(pathToZipFile);
            }
            using (FileStream fileStream = File.Open(pathToZipFile, FileMode.OpenOrCreate))
            {
                using(GZipStream zipStream = new GZipStream(fileStream, CompressionMode.Compress))
                {
                    for (int i = 0; i < filesToAdd.Count; i++)
                    {
                        string file = filesToAdd[i];
                        serializeFile(file, zipStream);
                    }
                }
            }
        }

        /// <summary>
        /// Files are written as they are read, so a rejected entry name throws IOException and
        /// stops extraction while leaving the earlier files in place.
        /// </summary>
        public static void RetreiveFromZipArchive(string zipFileName, string directoryToExtractWhere)
        {
            if (!Directory.Exists(directoryToExtractWhere))
            {
                Directory.CreateDirectory(directoryToExtractWhere);
            }
            using (FileStream fileStream = new FileStream(zipFileName, FileMode.Open, FileAccess.Read))
            {
                using (GZipStream zipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                {
                    // Extracts entries until the stream ends.
                    while (parseFile(zipStream, directoryToExtractWhere))
                    {
                    }
                }
            }
        }

        private static void serializeFile(string filePath, GZipStream zipStream)
        {
            byte[] bfName = Encoding.UTF8.GetBytes(Path.GetFileName(filePath).ToCharArray());
            int len = bfName.Length;
            // BitConverter uses the machine's byte order, so the writer and the reader must agree
            // on it.
            zipStream.Write(BitConverter.GetBytes(len), 0, DEF_INT_LENGTH);
            zipStream.Write(bfName, 0, bfName.Length);

            // The length is taken before copying and is written ahead of the content, so the
            // reader knows where this record ends.
            len = (int)(new FileInfo(filePath).Length);
            zipStream.Write(BitConverter.GetBytes(len), 0, DEF_INT_LENGTH);

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[DEF_BUFFER_SIZE];

                int readedLen = 0;
                while ((readedLen = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    zipStream.Write(buffer, 0, readedLen);
                }
            }
        }

        private static bool parseFile(GZipStream zipStream, string destinationDirectoryPath)
        {
            byte[] bufferLength = new byte[DEF_INT_LENGTH];
            int len = readFully(zipStream, bufferLength);
            // Reading zero bytes for the header marks a clean end of the stream and stops the
            // extraction loop.
            if (len == 0)
            {
                return false;
            }

            int fileNameLength = BitConverter.ToInt32(bufferLength, 0);
            byte[] bufferFileName = new byte[fileNameLength];
            readFully(zipStream, bufferFileName);
            string fileName = Encoding.UTF8.GetString(bufferFileName);

            readFully(zipStream, bufferLength);
            int fileContentLength = BitConverter.ToInt32(bufferLength, 0);

            // The path is checked before File.Create, so no file is made for a rejected name.
            string destinationFilePath = getPathInsideDirectory(destinationDirectoryPath, fileName);

            using (FileStream newFileStream = File.Create(destinationFilePath))
            {
                int writtenByteCount = 0;
                // Reads at most 4096 bytes at a time and never past this record's length, so the
                // next record's header stays unread; if the stream ends early, the file comes out
                // shorter.
                while (writtenByteCount < fileContentLength)
                {
                    byte[] buffer = new byte[Math.Min(DEF_BUFFER_SIZE, fileContentLength - writtenByteCount)];
                    int readedLen = zipStream.Read(buffer, 0, buffer.Length);
                    if (readedLen == 0)
                    {
                        break;
                    }
                    newFileStream.Write(buffer, 0, readedLen);

                    writtenByteCount += readedLen;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads until buffer is full or the stream ends, as one Read may return fewer bytes;
        /// returns the count read.
        /// </summary>
        private static int readFully(GZipStream zipStream, byte[] buffer)
        {
            int count = 0;
            int readedLen = 0;
            while (count < buffer.Length && (readedLen = zipStream.Read(buffer, count, buffer.Length - count)) != 0)
            {
                count += readedLen;
            }
            return count;
        }

        private static string getPathInsideDirectory(string directoryPath, string fileName)
        {
            // With directoryPath C:\out the base is C:\out\. The name a.txt gives C:\out\a.txt and
            // passes, while ..\a.txt gives C:\a.txt and an empty name gives the base itself, and
            // both of those are rejected.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The trailing separator on basePath stops a sibling folder such as C:\outside from
            // passing the prefix test.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length == basePath.Length)
            {
                throw new IOException(string.Format("The archive entry ({0}) does not belong to the destination directory", fileName));
            }
            return fullPath;
        }
    }
}
