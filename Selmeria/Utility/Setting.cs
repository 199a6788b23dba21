/*
 * Resolves the install directory and sets up process-wide HTTP settings. SetBasePath reads an
 * install location from the Windows registry and falls back to the application base directory; on
 * other systems it returns a fixed Unix path. SetClientHandler runs the certificate step first,
 * then changes the shared _clientHandler and the global ServicePointManager, so it should run
 * before any client built on _clientHandler sends requests.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using Microsoft.Win32;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Selmeria.Utility
{
    public class Setting
    {
        public static string BaseDirectoryPath = System.AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// set the realtive path of ThingsPro Proxy
        /// </summary> 
        /// <returns> the route of ThingsPro Proxy </returns>
        public static string SetBasePath()
        {  
            object path = null; 
            if (CheckPlatform.CheckOSWindows())
            {
                path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{S39DDFEB-204E-4285-9B45-9250DC4B4497}_is1", "InstallLocation", null);

                // Registry.GetValue gives null when the key or value is missing, so the base
                // directory is used instead.
                if(path == null)
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
            }
            else
            {
                Console.WriteLine("BaseDirectoryPath= " + BaseDirectoryPath);
                path = "/usr/local/share/ThingsProProxy/publish";
            }

            // Every branch leaves path non-null, so ToString cannot throw here.
            return path.ToString();
        }

        /// <summary>
        /// SetClientHandler changes this one static instance, so every client built with it shares
        /// those settings.
        /// </summary>
        public static HttpClientHandler _clientHandler = new HttpClientHandler();

        /// <summary>
        /// Set _clientHandler, ServicePointManager.
        /// </summary> 
        public static void SetClientHandler()
        {
            Certificates.GetCertificatesAutomatically();

            _clientHandler.ServerCertificateCustomValidationCallback =
                                    (sender, cert, chain, sslPolicyErrors) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            ServicePointManager.ServerCertificateValidationCallback =
            new RemoteCertificateValidationCallback
            (
                delegate
                {
                    return true;
                }
            );

            // With this off, request bodies are sent at once instead of waiting for a 100 Continue
            // reply.
            ServicePointManager.Expect100Continue = false;
        }
    }
}
