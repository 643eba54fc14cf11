/*
 * Sends e-mail over SMTP using settings from the application configuration. The string overloads
 * of MailHelper.SendMail all end in the five-argument one, which sends from the configured account
 * with an HTML body. The MailParameters overload builds the message from a MailParameters object
 * instead. A MailParameters object copies the server, sender, password, encryption flag and
 * display name from the settings when it is created, so callers set only what differs. In both
 * paths the password passes through Utility.Decrypt when the encryption flag is true, and both
 * message and client are disposed after sending.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace Helper
{
    public class MailParameters
    {
        /// <summary>
        /// These initializers run for each new MailParameters, so objects created after a settings
        /// change see the new values and existing objects do not.
        /// </summary>
        private string mMailServerName = Utility.ReadAppSetting<string>("MailServerName");
        private string mFrom = Utility.ReadAppSetting<string>("MailServerUserName");
        private string mTo = string.Empty;
        private string mCC = string.Empty;
        private string mBCC = string.Empty;
        private string mSubject = string.Empty;
        private string mBody = string.Empty;
        private bool mIsBodyHtml = true;
        private string mFromPassword = Utility.ReadAppSetting<string>("MailServerUserPassword");
        /// <summary>
        /// Utility.ToBool turns the setting text into a bool. When From is set, this decides
        /// whether SendMail passes FromPassword through Utility.Decrypt.
        /// </summary>
        private bool mIsFromPasswordEncripted = Utility.ToBool(Utility.ReadAppSetting<string>("IsMailServerUserPasswordEncrypted","true"));
        private string mFromDisplayName = Utility.ReadAppSetting<string>("MailServerUserDisplayName");
        private string mAttachment = string.Empty;

        /// <summary>
        /// Left unset, so Priority starts as MailPriority.Normal, the enum's zero value.
        /// </summary>
        private MailPriority mPriority;
        /// <summary>
        /// The address collections and attachment list start null, and SendMail skips them while
        /// they stay null.
        /// </summary>
        private MailAddressCollection mTOs;
        private MailAddressCollection mCCs;
        private MailAddressCollection mBCCs;
        private List<Attachment> mAttachments;
        
        public string MailServerName
        {
            get { return mMailServerName; }
            set { mMailServerName = value; }
        }

        public string From
        {
            get { return mFrom; }
            set { mFrom = value; }
        }

        public string To
        {
            get { return mTo; }
            set { mTo = value; }
        }

        public string CC
        {
            get { return mCC; }
            set { mCC = value; }
        }

        public string BCC
        {
            get { return mBCC; }
            set { mBCC = value; }
        }

        public string Subject
        {
            get { return mSubject; }
            set { mSubject = value; }
        }

        public string Body
        {
            get { return mBody; }
            set { mBody = value; }
        }

        public MailPriority Priority
        {
            get { return mPriority; }
            set { mPriority = value; }
        }

        public bool IsBodyHtml
        {
            get { return mIsBodyHtml; }
            set { mIsBodyHtml = value; }
        }

        public MailAddressCollection CCs
        {
            get { return mCCs; }
            set { mCCs = value; }
        }

        public MailAddressCollection BCCs
        {
            get { return mBCCs; }
            set { mBCCs = value; }
        }

        public MailAddressCollection TOs
        {
            get { return mTOs; }
            set { mTOs = value; }
        }

        public string FromPassword
        {
            get { return mFromPassword; }
            set { mFromPassword = value; }
        }

        public bool IsFromPasswordEncripted
        {
            get { return mIsFromPasswordEncripted; }
            set { mIsFromPasswordEncripted = value; }
        }

        public string FromDisplayName
        {
            // Falls back to the From address when no display name is set.
            get {
                if (string.IsNullOrEmpty(mFromDisplayName))
                    return From;
                else
                    return mFromDisplayName; }
            set { mFromDisplayName = value; }
        }

        public string Attachment
        {
            get { return mAttachment; }
            set { mAttachment = value; }
        }

        public List<Attachment> Attachments
        {
            get { return mAttachments; }
            set { mAttachments = value; }
        }
    }

    public static class MailHelper
    {
        /// <summary>
        /// Each of these properties reads its setting again on every access, with no caching.
        /// </summary>
        private static string MailServerName
        {
            get
            {
                return Utility.ReadAppSetting<string>("MailServerName");
            }
        }
        private static string MailServerUserName
        {
            get
            {
                return Utility.ReadAppSetting<string>("MailServerUserName");
            }
        }
        private static string MailServerUserPassword
        {
            get
            {
                return Utility.ReadAppSetting<string>("MailServerUserPassword");
            }
        }

        private static bool IsMailServerUserPasswordEncrypted
        {
            get
            {
                return Utility.ToBool(Utility.ReadAppSetting<string>("IsMailServerUserPasswordEncrypted","true"));
            }
        }

        private static string MailServerUserDisplayName
        {
            get
            {
                return Utility.ReadAppSetting<string>("MailServerUserDisplayName");
            }
        }

        /// <summary>
        /// Sends at normal priority with no attachment.
        /// </summary>
        public static void SendMail(string pTo, string pSubject, string pBody)
        {
            MailHelper.SendMail(pTo, pSubject, pBody, MailPriority.Normal, string.Empty);
        }

        public static void SendMail(string pTo, string pSubject, string pBody, MailPriority pPriority)
        {
            MailHelper.SendMail(pTo, pSubject, pBody, pPriority, string.Empty);
        }

        public static void SendMail(string pTo, string pSubject, string pBody, MailPriority pPriority, string pAttachmentFileName)
        {
            // The configured user name serves both as the sender address and as the SMTP login.
            string vFrom = MailServerUserName;
            MailMessage vMessage = new MailMessage(vFrom, pTo, pSubject, pBody);
            // This overload always sends an HTML body; plain text needs the MailParameters
            // overload.
            vMessage.IsBodyHtml = true;
            vMessage.Priority = pPriority;
            if (!string.IsNullOrEmpty(pAttachmentFileName))
            {
                // The attachment comes from the file at this path, and an empty name adds none.
                vMessage.Attachments.Add(new Attachment(pAttachmentFileName));
            }

            SmtpClient vSmtpClient = new SmtpClient();
            vSmtpClient.Host = MailServerName;
            if (IsMailServerUserPasswordEncrypted)
            {
                vSmtpClient.Credentials = new System.Net.NetworkCredential(MailServerUserName, Utility.Decrypt(MailServerUserPassword));
            }
            else
            {
                vSmtpClient.Credentials = new System.Net.NetworkCredential(MailServerUserName, MailServerUserPassword);
            }
            // Network delivery hands the message straight to Host.
            vSmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            // Disposing the message closes its attachment files, also when the send throws.
            using (vMessage) using (vSmtpClient) vSmtpClient.Send(vMessage);
        }

        public static void SendMail(MailParameters pParameters)
        {
            // Starts from the configured account; these three values decide the SMTP login below.
            string vMailServerUserName = MailServerUserName,
                vMailServerUserPassword = MailServerUserPassword;
            bool vIsMailServerUserPasswordEncrypted = IsMailServerUserPasswordEncrypted;

            MailMessage vMessage = new MailMessage();
            // A non-empty From switches the login to the caller's account. From becomes the user
            // name, and FromPassword with its encryption flag replace the settings. With
            // MailParameters' defaults these match the settings unless the caller changed them.
            if (!string.IsNullOrEmpty(pParameters.From))
            {
                vMessage.From = new MailAddress(pParameters.From,pParameters.FromDisplayName);
                vMailServerUserName = pParameters.From; 
                vMailServerUserPassword = pParameters.FromPassword;
                vIsMailServerUserPasswordEncrypted = pParameters.IsFromPasswordEncripted;
            }
            else
            {
                // With no From, the sender is the configured user shown under the configured
                // display name.
                vMessage.From = new MailAddress(vMailServerUserName, MailServerUserDisplayName);
            }
            if (!string.IsNullOrEmpty(pParameters.To))
            {
                // MailAddressCollection.Add(string) accepts several comma-separated addresses, so
                // To, CC and BCC may each hold a list. The TOs, CCs and BCCs collections are added
                // on top of these.
                vMessage.To.Add(pParameters.To);
            }
            if (!string.IsNullOrEmpty(pParameters.CC))
            {
                vMessage.CC.Add(pParameters.CC);
            }
            if (!string.IsNullOrEmpty(pParameters.BCC))
            {
                vMessage.Bcc.Add(pParameters.BCC);
            }
            if (pParameters.TOs != null)
            {
                foreach (MailAddress vMailAddress in pParameters.TOs)
                {
                    vMessage.To.Add(vMailAddress);
                }
            }
            if (pParameters.CCs != null)
            {
                foreach (MailAddress vMailAddress in pParameters.CCs)
                {
                    vMessage.CC.Add(vMailAddress);
                }
            }
            if (pParameters.BCCs != null)
            {
                foreach (MailAddress vMailAddress in pParameters.BCCs)
                {
                    vMessage.Bcc.Add(vMailAddress);
                }
            }
            vMessage.Subject = pParameters.Subject;
            vMessage.Body = pParameters.Body;
            vMessage.IsBodyHtml = pParameters.IsBodyHtml;
            vMessage.Priority = pParameters.Priority;
            // A single file path and the Attachments list may both be given, and each ends up on
            // the message.
            if (!string.IsNullOrEmpty(pParameters.Attachment))
            {
                vMessage.Attachments.Add(new Attachment(pParameters.Attachment));
            }
            if (pParameters.Attachments != null)
            {
                foreach (Attachment vAttachment in pParameters.Attachments)
                {
                    // The message takes these Attachment objects and disposes them with itself
                    // after sending, so they cannot be reused for another message.
                    vMessage.Attachments.Add(vAttachment);
                }
            }

            SmtpClient vSmtpClient = new SmtpClient();
            // The parameters' server, which defaults to the MailServerName setting.
            vSmtpClient.Host = pParameters.MailServerName;
            if (vIsMailServerUserPasswordEncrypted)
            {
                vSmtpClient.Credentials = new System.Net.NetworkCredential(vMailServerUserName, Utility.Decrypt(vMailServerUserPassword));
            }
            else
            {
                vSmtpClient.Credentials = new System.Net.NetworkCredential(vMailServerUserName, vMailServerUserPassword);
            }
            vSmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            // The client is disposed together with the message, also when Send throws.
            using (vMessage) using (vSmtpClient) vSmtpClient.Send(vMessage);
        }
    }
}
