/*
 * Runs as a Windows service that sends deadline reminder emails on a five-minute timer, logging to
 * a custom event log. The first tick after start sends at once. Later ticks send only when the
 * calendar date has moved past the date of the last send, so mail goes out at most once per day
 * after that. ServiceEmailMethod reads recipient rows from a stored procedure through
 * GetEmailIdsFromDB and sends one HTML message per row through Email. The firstRun and lastRun
 * fields are shared by OnStart and the timer handler.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using EmailComponent;
using System.Timers;
using System.Configuration;

namespace AlertEmailService
{
    internal class AlertEmailService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        private EventLog eventLogEmail;

        /// <summary>
        /// Created in the constructor; stop, pause and shutdown stop it, while start and continue
        /// restart it.
        /// </summary>
        private Timer scheduleTimer = null;
        private DateTime lastRun;
        /// <summary>
        /// Set to true in OnStart so that the first tick sends regardless of the date, then cleared
        /// after that send.
        /// </summary>
        private bool firstRun;

        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLogEmail = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogEmail)).BeginInit();
            // 
            // AlertEmailService
            // 
            this.ServiceName = "AlertEmailService";
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            ((System.ComponentModel.ISupportInitialize)(this.eventLogEmail)).EndInit();

        }

        public AlertEmailService()
        {
            InitializeComponent();
            
            // Registers the source against the EmailLog log once; Source and Log must be set
            // before any WriteEntry call.
            if (!EventLog.SourceExists("EmailSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("EmailSource", "EmailLog");
            }
           
            eventLogEmail.Source = "EmailSource";
            eventLogEmail.Log = "EmailLog";

            scheduleTimer = new Timer();
            // run method every 5 minutes
            scheduleTimer.Interval = 300000;
            // The Elapsed event first fires one interval after Start, so the first send happens
            // about five minutes after the service starts.
            scheduleTimer.Elapsed += new ElapsedEventHandler(scheduleTimer_Elapsed);

        }

        protected override void OnStart(string[] args)
        {
            this.firstRun = true;
            this.lastRun = DateTime.Now;
            this.scheduleTimer.Start();

            eventLogEmail.WriteEntry("Started");
        }

        protected void scheduleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // For example, if the last send was at 23:58, the 00:03 tick has a later date and
            // sends; every other tick on that day sees the same date and sends nothing.
            if (firstRun)
            {
                ServiceEmailMethod();
                lastRun = DateTime.Now;
                firstRun = false;
            }
            else
            {
                if (!firstRun)
                {
                    if (lastRun.Date < DateTime.Now.Date)
                    {
                        ServiceEmailMethod();
                        lastRun = DateTime.Now;
                    }
                }
            }
        }

        private void ServiceEmailMethod()
        {
            eventLogEmail.WriteEntry("In Sending Email Method");

            
            GetEmailIdsFromDB GetEmail = new GetEmailIdsFromDB();
            GetEmail.connectionString =
                ConfigurationManager.ConnectionStrings["CustomerDBConnectionString"].ConnectionString;
            GetEmail.storedProcName = "SP_GET_DEADLINE_TO_SEND_EMAIL";
            // Rows are read from the first table only, and each needs the FULL_NAME, PROJECT_NAME,
            // MILESTONE_DESCRIPTION, MILESTONE_ENDTIME and EMAIL columns; with no rows, nothing is
            // sent.
            DataSet ds = GetEmail.GetMailIds();

            // One Email instance is reused for every row, and only messageBody changes between
            // sends.
            Email email = new Email();
            email.fromEmail = "noreply@mailer.example";
            email.fromName = "CAPSTONE PROJECT";
            email.subject = "Deadline to upload project";
            email.smtpServer = ConfigurationManager.AppSettings["SmtpServer"];
            email.smtpCredentials = new System.Net.NetworkCredential(email.fromEmail, "SMTP_PASSWORD_PLACEHOLDER");

            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                email.messageBody = "<h4>Hello " + dr["FULL_NAME"].ToString() + "!</h4><br/>" +
                                    "This email is sent from Senior Project Management System.<br/>" +
                                    "Please inform that the deadline of project: " + dr["PROJECT_NAME"].ToString() +
                                    " for milestone " + dr["MILESTONE_DESCRIPTION"] +
                                    ". Therefore, you must submit new content in your project before " + 
                                    dr["MILESTONE_ENDTIME"].ToString() + "<br/><h4>Thank you!<br/> Best regards,</h4>";
                // SendEmail returns a bool, and each recipient's result is logged separately.
                var response = email.SendEmail(dr["EMAIL"].ToString(), dr["FULL_NAME"].ToString());
                if (response)
                {
                    eventLogEmail.WriteEntry("Message Sent SUCCESS to - " + dr["EMAIL"].ToString() + " - " +
                                             dr["FULL_NAME"].ToString());
                }
                else
                {
                    eventLogEmail.WriteEntry("Message Sent FAILED to - " + dr["EMAIL"].ToString() + " - " +
                                             dr["FULL_NAME"].ToString());
                }
            }
        }

        

        protected override void OnStop()
        {
            scheduleTimer.Stop();
            eventLogEmail.WriteEntry("Stopped");
        }

        protected override void OnPause()
        {
            // Pausing keeps firstRun and lastRun, so after OnContinue the daily date check goes on
            // where it left off.
            scheduleTimer.Stop();
            eventLogEmail.WriteEntry("Paused");
        }

        protected override void OnContinue()
        {
            scheduleTimer.Start();
            eventLogEmail.WriteEntry("Continuing");
        }

        protected override void OnShutdown()
        {
            scheduleTimer.Stop();
            eventLogEmail.WriteEntry("ShutDowned");
        }
    }
}
