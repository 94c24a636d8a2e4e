// Stand-in for the CALVEVIA licence server, which is not reachable from here. It speaks HTTPS on
// 127.0.0.1 with a self-signed certificate made at start and answers every request with a refusal,
// {"ok":true,"found":false}: it never issues a signed status, so it can never let a licence in.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private const string Refusal = "{\"ok\":true,\"found\":false}";

        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new();

        /// <summary>The server's certificate (with its private key); a client has to trust it.</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>The URL to put in online-license-server.json.</summary>
        public string Endpoint { get; }

        private LicenseServerStandIn(int port)
        {
            Certificate = CreateCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Endpoint = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/license";
            _ = AcceptLoopAsync();
        }

        /// <summary>Starts listening on 127.0.0.1; port 0 picks a free one.</summary>
        public static LicenseServerStandIn Start(int port) => new(port);

        private static X509Certificate2 CreateCertificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            // A round trip through PFX gives a key that SslStream can use on Windows as well.
            return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        }

        private async Task AcceptLoopAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stop.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }
                _ = AnswerAsync(client);
            }
        }

        private async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using var ssl = new SslStream(client.GetStream());
                    await ssl.AuthenticateAsServerAsync(Certificate);
                    // The request itself does not matter: the headers are read to their end and
                    // the answer is always the same refusal.
                    var buffer = new byte[8192];
                    var received = new StringBuilder();
                    while (!received.ToString().Contains("\r\n\r\n"))
                    {
                        var read = await ssl.ReadAsync(buffer, stop.Token);
                        if (read == 0) return;
                        received.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }

                    var body = Encoding.UTF8.GetBytes(Refusal);
                    var head = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
                        $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await ssl.WriteAsync(head, stop.Token);
                    await ssl.WriteAsync(body, stop.Token);
                    await ssl.FlushAsync(stop.Token);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
                                               System.Security.Authentication.AuthenticationException)
                {
                }
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
            Certificate.Dispose();
        }
    }
}
