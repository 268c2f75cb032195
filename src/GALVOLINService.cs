using System;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;

namespace DorriRia
{
    public partial class GALVOLINService : ServiceBase
    {
        //to track the status of all the service, if stopped or started
        private bool m_bServiceStarted;
        /// <summary>
        /// Worker loops poll this flag. Setting it to false is the only stop signal they get.
        /// </summary>
        public bool BServiceStarted
        {
            get { return m_bServiceStarted; }
            set { m_bServiceStarted = value; }
        }

        private System.Threading.Thread m_emailQueueSenderThread;
        private System.Threading.Thread m_notificationsThread;
        private System.Threading.Thread m_s3UpdaterThread;
        private System.Threading.Thread m_bounceEmailCheckerThread;
        private System.Threading.Thread m_licenseUpdaterThread;
        /// <summary>
        /// the thread that runs the optimised email sender
        /// </summary>
        private Thread m_OptEmailSender;
        private Thread m_WorkspaceTasks; 

        public GALVOLINService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            fnStartService();
        }

        protected override void OnStop()
        {
            fnStopService();
        }

        /// <summary>
        /// All workers are built first and the flag is set before any thread starts. Setting it
        /// after Start could let a loop see false on its first check and exit at once.
        /// </summary>
        public void fnStartService()
        {
            //start the wokrspace collector
            try
            {
                //to process the workspaces
                var wsTaskHandler = new DorriRia.Workspaces.WorkspaceTaskHandler();
                // parent is assigned after the delegate is created, which is fine because the
                // delegate binds to the instance. It only has to be set before Start.
                ThreadStart wsTaskHandlerThread = new ThreadStart(wsTaskHandler.fnFileAdd);
                wsTaskHandler.parent = this;
                m_WorkspaceTasks = new Thread(wsTaskHandlerThread);
                //create and initialise the read and emailsender
                //optimised read and send
                DorriRia.Processors.OptimisedEmailSender optEmailProc = new DorriRia.Processors.OptimisedEmailSender();
                ThreadStart optEmailSendThread = new ThreadStart(optEmailProc.fnSendEmailsOptimised);
                optEmailProc.parent = this;
                m_OptEmailSender = new Thread(optEmailSendThread);


                //processes the normal emails that is in the mailqueue table
                EmailQueueSender emlQueueSender = new EmailQueueSender();
                ThreadStart emailQueueSenderThread = new ThreadStart(emlQueueSender.fnEmailQueueSender);
                emlQueueSender.parent = this;
                m_emailQueueSenderThread = new Thread(emailQueueSenderThread);

                //processes the notifications that is in the notifications table and add an email into mailqueue table with user and admin notifications if they are enabled
                NotificationsSender notificationSenderProcessor = new NotificationsSender();
                ThreadStart notificationsThread = new ThreadStart(notificationSenderProcessor.fnExecuteNotifications);
                notificationSenderProcessor.parent = this;
                m_notificationsThread = new Thread(notificationsThread);
                
                //currently processes the file that have been added to s3 shared folders, ie cloud file sharing feature
                S3Processor s3Proc = new S3Processor();
                ThreadStart s3UpdaterThread = new ThreadStart(s3Proc.fnStartProcessing);
                s3Proc.parent = this;
                m_s3UpdaterThread = new Thread(s3UpdaterThread);
                
                BounceEmailChecker bounceEmailProcessor = new BounceEmailChecker();
                ThreadStart bounceEmailCheckerThread = new ThreadStart(bounceEmailProcessor.fnExecuteBounceChecking);
                bounceEmailProcessor.parent = this;
                m_bounceEmailCheckerThread = new Thread(bounceEmailCheckerThread);
                
                LicenseMonitoring licenseMonitor = new LicenseMonitoring();
                ThreadStart licenseUpdaterThread = new ThreadStart(licenseMonitor.fnExecuteLicenseMonitoring);
                licenseMonitor.parent = this;
                m_licenseUpdaterThread = new Thread(licenseUpdaterThread);

                // This must come before the Start calls below.
                m_bServiceStarted = true;

                m_emailQueueSenderThread.Start();
                m_notificationsThread.Start();
                m_s3UpdaterThread.Start();
                m_bounceEmailCheckerThread.Start();
                m_licenseUpdaterThread.Start();
                m_OptEmailSender.Start();
                m_WorkspaceTasks.Start(); 

                KHelperFunctions.KHelper.fnCaptureInfoToLogs("**********************************", false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("*****DORRIRIA STARTED*****", false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("**********************************", false, "");
            }
            catch (Exception except)
            {
                // If anything above throws before the flag is set, no thread is started and the
                // flag stays false.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), except, "", "");
            }

        }

        public void fnStopService()
        {
            try
            {
                // The flag is cleared first so every loop can see it while the joins wait.
                m_bServiceStarted = false;

                //now join the threads allowing a short time for each thread to finish
                m_emailQueueSenderThread.Join(60);
                m_notificationsThread.Join(60);
                m_s3UpdaterThread.Join(60);
                m_OptEmailSender.Join(60);
                //the worspace task thread is going to take a bit more time
                m_WorkspaceTasks.Join(1000);

                KHelperFunctions.KHelper.fnCaptureInfoToLogs("**********************************", false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("*****DORRIRIA STOPPED*****", false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("**********************************", false, "");
            }
            catch (Exception exc)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
        }
    }
}
