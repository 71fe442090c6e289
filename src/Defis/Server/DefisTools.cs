using System.Net.Mail;

namespace Defis.Server
{
	public static class DefisTools
	{
		/// <summary>
		/// Mails every administrator address of the configuration through its mail server; throws
		/// when it cannot.
		/// </summary>
		public static void SendMail2Admin(string subject, string body)
		{
			DefisServerConfiguration configuration = new DefisServerConfiguration();
			configuration.Load();
			using (MailMessage message = new MailMessage { From = new MailAddress(configuration.MailSender), Subject = subject, Body = body })
			using (SmtpClient client = new SmtpClient(configuration.MailServer, configuration.MailServerPort))
			{
				foreach (string address in configuration.AdminMails)
				{
					message.To.Add(address);
				}
				client.Send(message);
			}
		}
	}
}
