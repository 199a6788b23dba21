/*
 * Configuration part of a plan: whether to import a configuration file, its name and password.
 */
namespace Selmeria.Utility
{
    public class Configuration
    {
        public bool enable { get; set; }
        public string password { get; set; }
        public string configurationFileName { get; set; }
    }
}
