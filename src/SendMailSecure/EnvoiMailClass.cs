using System;
using System.Collections.Generic;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace SendMailSecure
{
    public class EnvoiMailClass
    {
        #region Variables
        private string _errorMessage;

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        /// <value>The subject.</value>
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the sender.
        /// </summary>
        /// <value>The sender.</value>
        public string Sender { get; set; }

        /// <summary>
        /// Gets or sets to address.
        /// </summary>
        /// <value>To address.</value>
        public string ToAddress { get; set; }

        /// <summary>
        /// Gets or sets the cc address.
        /// </summary>
        /// <value>The cc address.</value>
        public string CcAddress { get; set; }

        /// <summary>
        /// Gets or sets the CCI address.
        /// </summary>
        /// <value>The CCI address.</value>
        public string CciAddress { get; set; }

        /// <summary>
        /// Gets or sets the msgtxt.
        /// </summary>
        /// <value>The msgtxt.</value>
        public string Msgtxt { get; set; }

        /// <summary>
        /// Gets or sets the msghtml.
        /// </summary>
        /// <value>The msghtml.</value>
        public string Msghtml { get; set; }

        /// <summary>
        /// Gets or sets the attachement.
        /// </summary>
        /// <value>The attachement.</value>
        public string Attachement { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the server SMTP.
        /// </summary>
        /// <value>The server SMTP.</value>
        public string ServerSmtp { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public ushort Port { get; set; }

        /// <summary>
        /// Gets or sets the security.
        /// </summary>
        /// <value>The security.</value>
        public ushort Security { get; set; }
        public ushort Timeout { get; set; }

        # endregion
        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <returns>System.String.</returns>
        public string SenderAuto()
        {
            // Timeout is in milliseconds, and 0 means the 30000 ms default. Because it is a
            // ushort, the longest possible timeout is 65535 ms, about 65 s.
            if (Timeout == 0)
            {
                Timeout = 30000;
            }
            SecureSocketOptions sockopt;
            // Security codes are 0 None, 1 Auto, 2 SslOnConnect, 3 StartTls and 4
            // StartTlsWhenAvailable. Any other value gives an unencrypted connection. The mode
            // must match the port, for example 2 with port 465 or 3 with port 587.
            switch (Security)
            {
                case 0:
                    sockopt = SecureSocketOptions.None;//Aucune connexion securisée
                    break;
                case 1:
                    sockopt = SecureSocketOptions.Auto;//Pas de specification du protocole securise - par défaut tous les protocoles securise disponible
                    break;
                case 2:
                    sockopt = SecureSocketOptions.SslOnConnect;//Connexion securisée dès la connexion au serveur, avant tout envoi de commande.
                    break;
                case 3:
                    sockopt = SecureSocketOptions.StartTls;//Passage en connexion securisée par STARTTLS après la connexion.
                    break;
                case 4:
                    sockopt = SecureSocketOptions.StartTlsWhenAvailable;//STARTTLS si le serveur le propose.
                    break;
                default:
                    sockopt = SecureSocketOptions.None;
                    break;
            }




            //Préparation du message
            MimeMessage message = new MimeMessage();
            //Adresse de l'expéditeur
            message.From.Add(new MailboxAddress(Sender, Sender));
            //Adresse des destinataires
            var splitarray = (ToAddress ?? "").Split(';');
            foreach (string toAddress in splitarray)
            {
                if (ValidMail(toAddress))
                {
                    // The display name is the address itself, because the property holds only bare
                    // addresses.
                    message.To.Add(new MailboxAddress(toAddress, toAddress));
                }
            }
            //Adresses en copie
            var splitArrayCc = (CcAddress ?? "").Split(';');
            foreach (string ccaddress in splitArrayCc)
            {
                if (ValidMail(ccaddress))
                {
                    message.Cc.Add(new MailboxAddress(ccaddress, ccaddress));
                }
            }
            //Adresses CCI
            var splitArrayCci = (CciAddress ?? "").Split(';');
            foreach (string cciaddress in splitArrayCci)
            {
                if (ValidMail(cciaddress))
                {
                    message.Bcc.Add(new MailboxAddress(cciaddress, cciaddress));
                }
            }
            //Sujet du message
            message.Subject = Subject;
            BodyBuilder bodybuilder = new BodyBuilder();
            // File.Exists is false for a null, empty or missing path, so a bad Attachement is
            // skipped without any error and the mail goes out without it.
            if (System.IO.File.Exists(Attachement))
            {
                //Chemin absolu fichier attachement
                bodybuilder.Attachments.Add(Attachement);
            }
            //Corps du message
            if (!String.IsNullOrEmpty(Msgtxt))
            {
                bodybuilder.TextBody = Msgtxt;
            }
            else
            {
                bodybuilder.HtmlBody = Msghtml;
            }
            //Envoi du message
            message.Body = bodybuilder.ToMessageBody();
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                client.CheckCertificateRevocation = false;
                client.Timeout = Timeout;
                try
                {
                    // The catch blocks run from the most specific to the general Exception. A new
                    // specific catch must go above the general one, or it will never be reached.
                    client.Connect(ServerSmtp, Port, sockopt);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    _errorMessage = "Erreur de socket durant la connexion :" + Environment.NewLine + ex.Message;
                    client.Dispose();
                    return _errorMessage;
                }
                catch (SmtpCommandException com)
                {
                    _errorMessage = "Erreur SMTP durant la connexion :" + Environment.NewLine + com.Message + String.Format("{0}StatusCode:{0}{1}", Environment.NewLine, com.StatusCode);
                    client.Dispose();
                    return _errorMessage;
                }
                catch (TimeoutException)
                {
                    _errorMessage = "Erreur le délai d'attente de la connexion a été dépassé.";
                    client.Dispose();
                    return _errorMessage;
                }
                catch (Exception ex)
                {
                    _errorMessage = "Erreur de protocole durant la connexion :" + Environment.NewLine + ex.Message;
                    client.Dispose();
                    return _errorMessage;
                }
                // If the server advertises XOAUTH2, MailKit may pick it and send Password as an
                // OAuth token. Removing it limits Authenticate to password mechanisms such as
                // PLAIN or LOGIN. This must run after Connect, which fills the mechanism list, and
                // before Authenticate.
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                // Login is attempted only when Username is non-empty. An empty or null Username sends
                // without authentication, and the server may then refuse the recipients during
                // Send.
                if (!String.IsNullOrEmpty(Username))
                {
                    try
                    {
                        client.Authenticate(Username, Password);
                    }
                    catch (AuthenticationException ex)
                    {
                        _errorMessage = "Les paramètres d'authentification sont incorrects ou la connexion a été réfusée." + Environment.NewLine + ex.Message;
                        client.Dispose();
                        return _errorMessage;
                    }
                    catch (SmtpCommandException com)
                    {
                        _errorMessage = "Erreur SMTP durant l'authentification :" + Environment.NewLine + com.Message + String.Format("{0}StatusCode:{0}{1}", Environment.NewLine, com.StatusCode);
                        client.Dispose();
                        return _errorMessage;
                    }
                    catch (SmtpProtocolException ex)
                    {
                        _errorMessage = "Erreur de protocole durant l'authentification :" + Environment.NewLine + ex.Message;
                        client.Dispose();
                        return _errorMessage;
                    }
                    catch (TimeoutException)
                    {
                        _errorMessage = "Erreur le délai d'attente de l'authentification a été dépassé.";
                        client.Dispose();
                        return _errorMessage;
                    }
                    catch (Exception ex)
                    {
                        _errorMessage = "Erreur durant l'authentification :" + Environment.NewLine + ex.Message;
                        client.Dispose();
                        return _errorMessage;
                    }
                }
                try
                {
                    // Send failures, such as recipients rejected or an empty recipient list, come
                    // back as the full exception text including the stack trace, not as a French
                    // message. Callers should test for the exact "Sent" value. Disconnect(true)
                    // sends QUIT before the socket closes.
                    client.Send(message);
                    client.Disconnect(true);
                    return "Sent";
                }
                catch (Exception objErreur)
                {
                    return objErreur.ToString();
                }
            }
        }


        #region Fonction de support 

        /// <summary>
        /// Teste si l'adresse email est correcte.
        /// </summary>
        private static bool ValidMail(string mailAddress)
        {
            // Vérifie que {chaine}@{chaine}.{chaine de 2 à 4 caractères} 
            System.Text.RegularExpressions.Regex regCrunch = new System.Text.RegularExpressions.Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$",
              System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return regCrunch.IsMatch(mailAddress);
        }
        #endregion
    }
}
