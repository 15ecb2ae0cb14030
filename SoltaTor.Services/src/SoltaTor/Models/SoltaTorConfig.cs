/*
 * Plain settings holders with no logic: a product name, a backend URL and a nested LicenseConfig
 * that gives a licence folder, a licence file name and an activation URL.
 */
namespace SoltaTor.Models
{
    /// <summary>soltator.config.json, read by AppConfigLoader.</summary>
    public class SoltaTorConfig
    {
        public string ProductName { get; set; }
        public string BackendUrl { get; set; }
        public LicenseConfig License { get; set; }
    }

    public class LicenseConfig
    {
        public string LicenseFolder { get; set; }
        public string LicenseFile { get; set; }
        public string ActivationUrl { get; set; }
    }
}
