using Renci.SshNet;
using System;
using System.IO;
using System.Security.Authentication;
using FluentFTP;
using System.Threading;

namespace Middleware.Common
{
    public class SFTPTools
    {
        public static bool SendSFTPFile(string hostname, int port, string username, string password, string filenameToSend, string remoteFilePath, int maxTries = 3)
        {
            string errorMessage = string.Empty;
            bool success = false;
            int retrySleepSeconds = 15;

            for (int tryCount = 1; !success && (tryCount <= maxTries); tryCount++)
            {
                try
                {
                    using (SftpClient client = new SftpClient(hostname, port, username, password))
                    {
                        using (FileStream fs = new FileStream(filenameToSend, FileMode.Open))
                        {
                            client.Connect();

                            client.UploadFile(fs, remoteFilePath);
                        }
                    }

                    success = true;
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    success = false;
                    Thread.Sleep(retrySleepSeconds * 1000);
                }
            }

            return success;
        }
    }
}
