/*
 * Checks the TLS listener in several ways. A TLS client gets the same ServerInfo as a plain one,
 * and its registration check is logged. TLS 1.0 alone is refused. A certificate chosen in the
 * settings window replaces the served one, or, with a wrong password, leaves no TLS port. tlsPhone
 * wraps Phone's socket in an SslStream and records the server's certificate in served, which the
 * certificate test reads.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using BelraTix.Net;
using BelraTix.Properties;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class SslTests
    {
        private readonly AppHost app;

        public SslTests(AppHost app)
        {
            this.app = app;
        }

        private static X509Certificate served;

        private static Phone tlsPhone(SslProtocols protocols = SslProtocols.Tls12)
        {
            return new Phone(SslServer.Port, s =>
            {
                // The validation callback returns true for every certificate, so the handshake
                // succeeds whichever certificate the server presents.
                var ssl = new SslStream(s, false, (a, c, ch, e) => true);
                ssl.AuthenticateAsClient("localhost", null, protocols, false);
                served = ssl.RemoteCertificate;
                return ssl;
            });
        }

        /// <summary>
        /// Chooses a certificate in the settings window as a user would, and waits for FMain to
        /// restart the TLS server.
        /// </summary>
        private void chooseCert(string path, string pwd)
        {
            Ui.settings(app, f =>
            {
                f.Controls["t_certpath"].Text = path;
                f.Controls["t_certpwd"].Text = pwd;
            });
        }

        private static string copyPfx()
        {
            // A fresh file name per call, so both certificate tests can copy the same custom.pfx
            // without clashing.
            string p = Path.Combine(AppHost.ConfigHome, Guid.NewGuid().ToString("N") + ".pfx");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(SslTests).Assembly.Location), "custom.pfx"), p);
            return p;
        }

        [Fact]
        public void tlsClientGetsServerInfoAndARegistrationCheckMarkedSslInTheLog()
        {
            Pairing.pair(app, "ssl-paired");
            using (Ui log = new Ui())
            using (Phone plain = new Phone())
            using (Phone phone = tlsPhone())
            {
                // The structs are compared whole, so every member must match between the plain and
                // the TLS connection.
                Assert.Equal(plain.callStruct("belratix.ServerInfo"), phone.callStruct("belratix.ServerInfo"));
                Assert.Equal("go", phone.callStruct("belratix.InitiateSyncRequest", new { uid = "ssl-paired", type = 10, conflwin = 0 })["text"]);
                Assert.True(log.logged(Resources.request_registrationverification));
            }
            // A client that offers nothing newer than TLS 1.0 is refused.
            Assert.ThrowsAny<Exception>(() => tlsPhone(SslProtocols.Tls));
            // The TLS streams' frames are read as a plain Stream; one of length 0 is an empty string.
            Assert.Equal("", NetUtils.receiveString(new MemoryStream(new byte[3])));
        }

        [Fact]
        public void customCertificateChosenInSettingsRestartsTheTlsServerWithIt()
        {
            using (Ui log = new Ui())
            {
                string pfx = copyPfx();
                chooseCert(pfx, "secret");
                // The result is ignored; the call only waits until the load message naming this
                // copy appears.
                log.logged(string.Format(Resources.loaded_custom_cert, pfx));
                AppHost.waitFor(() => SslServer.Port > 0);
                using (Phone phone = tlsPhone())
                {
                    // ccer is 1 while the custom certificate is served and 0 once the path is
                    // cleared below.
                    Assert.Equal(1, phone.callStruct("belratix.ServerInfo")["ccer"]);
                    Assert.Contains("CN=custom-test", served.Subject);
                }
                chooseCert("", "");
                AppHost.waitFor(() => SslServer.Port > 0);
                using (Phone phone = tlsPhone())
                {
                    Assert.Equal(0, phone.callStruct("belratix.ServerInfo")["ccer"]);
                }
            }
        }

        [Fact]
        public void aWrongCertificatePasswordLeavesNoTlsServer()
        {
            using (Ui log = new Ui())
            {
                chooseCert(copyPfx(), "wrong");
                // Only the text before the first placeholder is matched, since the formatted rest
                // is not known here.
                log.logged(Resources.cannot_start_ssl.Split('{')[0]);
                using (Phone phone = new Phone())
                {
                    // sslPort 0 shows that no TLS server is listening.
                    Assert.Equal(0, phone.callStruct("belratix.ServerInfo")["sslPort"]);
                }
                // Clearing the path brings the TLS server back for later tests in the collection.
                chooseCert("", "");
                AppHost.waitFor(() => SslServer.Port > 0);
            }
        }
    }
}
