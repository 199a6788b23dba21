/*
 * Account and session shapes. Two kinds of login request share a token and id from an abstract
 * base, and a Root→Data→User chain wraps a returned token together with the user record, its roles
 * and its permissions. All members are plain get/set properties with no logic.
 */
namespace Selmeria.Utility
{
    /// <summary>
    /// Abstract, so only DlmLogin or DeviceLogin can be created, and both inherit token and id.
    /// </summary>
    public abstract class Login
    {
        public string token { get; set; }
        public int id { get; set; }
    }

    public class DlmLogin : Login
    {

        public string email { get; set; }
        public string password { get; set; }

    }

    public class DeviceLogin : Login
    {
        public bool acceptEULA { get; set; }
        public string name { get; set; }
        public string password { get; set; }
    }

    public class Token
    {
        public string token { get; set; }
    }
    public class RolesItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string users { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string createdAt { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public List<RolesItem> roles { get; set; }
        /// <summary>
        /// isActive and the timestamp fields around it are strings, not bool or DateTime.
        /// </summary>
        public string isActive { get; set; }
        public string loginAt { get; set; }
        public string expiredAfter { get; set; }
        public string changedPasswordAt { get; set; }
        public string flag { get; set; }
        public int lastReadLogID { get; set; }
        public List<string> permissions { get; set; }
    }

    public class Data
    {
        public string token { get; set; }
        public User user { get; set; }
    }

    public class Root
    {
        public Data data { get; set; }
    }
}
