/*
 * Installs a Windows service that runs as LocalSystem with automatic start, records a version
 * value in the machine registry and starts the service right after install. On uninstall it stops
 * the service if it is running, then removes its registry key, its event log and leftover result
 * files. The constructor hooks both after-event handlers once InitializeComponent has created the
 * installers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MonitorRefreshRateService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // The handlers are attached only after InitializeComponent because serviceInstaller1
            // is null until then.
            serviceInstaller1.AfterInstall += this.ServiceInstaller1_AfterInstall;
            serviceInstaller1.AfterUninstall += this.ServiceInstaller1_AfterUninstall;
        }

        private void ServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            String buildVersionStr = "1.0.17";
            // The version goes under the same machine-wide key that the uninstall handler later
            // deletes as a whole tree.
            Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIVERIA\\RefreshRateService", "DisplayVersion", buildVersionStr);
            //安装以后　启动
            ServiceController serviceController = new ServiceController();
            serviceController.ServiceName = serviceInstaller1.ServiceName;
            // By this point the service is registered, so it can be started by name; an exception
            // from Start propagates out of the install step.
            serviceController.Start();
            serviceController.Close();
        }

        private void ServiceInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            ServiceController serviceController = new ServiceController();
            serviceController.ServiceName = serviceInstaller1.ServiceName;
            // Only a Running service gets Stop, which sends the command without waiting for the
            // Stopped state.
            if (serviceController.Status.Equals(ServiceControllerStatus.Running))
                serviceController.Stop();
            serviceController.Close();

            // delete registry
            using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\BRIVERIA\\RefreshRateService", true))
            {
                // OpenSubKey returns null for an absent key, so the tree delete runs only when the
                // key exists.
                if (serviceKey != null)
                    Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\BRIVERIA\\RefreshRateService");
            }
            // delete log file
            System.Diagnostics.EventLog.Delete("RefreshRateService_log");
            // Each file is checked first, so missing files are skipped rather than raising.
            if (File.Exists("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt"))
                File.Delete("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt");
            if (File.Exists("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\HWID_Result.txt"))
                File.Delete("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\HWID_Result.txt");
            if (File.Exists("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\Icon.txt"))
                File.Delete("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\Icon.txt");
        }

        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on explicit disposal, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the process installer (LocalSystem, no credentials) and the service installer
        /// (automatic start) to Installers, in that order.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            //
            // ProjectInstaller
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Service for Panel OverDrive , if this service stop, can't use  OverDrive  feature";
            this.serviceInstaller1.DisplayName = "Service for Panel OverDrive , if this service stop, can't use  OverDrive  feature";
            this.serviceInstaller1.ServiceName = "RefreshRateService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
