/*
 * Uploads a local file over SFTP with password login, retrying up to a given count, and accepts
 * the server only if its host key appears in the machine's OpenSSH known_hosts files. SendSFTPFile
 * registers a host-key handler on each fresh client that calls IsKnownHostKey. That method scans
 * the system file and then the user's file, and relies on IsHashOfHost for hashed host entries.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Authentication;
using FluentFTP;
using System.Threading;

namespace Middleware.Common
{
    public class SFTPTools
    {
        public static bool SendSFTPFile(string hostname, int port, string username, string password, string filenameToSend, string remoteFilePath, int maxTries = 3)
        {
            bool success = false;
            int retrySleepSeconds = 15;

            for (int tryCount = 1; !success && (tryCount <= maxTries); tryCount++)
            {
                try
                {
                    using (SftpClient client = new SftpClient(hostname, port, username, password))
                    {
                        // The local file is opened before connecting, so a missing or locked file
                        // also counts as a failed try and is retried.
                        using (FileStream fs = new FileStream(filenameToSend, FileMode.Open, FileAccess.Read))
                        {
                            // OpenSSH records non-default ports as "[host]:port", so a server on
                            // port 2222 is looked up as "[hostname]:2222" while port 22 uses the
                            // bare name.
                            client.HostKeyReceived += (sender, e) => e.CanTrust = IsKnownHostKey(port == 22 ? hostname : $"[{hostname}]:{port}", e.HostKey);
                            client.Connect();

                            client.UploadFile(fs, remoteFilePath);
                        }
                    }

                    // Reached only after upload and disposal succeed; any exception, including a
                    // host key rejected at Connect, waits 15 seconds and tries again.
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
        /// Whether OpenSSH's known_hosts files (/etc/ssh/ssh_known_hosts, ~/.ssh/known_hosts) list the host key for the host:
        /// lines "host[,host...] key-type base64-key", the host names plain or hashed ("|1|salt|hash").
        /// </summary>
        private static bool IsKnownHostKey(string host, byte[] hostKey)
        {
            string userKnownHosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            string key = Convert.ToBase64String(hostKey);

            foreach (string knownHostsFile in new[] { "/etc/ssh/ssh_known_hosts", userKnownHosts }.Where(File.Exists))
            {
                // Each line is split on spaces and tabs into the name list, the key type and the
                // Base64 key; the key type field is not compared.
                foreach (string[] fields in File.ReadLines(knownHostsFile).Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    // The name field may list several comma-separated names, each plain or hashed,
                    // and a line matches only when one of those names and the exact Base64 key
                    // both agree.
                    if (fields.Length >= 3 && fields[2] == key && fields[0].Split(',').Any(name => name == host || IsHashOfHost(name, host)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsHashOfHost(string hashedName, string host)
        {
            // A hashed name "|1|salt|hash" splits into four parts with an empty first part; any
            // other shape is treated as not hashed.
            string[] parts = hashedName.Split('|');
            if (parts.Length != 4 || parts[1] != "1")
            {
                return false;
            }

            // The decoded salt is the HMAC-SHA1 key and the host string is the message, and the
            // result is compared with the stored hash in Base64.
            using (HMACSHA1 hmac = new HMACSHA1(Convert.FromBase64String(parts[2])))
            {
                return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(host))) == parts[3];
            }
        }
    }
}
