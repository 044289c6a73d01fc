/*
 * Uploads a local file or an in-memory byte array to a server over FTP with explicit TLS, retrying
 * a fixed number of times. Both overloads share the same loop. Each try builds a fresh client,
 * restricts it to TLS 1.2, hooks certificate checking to OnValidateCertificate, connects and
 * uploads. Any exception ends that try and waits 15 seconds before the next one.
 */
using FluentFTP;
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;

namespace Middleware.Common
{
    public class FTPSTools
    {
        public static bool UploadFile(string hostname, string username, string password, string filenameToSend, string remoteFilePath, int maxTries = 3, FtpRemoteExists remoteFileExistsBehavior = FtpRemoteExists.Skip)
        {
            bool success = false;
            int retrySleepSeconds = 15;

            // The loop stops at the first try that completes without an exception; with maxTries
            // of 0 or less it never runs and false is returned. A failed last try still sleeps 15
            // seconds before returning.
            for (int tryCount = 1; !success && (tryCount <= maxTries); tryCount++)
            {
                try
                {
                    // create an FTP client and specify the host, username and password
                    using FtpClient client = new FtpClient(hostname, username, password);

                    // begin connecting to the server
                    client.EncryptionMode = FtpEncryptionMode.Explicit;
                    client.SslProtocols = SslProtocols.Tls12;
                    client.ValidateCertificate += new FtpSslValidation(OnValidateCertificate);
                    client.Connect();

                    // upload the file to the remote path
                    client.UploadFile(filenameToSend, remoteFilePath, existsMode: remoteFileExistsBehavior, createRemoteDir: false);
                    // Success here means no exception, not a particular upload status: with the
                    // default Skip mode an existing remote file is left in place and true is still
                    // returned. The remote directory is not created, so it must already exist.
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                    Thread.Sleep(retrySleepSeconds * 1000);
                }
            }

            return success;
        }

        public static bool UploadFile(string hostname, string username, string password, byte[] filenameDataToSend, string remoteFilePath, int maxTries = 3, FtpRemoteExists remoteFileExistsBehavior = FtpRemoteExists.Skip)
        {
            bool success = false;
            int retrySleepSeconds = 15;

            for (int tryCount = 1; !success && (tryCount <= maxTries); tryCount++)
            {
                try
                {
                    // create an FTP client and specify the host, username and password
                    using FtpClient client = new FtpClient(hostname, username, password);

                    // begin connecting to the server
                    client.EncryptionMode = FtpEncryptionMode.Explicit;
                    client.SslProtocols = SslProtocols.Tls12;
                    client.ValidateCertificate += new FtpSslValidation(OnValidateCertificate);
                    client.Connect();

                    // upload the data to the remote path
                    client.Upload(filenameDataToSend, remoteFilePath, existsMode: remoteFileExistsBehavior, createRemoteDir: false);
                    // Same rule as the file overload: the byte array counts as sent once Upload
                    // returns without throwing.
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                    Thread.Sleep(retrySleepSeconds * 1000);
                }
            }

            return success;
        }

        /// <summary>
        /// A certificate with any chain, name or availability error is rejected, which makes
        /// Connect throw and counts as a failed try.
        /// </summary>
        private static void OnValidateCertificate(FtpClient control, FtpSslValidationEventArgs e)
        {
            // accept only certificates that pass standard validation
            e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        }
    }
}
