/*
 * Holds the mail settings decoded from the command-line argument. Program fills an instance field
 * by field and checks it with IsValid before SendReport reads it to build the SMTP client and
 * message.
 */
namespace NGMailDelivery
{
    class MailDeliveryConfig
    {
        /// <summary>
        /// Strings start empty rather than null, so the sender's Split calls and string
        /// concatenations never meet a null when a key is absent from the input.
        /// </summary>
        public MailDeliveryConfig()
        {
            ServerAddress = "";
            ServerPort = 0;
            UseSSL = false;
            ServerUsername = "";
            ServerPassword = "";
            Sender = "";
            Recipients = "";
            MailSubject = "";
            MailBody = "";
            Attachments = "";
        }

        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public bool UseSSL { get; set; }
        public string ServerUsername { get; set; }
        public string ServerPassword { get; set; }
        public string Sender { get; set; }
        public string Recipients { get; set; }
        public string MailSubject { get; set; }
        public string MailBody { get; set; }
        public string Attachments { get; set; }

        /// <summary>
        /// Only server address, a non-zero port, sender and recipients are required; empty
        /// credentials are allowed and lead to anonymous authentication.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(ServerAddress))
                return false;
            if (ServerPort == 0)
                return false;
            if (string.IsNullOrEmpty(Sender))
                return false;
            if (string.IsNullOrEmpty(Recipients))
                return false;

            return true;
        }
    }
}
