using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using KHelperFunctions;

namespace DorriRia
{
    /// <summary>
    /// Service host entry point. It runs the single GALVOLINService under the Windows Service Control
    /// Manager.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new GALVOLINService() };

            ServiceBase.Run(ServicesToRun);
       
        }
    }
    /// <summary>
    /// Picked up by InstallUtil through RunInstaller(true). It registers the service named
    /// DorriRia.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller quatefenProcessInstaller;
        private System.ServiceProcess.ServiceInstaller DorriRia;
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.quatefenProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.DorriRia = new System.ServiceProcess.ServiceInstaller();
            // 
            // quatefenProcessInstaller
            // 
            this.quatefenProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.quatefenProcessInstaller.Password = null;
            this.quatefenProcessInstaller.Username = null;
            this.quatefenProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            // 
            // DorriRia
            // 
            this.DorriRia.Description = "DorriRia performs various operations like emails sending, notifications and license monitoring";
            this.DorriRia.DisplayName = "DorriRia";
            this.DorriRia.ServiceName = "DorriRia";
            this.DorriRia.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.quatefenProcessInstaller,
            this.DorriRia});

        }

    }
}
