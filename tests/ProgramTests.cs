/*
 * Each test starts an SMTP server on loopback at this instance's port and builds a pipe-separated
 * argument of key:value fields with Config and B. It then launches the program through Run under a
 * fresh temporary HOME, so registry values, trusted certificates and logs from one run never reach
 * another. The server hands received mails and logins to Store and Authenticator, which append
 * them to m_mails and m_logins for the test to inspect after the process exits. StartServer must
 * come before Run, and Dispose cancels the server's token; xUnit builds a new instance per test,
 * so each test has its own port and lists.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

// Runs the program as its caller does, one mono process per call, against an in-process SMTP
// server, and checks the exit code and what the server received.
namespace NGMailDelivery.Tests
{
    public class ProgramTests : IDisposable
    {
        // The build copies the program beside the tests.
        static readonly string m_exePath = Path.Combine(AppContext.BaseDirectory, "NGMailDelivery.exe");

        // Each received mail as "From <sender> To <recipients>" followed by its raw text.
        readonly List<string> m_mails = new List<string>();
        /// <summary>
        /// One "user:password" entry per AUTH the server saw; the Authenticator accepts every
        /// login, so this records attempts rather than checks them.
        /// </summary>
        readonly List<string> m_logins = new List<string>();
        /// <summary>
        /// StartAsync in StartServer runs until this is cancelled in Dispose.
        /// </summary>
        readonly CancellationTokenSource m_stop = new CancellationTokenSource();
        /// <summary>
        /// Picked once per instance; StartServer binds it and Config hands it to the program.
        /// </summary>
        readonly int m_port = FreePort();

        public void Dispose()
        {
            m_stop.Cancel();
        }

        [Fact]
        public void DeliversToValidRecipientsWithAttachments()
        {
            StartServer();
            // Each file sits in its own temp directory, and the assertions expect only the bare
            // name in the attachment headers.
            string a = NewFile("a.txt"), b = NewFile("b.txt");
            // The invalid middle recipient is skipped instead of failing the run, as the envelope
            // line below lists only the two valid addresses. Both paths are joined by '|' inside
            // one base64 value, so they can't clash with the field separator.
            string cfg = Config("a@example.com;not an address;b@example.com") + "|subject:" + B("Daily report")
                + "|body:" + B("See attached.") + "|attachments:" + B(a + "|" + b);

            Assert.Equal(0, Run(NewHome(), cfg));
            string mail = Assert.Single(m_mails);
            Assert.StartsWith("From reports@example.com To a@example.com,b@example.com\n", mail);
            Assert.Contains("Subject: Daily report", mail);
            Assert.Contains("See attached.", mail);
            Assert.Contains("filename=a.txt", mail);
            Assert.Contains("filename=b.txt", mail);
        }

        [Fact]
        public void LogsInOnlyWithUserAndPassword()
        {
            // Authentication is required, so a run that does not log in cannot deliver.
            StartServer(true);

            Assert.Equal(0, Run(NewHome(), Config() + "|user:" + B("reporter") + "|pwd:" + B("s3cret")));
            Assert.Equal("reporter:s3cret", Assert.Single(m_logins));
            Assert.Single(m_mails);

            // A user without pwd makes the program exit 1 before logging in or sending, so both
            // counts stay at one.
            Assert.Equal(1, Run(NewHome(), Config() + "|user:" + B("reporter")));
            Assert.Single(m_logins);
            Assert.Single(m_mails);
        }

        [Fact]
        public void StartTlsAcceptsOnlyTrustedCertificate()
        {
            using RSA key = RSA.Create(2048);
            // Self-signed certificate for CN=localhost, valid from a day before to a day after
            // now, matching the "localhost" server name that Config passes.
            CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            StartServer(false, cert);
            string trusted = NewHome();
            File.WriteAllText(Path.Combine(trusted, "cert.pem"), cert.ExportCertificatePem());
            // With HOME pointed at this directory, cert-sync adds the certificate to the user
            // trust store under it, which only runs given this same HOME will see.
            Process sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user cert.pem")
                { WorkingDirectory = trusted, Environment = { ["HOME"] = trusted } });
            sync.WaitForExit();

            Assert.Equal(0, Run(trusted, Config() + "|usessl:yes"));
            Assert.Single(m_mails);

            // A fresh HOME does not trust the certificate, so the TLS handshake fails, the program
            // exits 1, and no second mail arrives.
            Assert.Equal(1, Run(NewHome(), Config() + "|usessl:yes"));
            Assert.Single(m_mails);
        }

        [Fact]
        public void RefusesBadCallsWithoutSending()
        {
            StartServer();
            // No arguments at all, and a valid config followed by a stray second argument.
            List<string[]> calls = new List<string[]> { new string[0], new[] { Config(), "x" } };
            // Config() holds exactly server, port, sender and recipients: leave out each in turn.
            for (int i = 0; i < 4; i++)
                calls.Add(new[] { string.Join("|", Config().Split('|').Where((f, j) => j != i)) });
            // A non-numeric port.
            calls.Add(new[] { Config().Replace("port:" + m_port, "port:smtp") });
            // The server value in plain text instead of B-encoded.
            calls.Add(new[] { Config().Replace(B("localhost"), "localhost") });

            foreach (string[] args in calls)
                Assert.Equal(1, Run(NewHome(), args));
            Assert.Empty(m_mails);
            // This valid run shows the server was listening, so the refusals above came from the
            // program itself.
            Assert.Equal(0, Run(NewHome(), Config()));
        }

        [Fact]
        public void ReportsFailedDeliveryWithoutSending()
        {
            StartServer();

            // A missing attachment file, no valid recipient, and a port where nothing listens all
            // end in exit 1 before any mail reaches the server.
            Assert.Equal(1, Run(NewHome(), Config() + "|attachments:" + B("/nonexistent/report.pdf")));
            Assert.Equal(1, Run(NewHome(), Config("not an address;neither")));
            // FreePort closes its listener again, so this port is normally unbound.
            Assert.Equal(1, Run(NewHome(), Config().Replace("port:" + m_port, "port:" + FreePort())));
            Assert.Empty(m_mails);
        }

        [Fact]
        public void LogsEachStepOnlyWhenSwitchedOn()
        {
            StartServer();
            string home = NewHome();
            string log = Path.Combine(home, "BarracudaNGReportCreator/maildelivery.log");
            Assert.Equal(0, Run(home, Config()));
            Assert.False(File.Exists(log));

            // Turns logging on through Mono's per-user registry store under HOME, with the key
            // path lowercased and its backslashes turned into directory separators.
            WriteValue(Path.Combine(home, ".mono/registry/CurrentUser",
                @"Software\Barracuda\ReportCreator\config".ToLowerInvariant().Replace('\\', '/')), "Logging", "1");
            // Captured before the runs; the stamp check accepts this hour or the current one, so a
            // run that crosses an hour boundary still passes.
            string hour = DateTime.Now.ToString("yyyy-MM-dd HH");
            // The first logged run's result is not checked; it only leaves a log for the second
            // run to replace.
            Run(home, Config("a@example.com;not an address"));
            Assert.Equal(0, Run(home, Config("a@example.com;not an address")));

            // Each run starts a fresh log, stamped on the 24-hour clock.
            string text = File.ReadAllText(log);
            // The first 13 characters cover the date and the two-digit hour, so a 12-hour stamp
            // would fail outside the morning.
            Assert.Contains(text.Substring(0, 13), new[] { hour, DateTime.Now.ToString("yyyy-MM-dd HH") });
            Assert.Contains("Skipping invalid recipient address 'not an address'", text);
            // Split gives one piece more than the number of matches, and Skip(1) leaves one per
            // match, so exactly one means the second run overwrote the log rather than appending.
            Assert.Single(text.Split("Program exited normally.").Skip(1));
        }

        [Fact]
        public void TakesContentTypeFromClassesRoot()
        {
            StartServer();
            string home = NewHome();
            // Written under the "machine" directory that Run sets as MONO_REGISTRY_PATH.
            WriteValue(Path.Combine(home, "machine/ClassesRoot/.pdf"), "Content Type", "application/pdf");
            // ".xyz" has no entry, so that attachment falls back to application/octet-stream.
            string cfg = Config() + "|attachments:" + B(NewFile("a.pdf") + "|" + NewFile("b.xyz"));

            Assert.Equal(0, Run(home, cfg));
            Assert.Contains("application/pdf; name=a.pdf", m_mails[0]);
            Assert.Contains("application/octet-stream; name=b.xyz", m_mails[0]);
        }

        [Fact]
        public void RepeatedKeyKeepsLastValidValue()
        {
            StartServer();
            // Both subjects carry the prefix, so the last one wins; the second body lacks it, so
            // "kept" stays.
            string cfg = Config() + "|subject:" + B("first") + "|subject:" + B("second")
                + "|body:" + B("kept") + "|body:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("unmarked"));

            Assert.Equal(0, Run(NewHome(), cfg));
            Assert.Contains("Subject: second", m_mails[0]);
            Assert.Contains("kept", m_mails[0]);
        }

        #region HELPERS
        static string B(string value)
        {
            // The program reads each value as base64 of this prefix plus UTF-8 text; a value
            // without the prefix is passed over.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes("(-_-)" + value));
        }

        /// <summary>
        /// Exactly four fields in a fixed order, which RefusesBadCallsWithoutSending counts on; the
        /// port stays a plain number.
        /// </summary>
        string Config(string recipients = "a@example.com")
        {
            return "server:" + B("localhost") + "|port:" + m_port + "|sender:" + B("reports@example.com")
                + "|recipients:" + B(recipients);
        }

        static string NewHome()
        {
            // A new uniquely named directory per call; nothing here deletes it.
            return Directory.CreateTempSubdirectory("ngmail").FullName;
        }

        static string NewFile(string name)
        {
            string path = Path.Combine(NewHome(), name);
            File.WriteAllText(path, "report " + name);
            return path;
        }

        static void WriteValue(string keyDir, string name, string value)
        {
            Directory.CreateDirectory(keyDir);
            // A Mono registry values.xml holding one string value.
            File.WriteAllText(Path.Combine(keyDir, "values.xml"),
                "<values>\n<value name=\"" + name + "\"\ntype=\"string\">" + value + "</value>\n</values>\n");
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and released for the
            // server or for an unanswered connection.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The machine hives (ClassesRoot) are read from "machine" under that run's HOME.
        static int Run(string home, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.ArgumentList.Add(m_exePath);
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            psi.Environment["HOME"] = home;
            // "all" makes Mono match file paths case-insensitively and accept backslashes.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine");
            using Process process = Process.Start(psi);
            // No timeout; a hung program blocks the test.
            process.WaitForExit();
            return process.ExitCode;
        }

        void StartServer(bool authenticationRequired = false, X509Certificate2 cert = null)
        {
            ISmtpServerOptions options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(e =>
                {
                    e.Endpoint(new IPEndPoint(IPAddress.Loopback, m_port));
                    // Unsecure authentication allows AUTH over the plain connection used by
                    // LogsInOnlyWithUserAndPassword.
                    e.AuthenticationRequired(authenticationRequired).AllowUnsecureAuthentication();
                    // None leaves the TLS versions to OpenSSL's settings (openssl.cnf), which
                    // let Mono's client in.
                    if (cert != null)
                        e.Certificate(cert).SupportedSslProtocols(SslProtocols.None);
                })
                .Build();
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Store { Mails = m_mails });
            services.Add(new Authenticator { Logins = m_logins });
            // Not awaited: the server runs in the background until m_stop is cancelled.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(m_stop.Token);
        }

        class Store : MessageStore
        {
            public List<string> Mails;

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
                ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // The server calls SaveAsync on its own threads while the test thread may read the
                // list.
                lock (Mails)
                    Mails.Add("From " + transaction.From.AsAddress() + " To "
                        + string.Join(",", transaction.To.Select(t => t.AsAddress())) + "\n"
                        + Encoding.UTF8.GetString(buffer.ToArray()));
                // Ok tells the program that delivery succeeded.
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        class Authenticator : UserAuthenticator
        {
            public List<string> Logins;

            public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password,
                CancellationToken token)
            {
                lock (Logins)
                    Logins.Add(user + ":" + password);
                // Accepts any credentials, so the login test depends only on what the program
                // sends.
                return Task.FromResult(true);
            }
        }
        #endregion
    }
}
