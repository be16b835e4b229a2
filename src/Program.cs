/*
 * Sends a mail with file attachments from a console process whose only argument is an encoded
 * configuration string. Main sets up optional file logging from the current user's registry.
 * ParseMailDeliveryConfig then turns the argument into a MailDeliveryConfig, IsValid checks it,
 * and SendReport builds and sends the message over SMTP. Logging state lives in two static fields
 * that InitializeLogging sets and LogMessage reads, so InitializeLogging must run first. Helpers
 * swallow their errors, which surface only as log lines and exit code 1.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Net.Mail;

// This is a standalone console application.
// Its job is to send the generated report PDF to an email recipient.
namespace NGMailDelivery
{
    class Program
    {
        /// <summary>
        /// Set only by InitializeLogging; LogMessage writes here only while m_isLoggingEnabled is
        /// true, so the empty default path is never used.
        /// </summary>
        static string m_logfilePath = "";
        static bool m_isLoggingEnabled = false;

        /// <summary>
        /// Every branch ends through Environment.Exit: code 1 after a wrong argument count, an
        /// invalid configuration or a failed send, and code 0 after a successful send.
        /// </summary>
        static void Main(string[] args)
        {
            // Initialize logging:
            InitializeLogging();
            LogGlobals();

            // We expect one parameter: the encoded mail delivery configuration:
            if (args.Length != 1)
            {
                LogMessage("Invalid parameters (" + args.Length + "). Exiting...");
                Environment.Exit(1);
            }

            // A malformed argument does not throw here; undecodable or unknown entries are
            // dropped, so missing fields show up only in the IsValid check.
            MailDeliveryConfig cfg = ParseMailDeliveryConfig(args[0]);
            if (!cfg.IsValid())
            {
                LogMessage("Mail delivery configuration is not valid. Exiting...");
                Environment.Exit(1);
            }
            
            if (!SendReport(cfg))
            {
                LogMessage("SendReport FAILED. Exiting...");
                Environment.Exit(1);
            }

            // FINISH
            LogMessage("Program exited normally.");
            Environment.Exit(0);
        }

        #region HELPERS
        static void InitializeLogging()
        {
            m_isLoggingEnabled = false;
            // Logging stays off unless every step succeeds; a missing registry key or value gives
            // a null reference whose exception the empty catch absorbs.
            try
            {
                // Read debug mode from registry:
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Barracuda\ReportCreator\config");

                // Only the exact string value 1 enables logging.
                if (regKey.GetValue("Logging").ToString().Equals("1"))
                {
                    // Determine log file path:
                    string logPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    logPath += @"\BarracudaNGReportCreator";
                    if (!Directory.Exists(logPath))
                        Directory.CreateDirectory(logPath);

                    m_logfilePath = logPath + @"\maildelivery.log";
                    // Each run deletes the previous log, so the file holds only the latest run's
                    // messages.
                    File.Delete(m_logfilePath);
                    m_isLoggingEnabled = true;
                }
            }
            catch (Exception)
            { }
        }

        static void LogMessage(string strMessage)
        {
            if (!m_isLoggingEnabled)
                return; // nothing to do

            try
            {
                // Append log entry
                StringBuilder sbLog = new StringBuilder();
                // Each entry starts with a local timestamp in year-month-day hour:minute:second
                // form plus a colon and a tab, and ends with CRLF.
                sbLog.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:\t"));
                sbLog.Append(strMessage);
                sbLog.Append("\r\n");
                File.AppendAllText(m_logfilePath, sbLog.ToString());
            }
            catch (Exception)
            { }
        }

        static void LogGlobals()
        {
            try
            {
                LogMessage("OS Version: " + Environment.OSVersion.VersionString);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Decodes base64 into UTF-8 text and strips the five-character prefix; invalid base64 or a
        /// missing prefix yields null, which callers treat as leaving the field unchanged.
        /// </summary>
        static string GetStringFromBase64(string strEncoded)
        {
            try
            {
                byte[] tmpByte = Convert.FromBase64String(strEncoded);
                string sTmp = System.Text.Encoding.UTF8.GetString(tmpByte);
                // Decoded text without this exact five-character marker is rejected even though it
                // decoded cleanly.
                if (sTmp.StartsWith("(-_-)"))
                    return sTmp.Substring(5);
            }
            catch (Exception)
            {
            }
            return null;
        }

        // just parses the config string
        static MailDeliveryConfig ParseMailDeliveryConfig(string str)
        {
            MailDeliveryConfig cfg = new MailDeliveryConfig();
            // The input is a pipe-separated list of key:value entries such as port:587|usessl:yes;
            // empty segments from a doubled pipe are dropped.
            string[] values = str.Split(new[] { "|" }, 
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string v in values) 
            {
                // An entry that does not split into exactly two non-empty parts is ignored. Keys
                // match case-sensitively and unknown keys fall through every branch. A repeated
                // key overrides an earlier one when its value decodes.
                string[] pair = v.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length == 2)
                {
                    if (pair[0].Equals("server"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.ServerAddress = rslt;
                    }
                    else if (pair[0].Equals("port"))
                    {
                        try
                        {
                            // The port is plain text, not base64: port:587 gives 587. A
                            // non-numeric or overflowing value throws, is caught and leaves the
                            // port at 0, which IsValid rejects.
                            cfg.ServerPort = int.Parse(pair[1]);
                        }
                        catch (Exception)
                        { }
                    }
                    else if (pair[0].Equals("usessl"))
                    {
                        // Only the exact value yes turns SSL on.
                        if (pair[1].Equals("yes"))
                            cfg.UseSSL = true;
                    }
                    else if (pair[0].Equals("user"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.ServerUsername = rslt;
                    }
                    else if (pair[0].Equals("pwd"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.ServerPassword = rslt;
                    }
                    else if (pair[0].Equals("sender"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.Sender = rslt;
                    }
                    else if (pair[0].Equals("recipients"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.Recipients = rslt;
                    }
                    else if (pair[0].Equals("subject"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.MailSubject = rslt;
                    }
                    else if (pair[0].Equals("body"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.MailBody = rslt;
                    }
                    else if (pair[0].Equals("attachments"))
                    {
                        string rslt = GetStringFromBase64(pair[1]);
                        if (rslt != null)
                            cfg.Attachments = rslt;
                    }
                }
            }

            return cfg;
        }

        /// <summary>
        /// Builds one SmtpClient and one MailMessage from the configuration and sends it. Returns
        /// false after logging the reason when setup or sending throws, and true otherwise.
        /// </summary>
        static bool SendReport(MailDeliveryConfig cfg)
        {
            // ACCEPT ONLY SERVER CERTIFICATES THAT PASS STANDARD VALIDATION
            try
            {
                // ServicePointManager applies this callback process-wide; it accepts a server
                // certificate only when no SSL policy error was reported.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new
                    System.Net.Security.RemoteCertificateValidationCallback(
                    delegate(object sender,
                        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                        System.Security.Cryptography.X509Certificates.X509Chain chain,
                        System.Net.Security.SslPolicyErrors sslPolicyErrors)
                    { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; }
                );
            }
            catch (Exception)
            {
                LogMessage("Configuring server certificate validation FAILED");
            }


            try
            {
		        SmtpClient client = new SmtpClient(cfg.ServerAddress, cfg.ServerPort);
                client.UseDefaultCredentials = false;
                client.EnableSsl = cfg.UseSSL;
                if (cfg.UseSSL)
                    LogMessage("Encryption enabled: true");
                else
                    LogMessage("Encryption enabled: false");

                // Authentication needs both username and password to be non-empty; otherwise the
                // connection is anonymous. Only the username goes into the log.
                if (!string.IsNullOrEmpty(cfg.ServerUsername) && !string.IsNullOrEmpty(cfg.ServerPassword))
                {
                    LogMessage("Using user authentication (" + cfg.ServerUsername + ") for " + cfg.ServerAddress + ":" + cfg.ServerPort);
                    client.Credentials = new System.Net.NetworkCredential(cfg.ServerUsername, cfg.ServerPassword);
                }
                else
                {
                    LogMessage("Using anonymous authentication for " + cfg.ServerAddress + ":" + cfg.ServerPort);
                }

        		MailMessage message = new MailMessage();
                // An invalid sender address throws here and is handled by the outer catch, so the
                // method returns false.
                message.From = new MailAddress(cfg.Sender);

                // Recipients form one semicolon-separated string, so a;b;;c gives three addresses
                // and drops the empty segment.
                string[] recipients = cfg.Recipients.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                LogMessage("Sender address: " + cfg.Sender);
                LogMessage("Number of recipients: " + recipients.Length + " (" + cfg.Recipients + ")");

                foreach (string sTo in recipients)
                {
                    try
                    {
                        // A malformed address is skipped rather than aborting the whole mail.
                        message.To.Add(sTo);
                    }
                    catch (Exception)
                    {
                        LogMessage("Skipping invalid recipient address '" + sTo + "'");
                    }
                }

                message.Subject = cfg.MailSubject;
                message.Body = cfg.MailBody;
                
                // ATTACH FILES
                if (!string.IsNullOrEmpty(cfg.Attachments))
                {
                    // The attachments field was base64-decoded as a whole, so its own pipe
                    // separators never clash with the outer entry split. Each segment is a file
                    // path.
                    string[] aAttachments = cfg.Attachments.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    LogMessage("Number of email attachments: " + aAttachments.Length);
                    foreach (string sAttach in aAttachments)
                    {
				        // Attachment type configured in Windows Registry (via extension)
				        string sExt = Path.GetExtension(sAttach);
				        string sContentType = "";
				        try
				        {
					        // The content type comes from the extension's key under
					        // HKEY_CLASSES_ROOT: report.pdf looks up .pdf and reads its Content
					        // Type value. A missing key or value throws and takes the fallback.
					        RegistryKey rkClasses = Registry.ClassesRoot.OpenSubKey(sExt);
					        sContentType = rkClasses.GetValue("Content Type").ToString();
					        LogMessage("Content Type is '" + sContentType + "'");
				        }
				        catch (Exception)
				        {
                            sContentType = "application/octet-stream";  // default to a binary file 'blob'
					        LogMessage("Content Type could not be determined, using fallback");
				        }
				        
                        message.Attachments.Add(new Attachment(sAttach, sContentType));
                    }
                }
                else
                {
                    LogMessage("No email attachments specified");
                }

                try
                {
        		    // Send errors are caught here and logged under their own label; errors before
        		    // the send reach the outer catch.
        		    client.Send(message);
                }
                catch (Exception ex)
                {
                    LogMessage("Send FAILED: " + ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches setup errors such as a malformed sender address or a port above 65535
                // rejected by the SmtpClient constructor.
                LogMessage("SendReport FAILED: " + ex.Message);
                return false;
            }

	        return true;
        }

        #endregion
    }
}
