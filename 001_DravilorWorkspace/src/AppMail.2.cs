using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Dravilor.Workspace
{
    public static class AppMail
    {
        public static SmtpClient GetSmtpClient()
        {
            // Set TLS12
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new SmtpClient();
            client.UseDefaultCredentials = false;
            client.Host = AppConfig.Instance.SmtpHost;
            client.Port = AppConfig.Instance.SmtpPort;
            client.Credentials = new NetworkCredential(AppConfig.Instance.SmtpUser, AppConfig.Instance.SmtpPwd);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.EnableSsl = AppConfig.Instance.SmtpSsl;
            return client;
        }

        public static void SendMail(string recipient, string recipientCC, string subject, string body, bool bodyIsHtml = true, List<MailAddress>? cc = null)
        {
            var msg = new MailMessage();

            msg.From = new MailAddress(AppConfig.Instance.SmtpUser, AppConfig.Instance.AppTitle);
            msg.To.Add(new MailAddress(recipient));
            if (!string.IsNullOrEmpty(recipientCC))
            {
                msg.CC.Add(new MailAddress(recipientCC));
            }
            if (cc != null)
            {
                foreach (var ccItem in cc)
                {
                    msg.CC.Add(ccItem);
                }
            }
            msg.Subject = subject;
            msg.Body = body;
            msg.IsBodyHtml = bodyIsHtml;
            msg.Priority = MailPriority.High;
            msg.Sender = new MailAddress(AppConfig.Instance.SmtpUser, AppConfig.Instance.AppTitle);
            msg.ReplyToList.Add(new MailAddress(AppConfig.Instance.SmtpUser));

            using (var client = GetSmtpClient())
            {
                client.Send(msg);
                msg.Dispose();
            }
            
            
        }

        public static string CreateBody(string title, string text)
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("<html>");
            sb.AppendLine("\t<head>");
            sb.AppendLine("\t\t<style>");
            sb.AppendLine("\t\t\t body {{font-family: Arial;}}");
            sb.AppendLine("            h1 {{color:#15354b}}");
            sb.AppendLine("            h2 {{color:#15354b}}");
            sb.AppendLine("            h4 {{color:#15354b}}");
            sb.AppendLine("            p {{}}");
            sb.AppendLine("            .foot{{font-size:8px;color:#808080}}");
            sb.AppendLine("\t\t</style>");
            sb.AppendLine("\t</head>");
            sb.AppendLine("\t<body>");
            sb.AppendLine("\t\t<h4>{0}</h4>");
            sb.AppendLine("\t\t<p>{1}</p>");
            sb.AppendLine("<br />");
            sb.AppendLine("\t\t<p class=\"foot\">");
            sb.AppendLine("\t\t</p>");
            sb.AppendLine("\t</body>");
            sb.AppendLine("</html>");

            var body = sb.ToString();
            return string.Format(body, title, text.Replace("\r\n", "<br />").Replace("\n", "<br />"));
        }
    }
}
