/*
 * Starts the AlneTec executable that sits in a product-named subfolder beside this assembly,
 * unless a process with that name is already running. The product name and license settings are
 * copied from AppConfigLoader.Config when the service is constructed, so a configuration that
 * cannot be loaded throws from the constructor.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SoltaTor.Models;
using SoltaTor.Services.Interfaces;

namespace SoltaTor.Services
{
    public class BackendProcessService : IBackendProcessService
    {
        private readonly string _productName;
        private readonly string _licenseFolder;
        private readonly string _licenseFile;
        private readonly string _activationUrl;

        /// <summary>
        /// Values are copied once, so a later AppConfigLoader.Reload does not affect an existing
        /// instance.
        /// </summary>
        public BackendProcessService()
        {
            var config = AppConfigLoader.Config;
            _productName = config.ProductName;
            var license = config.License;
            _licenseFolder = license.LicenseFolder;
            _licenseFile = license.LicenseFile;
            _activationUrl = license.ActivationUrl;
        }

        /// <summary>
        /// Returns false both when AlneTec is already running and when starting it throws, so
        /// false does not by itself mean failure.
        /// </summary>
        public bool StartBackendProcess()
        {
            // Nếu process chưa chạy mới start

            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            var dllDirectory = Path.GetDirectoryName(assemblyPath);
            // Expected at <add-in folder>\<ProductName>\AlneTec.exe.
            var filePath = Path.Combine(dllDirectory, _productName, "AlneTec.exe");
            if (!File.Exists(filePath))
            {
                MessageBox.Show("Some resources are missing. Please reinstall the add-in or contact technical support.",
                    "Message");
            }

            // The check matches by process name only, so any process named AlneTec counts,
            // whatever its path.
            if (IsProcessRunning("AlneTec"))
                return false;

            var startInfo = new ProcessStartInfo(filePath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = filePath,
                WorkingDirectory = Path.GetDirectoryName(filePath),

                Verb = "runas",         // Run as administrator
                CreateNoWindow = true,  // Window client can't run...
            };

            try
            {
                var process = Process.Start(startInfo);
                // Standard output is redirected, so reading it asynchronously keeps the child's
                // output pipe drained. Start can return null, hence the null-conditional call.
                process?.BeginOutputReadLine();
                return true;
            }
            catch
            {
                // Any start failure, including a missing executable, is reported only as false.
                return false;
            }
        }

        public bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Any();
        }
    }
}
