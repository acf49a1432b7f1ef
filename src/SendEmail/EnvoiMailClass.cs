/*
 * Builds and sends one email over SMTP with MimeKit and MailKit, and reports the outcome as a
 * string instead of throwing. Callers set the public properties first and then call SenderAuto. It
 * reads the backing fields to assemble the sender, recipients, subject, body and an optional
 * attachment, connects with the chosen security mode, authenticates if a user name is set, and
 * sends. It returns "Sent" on success or a text describing the failure, and ValidMail screens each
 * recipient address before it is added.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using MailKit.Net.Smtp;
using MailKit.Security;

using MimeKit;

namespace SendEmail
{
	public class EnvoiMailClass
	{
		private string m_subject;
		private string m_sender;
		private string m_toaddress;
		private string m_ccaddress;
		private string m_cciaddress;
		private string m_msgtxt;
		private string m_msghtml;
		private string m_attachement;
		private string m_username;
		private string m_password;
		private string m_serversmtp;
		private ushort m_port;
		/// <summary>
		/// Security mode code: SenderAuto maps 0 to 4 onto SecureSocketOptions, and any other value
		/// falls back to None.
		/// </summary>
		private ushort m_security;
		/// <summary>
		/// Passed to SmtpClient.Timeout, which MailKit reads in milliseconds; 0 means unset.
		/// </summary>
		private ushort m_timeout;
		
		/// <summary>
		/// Holds the text of the last connection or authentication failure; it is overwritten on
		/// each failure and returned as well.
		/// </summary>
		private string ErrorMessage;
		
		public String Subject {
			get {return m_subject;}
			set {m_subject=value;}
		}
		public String Sender {
			get {return m_sender;}
			set {m_sender=value;}
		}
		public String Toaddress {
			get {return m_toaddress;}
			set {m_toaddress=value;}
		}
		public String Ccaddress {
			get {return m_ccaddress;}
			set {m_ccaddress=value;}
		}
		public String Cciaddress {
			get {return m_cciaddress;}
			set {m_cciaddress=value;}
		}
		public String Msgtxt {
			get {return m_msgtxt;}
			set {m_msgtxt=value;}
		}
		public String Msghtml {
			get {return m_msghtml;}
			set {m_msghtml=value;}
		}
		public String Attachement {
			get {return m_attachement;}
			set {m_attachement=value;}
		}
		public String Username {
			get {return m_username;}
			set {m_username=value;}
		}
		public String Password {
			get {return m_password;}
			set {m_password=value;}
		}
		public String Serversmtp {
			get {return m_serversmtp;}
			set {m_serversmtp=value;}
		}
		public ushort Port {
			get {return m_port;}
			set {m_port=value;}
		}
		public ushort Security {
			get {return m_security;}
			set {m_security=value;}
		}
		public ushort Timeout {
			get {return m_timeout;}
			set {m_timeout=value;}
		}


		public String SenderAuto()
		{
			
			// The default is written back into the field, so after the first call Timeout reads
			// 30000 rather than 0.
			if (this.Timeout == 0) m_timeout = 30000;
			
			SecureSocketOptions tsec;
			switch(m_security)
			{
				case 0: tsec = SecureSocketOptions.None; break;
				case 1: tsec = SecureSocketOptions.Auto; break;
				case 2: tsec = SecureSocketOptions.SslOnConnect; break;
				case 3: tsec = SecureSocketOptions.StartTls; break;
				case 4: tsec = SecureSocketOptions.StartTlsWhenAvailable; break;
				default: tsec = SecureSocketOptions.None; break;
			}
			
			MimeMessage email_message = new MimeMessage();
			// The sender string serves as both display name and address, and unlike recipients it
			// is not checked by ValidMail.
			email_message.From.Add(new MailboxAddress(m_sender, m_sender));

			// Addresses are separated by ';'; entries failing ValidMail are dropped without
			// notice, so a message can reach Send with no valid To recipient. A null list counts
			// as empty.
			string[] to_addresses=(m_toaddress ?? "").Split(';');
			foreach(string to_address in to_addresses)
			{
				if (ValidMail(to_address)) email_message.To.Add(new MailboxAddress(to_address, to_address));
			}
				
			string[] cc_addresses= (m_ccaddress ?? "").Split(';');
			foreach(string cc_address in cc_addresses)
			{
				if (ValidMail(cc_address)) email_message.Cc.Add(new MailboxAddress(cc_address, cc_address));
			}
				
			string[] bcc_addresses = (m_cciaddress ?? "").Split(';');
			foreach(string bcc_address in bcc_addresses)
			{
				if (ValidMail(bcc_address)) email_message.Bcc.Add(new MailboxAddress(bcc_address, bcc_address));
			}
				
			email_message.Subject = m_subject;
			BodyBuilder builder = new BodyBuilder();
			
			// File.Exists is false for a null, empty or missing path, so in those cases the
			// message goes out without an attachment and without an error.
			if (File.Exists(m_attachement))
			{
			    builder.Attachments.Add(m_attachement);
			}
			// A non-empty text body wins and the HTML body is then ignored, so the two are never
			// sent together; a null Msgtxt counts as empty.
			if (!String.IsNullOrEmpty(m_msgtxt))
			{
				builder.TextBody = m_msgtxt;
			}
			else
			{
				builder.HtmlBody = m_msghtml;
			}
			email_message.Body = builder.ToMessageBody();
			
			// create and setup the SMTP transport
			using (var client = new SmtpClient ()) {

                // Accept only certificates that validate without errors
                client.ServerCertificateValidationCallback = (s,c,h,e) => e == SslPolicyErrors.None;

                // Don't bother checking certificate revokation.
                client.CheckCertificateRevocation = false;
			    			    
				// Must be set before Connect so that the connection attempt itself is bounded by
				// the timeout.
				client.Timeout = m_timeout;
				
				try
				{
					// Catch clauses run from most to least specific, so socket, SMTP and timeout
					// failures each get their own message before the general Exception clause.
					client.Connect (m_serversmtp, m_port, tsec);
				}
				catch (System.Net.Sockets.SocketException e)
				{
						ErrorMessage = "Erreur de socket durant la connexion:\r\n" + e.Message;
						client.Dispose();
						return ErrorMessage;
				}
				catch (SmtpCommandException e)
				{
						ErrorMessage = "Erreur SMTP durant la connexion :\r\n" + e.Message;
						// The status code is appended after the message so the caller sees the
						// server's reply class.
						ErrorMessage = ErrorMessage + "\r\nStatusCode:\r\n" + e.StatusCode;
						client.Dispose();
						return ErrorMessage;
				}
				catch (TimeoutException)
				{
						ErrorMessage = "Erreur le délai d'attente de la connexion a été dépassé.";
						client.Dispose();
						return ErrorMessage;
				}
				catch (Exception e)
				{
						ErrorMessage = "Erreur de protocole durant la connexion :\r\n" + e.Message;
						client.Dispose();
						return ErrorMessage;
				}
				
				// Disable XOAUTH2
				client.AuthenticationMechanisms.Remove ("XOAUTH2");
	
				// Authentication
				if (!String.IsNullOrEmpty(m_username)) {
					try
					{
						client.Authenticate (m_username, m_password);
					}
					catch (AuthenticationException e)
					{
						ErrorMessage = "Les paramètres d'authentification sont incorrects ou la connexion a été réfusée." + e.Message;
						client.Dispose();
						return ErrorMessage;
					}
					catch (SmtpCommandException e)
					{
						ErrorMessage = "Erreur SMTP durant l'authentification :\r\n" + e.Message;
						ErrorMessage = ErrorMessage + "\r\nStatusCode:\r\n" + e.StatusCode;
						client.Dispose();
						return ErrorMessage;
					}
					catch (SmtpProtocolException e)
					{
						ErrorMessage = "Erreur de protocole durant l'authentification :\r\n" + e.Message;
						client.Dispose();
						return ErrorMessage;
					}
					catch (TimeoutException)
					{
						ErrorMessage = "Erreur le délai d'attente de l'authentification a été dépassé.";
						client.Dispose();
						return ErrorMessage;
					}
					catch (Exception e)
					{
						ErrorMessage = "Erreur durant l'authentification :\r\n" + e.Message;
						client.Dispose();
						return ErrorMessage;
					}
				}

				// Send mail
				try
				{
					// Disconnect(true) ends the session politely before "Sent" is returned; any
					// send or disconnect failure returns the full exception text, including the
					// stack trace.
					client.Send (email_message);
					client.Disconnect (true);
				    return "Sent";
				}
			    catch (Exception e)
				{
				    return e.ToString();
				}

			}
		}

		private bool ValidMail(String mail_address)
		{
			Regex rx = new Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$",RegexOptions.IgnoreCase);
			return rx.IsMatch(mail_address);
		}

	}
}
