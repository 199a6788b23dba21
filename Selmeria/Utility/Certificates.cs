/*
 * Lets both shared HTTPS handlers take their client certificate from the machine's certificate
 * store by themselves. A handler can only be changed before its first request, so one that is
 * already set (or already in use) is left as it is.
 */
namespace Selmeria.Utility
{
    public static class Certificates
    {
        public static void GetCertificatesAutomatically()
        {
            foreach (HttpClientHandler handler in new[] { GlobalSettings._clientHandler, Setting._clientHandler })
            {
                try
                {
                    if (handler.ClientCertificateOptions != ClientCertificateOption.Automatic)
                    {
                        handler.ClientCertificateOptions = ClientCertificateOption.Automatic;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
