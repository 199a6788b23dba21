/*
 * Uploads a package file to a device over SCP and checks whether a host answers a ping.
 * CopyFileRetry wraps CopyPackageToDevice in a loop with a fixed pause before each try, and relies
 * on its boolean result rather than on exceptions. PingHost is separate and shares no state with
 * the upload path.
 */
using Renci.SshNet;
using System;
using System.Net.NetworkInformation;

namespace Selmeria.Utility
{
    public class SSHController
    {
        /// <summary>
        /// Uploads a local file to the device via SCP, located in remoteFilePath.
        /// </summary>
        public static bool CopyPackageToDevice(SCPParameter scpParameter)
        {
            try
            {
                string ipAddress = scpParameter.ipAddress;
                // A nonzero index is added as a scope suffix, so "fe80::1" with index 3 becomes
                // "fe80::1%3"; zero leaves the address unchanged.
                if (scpParameter.interfaceIndex != 0)
                {
                    ipAddress = string.Format("{0}%{1}", scpParameter.ipAddress, scpParameter.interfaceIndex);
                }
                using (ScpClient scpClient = new ScpClient(ipAddress, scpParameter.username, scpParameter.password))
                {
                    scpClient.Connect();
                    using (var fileStream = System.IO.File.OpenRead(scpParameter.localFilePath))
                    {
                        scpClient.Upload(fileStream, scpParameter.remoteFilePath);
                    }
                    scpClient.Disconnect();
                }

                // Reached only after the upload completes; any failure to connect, log in, open
                // the local file or upload ends in the catch and returns false.
                return true;
            }
            catch (Exception)
            {
                // Move logger to upper level caller.
                return false;
            }
        }

        public static bool CopyFileRetry(SCPParameter scpParameter)
        {
            var result = false;
            int maxRetries = 3;
            int sleepTimeBeforeRetryInMs = 10 * 1000; // 10s

            // The pause comes before every attempt, including the first, so three failures take at
            // least 30 seconds.
            for (int i = 1; i <= maxRetries; i++)
            {
                System.Threading.Thread.Sleep(sleepTimeBeforeRetryInMs);
                result = CopyPackageToDevice(scpParameter);
                if (result)
                {
                    // Successfully copied.
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Try to ping a host by name or address.
        /// </summary>
        public bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                // Waits up to 5000 ms; any status other than Success leaves the result false, and
                // only PingException is caught.
                PingReply reply = pinger.Send(nameOrAddress, 5000);
                if (reply.Status == IPStatus.Success)
                {
                    pingable = true;
                }
            }
            catch (PingException)
            {
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }
            return pingable;
        }
    }
}
