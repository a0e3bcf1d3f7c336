using System.Web;

namespace WCF.Service.Templates
{
    /// <summary>
    /// The bodies of the e-mails that the service writes itself (HTML).
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// The copy of a new message that goes to the admin address of the message's audience
        /// (SysParam KeystageMessageEmail, ParentMessageEmail, ...): the message, when it was sent,
        /// who sent it, the parent and the school, keystage and section it concerns.
        /// </summary>
        public static string New_Message_Admin(string message, string description, string date, string senderName, string senderEmail,
            string senderPhone, string parentName, string parentEmail, string parentPhone, string school, string keystage, string section)
        {
            return string.Format(@"<div>
                <b>{0}</b>
                <br/>
                {1}
                <br/><br/>
                Date: {2}
                <br/>
                Sender: {3} {4} {5}
                <br/>
                Parent: {6} {7} {8}
                <br/>
                School: {9}
                <br/>
                Keystage: {10}
                <br/>
                Section: {11}
                </div>",
                HttpUtility.HtmlEncode(message), HttpUtility.HtmlEncode(description), HttpUtility.HtmlEncode(date),
                HttpUtility.HtmlEncode(senderName), HttpUtility.HtmlEncode(senderEmail), HttpUtility.HtmlEncode(senderPhone),
                HttpUtility.HtmlEncode(parentName), HttpUtility.HtmlEncode(parentEmail), HttpUtility.HtmlEncode(parentPhone),
                HttpUtility.HtmlEncode(school), HttpUtility.HtmlEncode(keystage), HttpUtility.HtmlEncode(section));
        }
    }
}

namespace WCF.Service
{
    /// <summary>
    /// Sending of the e-mails written by Templates.Email.
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Sends an HTML e-mail from the configured sender (appSettings email_from) through
        /// Utils.sendEmail.
        /// </summary>
        public static void SendEmailEx(string to, string body, string subject)
        {
            Utils.sendEmail("", to, subject, body, null, true);
        }
    }
}
