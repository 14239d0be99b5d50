/*
 * Sends mail through SMTP using the server and credentials in AppConfig.Instance, and builds a
 * simple HTML body for such mails. SendMail builds a MailMessage whose From, Sender and Reply-To
 * are all the configured SMTP user, shown under the app title. It sends through a client that
 * GetSmtpClient configures anew for each call. CreateBody fills a fixed HTML template with a title
 * and text, ready to pass as the body.
 */
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Dravilor.Workspace
{
    public static class AppMail
    {
        public static SmtpClient GetSmtpClient()
        {
            //'-- Ohne diese Einstellung weigert sich der Server
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // A new client is made on every call, and SendMail disposes it with a using block. The
            // ServicePointManager setting just above applies to the whole process, not only to
            // this client.
            SmtpClient client = new SmtpClient();
            client.UseDefaultCredentials = false;
            //'--- SMTP Server
            client.Host = AppConfig.Instance.SmtpHost;
            client.Port = AppConfig.Instance.SmtpPort;
            client.Credentials = new NetworkCredential(AppConfig.Instance.SmtpUser, AppConfig.Instance.SmtpPwd);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.EnableSsl = AppConfig.Instance.SmtpSsl;

            return client;
        }

        public static void SendMail(string recipient, string recipientCC, string subject, string body, bool bodyIsHtml = true, List<MailAddress>? cc = null)
        {
            MailMessage m = new MailMessage();

            // MailAddress parses each address string and throws FormatException for an invalid
            // recipient or SMTP user before anything is sent.
            m.From = new MailAddress(AppConfig.Instance.SmtpUser, AppConfig.Instance.AppTitle);
            m.To.Add(new MailAddress(recipient));

            // recipientCC is a single optional address; the cc list adds further copies on top of
            // it.
            if (!String.IsNullOrEmpty(recipientCC))
            {
                m.CC.Add(new MailAddress(recipientCC));
            }
            if (cc != null)
            {
                foreach (var ccItem in cc)
                {
                    m.CC.Add(ccItem);
                }
            }

            m.Subject = subject;
            m.Body = body;
            m.IsBodyHtml = bodyIsHtml;

            m.Priority = MailPriority.High;
            m.Sender = new MailAddress(AppConfig.Instance.SmtpUser, AppConfig.Instance.AppTitle);

            m.ReplyToList.Add(new MailAddress(AppConfig.Instance.SmtpUser));
            using (var client = GetSmtpClient())
            {
                try
                {
                    client.Send(m);
                }
                finally
                {
                    // The message is disposed even when Send throws, and the exception still
                    // reaches the caller.
                    m.Dispose();
                }
            }
        }

        public static string CreateBody(string title, string text)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<html>");
            sb.AppendLine("	<head>");
            sb.AppendLine("		<style>");
            // Braces are doubled because the whole template goes through string.Format, which
            // turns {{ into one brace and fills {0} and {1}.
            sb.AppendLine("			 body {{font-family: Arial;}}");
            sb.AppendLine("            h1 {{color:#15354b}}");
            sb.AppendLine("            h2 {{color:#15354b}}");
            sb.AppendLine("            h4 {{color:#15354b}}");
            sb.AppendLine("            p {{}}");
            sb.AppendLine("            .foot{{font-size:8px;color:#808080}}");
            sb.AppendLine("		</style>");
            sb.AppendLine("	</head>");
            sb.AppendLine("	<body>");
            sb.AppendLine("		<h4>{0}</h4>");
            sb.AppendLine("		<p>{1}</p>");
            sb.AppendLine($"<br />");
            sb.AppendLine("		<p class=\"foot\">");
            sb.AppendLine("		</p>");
            sb.AppendLine("	</body>");
            sb.AppendLine("</html>");

            var html = sb.ToString();

            // \r\n is replaced before \n so that a Windows line break becomes one <br /> rather
            // than two; for example "a\r\nb" becomes "a<br />b".
            return string.Format(html, title, text.Replace("\r\n", "<br />").Replace("\n", "<br />"));
        }
    }
}
