/*
 * Sends real mail over SMTP on the loopback interface with both EnvoiMailClass types and checks
 * what an in-process SmtpServer receives. Each test starts its own Server on a fresh port and runs
 * once per kind through xUnit theories. It then checks the "Sent" or error string from SenderAuto,
 * along with the envelope recipients and the MimeKit message stored in Received. Server options
 * switch on required login, or TLS from the first byte with a self-signed certificate, so the
 * tests can reach the authentication and connection error paths.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

public class MailTests
{
    // A real SMTP server on 127.0.0.1 that keeps each message it receives with its envelope recipients; it runs
    // until the test run ends, since SmtpServer disposes each IDisposable service that it is handed after one use.
    sealed class Server : MessageStore
    {
        /// <summary>
        /// Server sessions may run at the same time, so SaveAsync adds entries under lock
        /// (Received).
        /// </summary>
        public readonly List<(string[] Recipients, MimeMessage Message)> Received = new();
        /// <summary>
        /// Field initializers run before the constructor body, so the endpoint below already has
        /// this port.
        /// </summary>
        public readonly int Port = FreePort();

        public Server(bool login = false, X509Certificate2? certificate = null)
        {
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e =>
            {
                e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port));
                // Login is required but allowed without TLS, so a plain connection can still
                // authenticate.
                if (login) e.AuthenticationRequired(true).AllowUnsecureAuthentication(true);
                if (certificate != null) e.IsSecure(true).Certificate(certificate);
            }).Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            // The cast registers this instance as the IMessageStore service, so SmtpServer calls
            // SaveAsync for each message.
            services.Add((IMessageStore)this);
            // Only the pair user / secret passes. LoginUsesUsernameAndPassword depends on this.
            services.Add(new DelegatingUserAuthenticator((user, password) => user == "user" && password == "secret"));
            // The StartAsync task is discarded, so the constructor returns at once while the
            // server listens in the background.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The sequence may span several segments; ToArray copies it into one array that
            // MimeKit parses as the raw message.
            var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
            // Recipients come from the SMTP envelope, not the headers, so Bcc addresses can be
            // checked even though no Bcc header is sent.
            lock (Received) Received.Add((transaction.To.Select(m => m.AsAddress()).ToArray(), message));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused port. The listener is stopped so the caller can
    /// bind that port, or, in the connection test, so that nothing listens there.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Each case runs against both classes: their properties carry the same values under the names each one uses.
    static string Send(string kind, int port, ushort security = 0, string? to = "to@example.com", string? cc = "",
        string? bcc = "", string? text = "Hello", string html = "", string attachment = "", string? user = "", string password = "")
    {
        // Defaults give a plain send to one recipient with no login. Null arguments pass through
        // unchanged, so tests can cover unset properties.
        if (kind == "SendEmail")
            return new SendEmail.EnvoiMailClass
            {
                Serversmtp = "127.0.0.1", Port = (ushort)port, Security = security, Sender = "from@example.com",
                Toaddress = to, Ccaddress = cc, Cciaddress = bcc, Subject = "Subject", Msgtxt = text, Msghtml = html,
                Attachement = attachment, Username = user, Password = password,
            }.SenderAuto();
        return new SendMailSecure.EnvoiMailClass
        {
            ServerSmtp = "127.0.0.1", Port = (ushort)port, Security = security, Sender = "from@example.com",
            ToAddress = to, CcAddress = cc, CciAddress = bcc, Subject = "Subject", Msgtxt = text, Msghtml = html,
            Attachement = attachment, Username = user, Password = password,
        }.SenderAuto();
    }

    [Theory, InlineData("SendEmail"), InlineData("SendMailSecure")]
    public void SendDeliversToEveryValidRecipient(string kind)
    {
        var server = new Server();
        var attachment = Path.Combine(Path.GetTempPath(), $"{kind}-{Guid.NewGuid():N}.txt");
        File.WriteAllText(attachment, "attached");

        // The middle entry is not an address. The assertions below expect it to be dropped and the
        // other four recipients delivered in a single message.
        var result = Send(kind, server.Port, to: "a@example.com;not an address;b@example.org", cc: "c@example.com",
            bcc: "d@example.net", text: "Plain text", attachment: attachment);

        Assert.Equal("Sent", result);
        var (recipients, message) = Assert.Single(server.Received);
        // Order() sorts the recipients, so the order of the RCPT commands does not affect the
        // test.
        Assert.Equal(new[] { "a@example.com", "b@example.org", "c@example.com", "d@example.net" }, recipients.Order());
        Assert.Equal("Subject", message.Subject);
        Assert.False(message.Headers.Contains(HeaderId.Bcc));
        Assert.Equal("Plain text", message.TextBody?.Trim());
        Assert.Equal(Path.GetFileName(attachment), Assert.Single(message.Attachments).ContentDisposition?.FileName);
    }

    [Theory, InlineData("SendEmail"), InlineData("SendMailSecure")]
    public void EmptyTextSendsTheHtmlBody(string kind)
    {
        var server = new Server();

        // With an empty text body, the HTML must be the only body, so TextBody is expected to be
        // null.
        Assert.Equal("Sent", Send(kind, server.Port, text: "", html: "<p>Hello</p>"));
        var (_, message) = Assert.Single(server.Received);
        Assert.Equal("<p>Hello</p>", message.HtmlBody?.Trim());
        Assert.Null(message.TextBody);
    }

    [Theory, InlineData("SendEmail"), InlineData("SendMailSecure")]
    public void UnsetAddressesTextAndUsernameAreLeftOut(string kind)
    {
        var server = new Server();

        // Two sends go to one server: the first has only a To address and the second only a Bcc
        // address.
        Assert.Equal("Sent", Send(kind, server.Port, to: "a@example.com", cc: null, bcc: null, text: null,
            html: "<p>Hello</p>", user: null));
        Assert.Equal("Sent", Send(kind, server.Port, to: null, bcc: "b@example.com", text: null, html: "<p>Hello</p>"));
        // Each stored message must carry exactly one envelope recipient, in send order.
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, server.Received.Select(r => Assert.Single(r.Recipients)));
        Assert.All(server.Received, r => Assert.Equal("<p>Hello</p>", r.Message.HtmlBody?.Trim()));
    }

    [Theory, InlineData("SendEmail"), InlineData("SendMailSecure")]
    public void LoginUsesUsernameAndPassword(string kind)
    {
        var server = new Server(login: true);

        Assert.Equal("Sent", Send(kind, server.Port, user: "user", password: "secret"));
        // A wrong password gives back an error string rather than an exception and stores nothing,
        // so Received holds only the first send.
        Assert.StartsWith("Les paramètres d'authentification sont incorrects",
            Send(kind, server.Port, user: "user", password: "wrong"));
        Assert.Single(server.Received);
    }

    [Theory, InlineData("SendEmail"), InlineData("SendMailSecure")]
    public void ConnectionErrorsGiveFrenchMessages(string kind)
    {
        // FreePort gives a port with no listener, so the connection attempt fails.
        Assert.StartsWith("Erreur de socket durant la connexion", Send(kind, FreePort()));

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day before now until a day after, so its validity period
        // is not what makes the connection fail.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var server = new Server(certificate: certificate);

        // This server's endpoint is secure from the first byte. With security 2, the send is
        // expected to end in a protocol error and store nothing.
        Assert.StartsWith("Erreur de protocole durant la connexion", Send(kind, server.Port, security: 2));
        Assert.Empty(server.Received);
    }
}
