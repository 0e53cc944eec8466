/*
 * Computes a file's MD5 hash as a hexadecimal string; any failure is logged at debug level and
 * yields an empty string.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace FileHashing
{
    internal class FileHasher
    {
        private static readonly ILog log;
        public static string ComputeFileHash(string filePath)
        {
            string result = string.Empty;
            FileStream stream = null;
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            try
            {
                // FileShare.ReadWrite lets the file be hashed while other processes have it open
                // for writing.
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] hashBytes = md5.ComputeHash(stream);
                stream.Close();
                // BitConverter gives uppercase pairs like "0A-1B"; removing the dashes leaves 32
                // hex characters.
                result = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            }
            catch (Exception ex)
            {
                log.Debug("Error get file md5 - " + ex);
            }
            finally
            {
                // Closes the stream if an exception skipped the close in the try block.
                if (stream != null)
                    stream.Close();
            }
            return result;
        }
        static FileHasher()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }
    }
}
