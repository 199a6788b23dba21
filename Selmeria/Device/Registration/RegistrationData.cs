/*
 * Plain data holders for registration credentials, project-list results and cloud server
 * validation parameters, plus one static shared RegistrationData instance.
 */
using Selmeria.Utility;

namespace Selmeria.Device.Registration
{
    public class RegisterSetting
    {
        /// <summary>
        /// Being static and created once per type, every caller reads and writes this same mutable
        /// instance.
        /// </summary>
        public static RegistrationData _registrationData = new RegistrationData();
    }
    public class RegistrationData
    {
        public string endpoint { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public bool TLS { get; set; }
    }

    public class ProjectListData
    {
        public int count { get; set; }
        public ProjectList data { get; set; }
    }
    public class ProjectList
    {
        /// <summary>
        /// Typed as object, so its actual shape is left to whoever assigns it.
        /// </summary>
        public object projectNameList { get; set; }
    }

    public class ParameterForCloudServerValidation
    {
        public string serverType { get; set; }
        public string connectionString { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string accessKeyId { get; set; }
        public string secretAccessKey { get; set; }
    }

}
