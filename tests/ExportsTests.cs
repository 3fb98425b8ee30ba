/*
 * Integration tests that run the exported toolkit against real local processes. The Servers
 * fixture writes the expected body to a temporary folder, starts an HTTPS service stub and
 * tinyproxy, waits until both ports accept connections, and adds the stub certificate to the
 * current user's root store. xUnit creates one Servers instance for the ExportsTests class and
 * disposes it after the class's tests. The tests check status codes, Read, ReadSize and Write, the
 * redirect from the legacy host, and both proxy modes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace ToolkitAuthentication.Tests
{
    /// <summary>
    /// Starts stubs/service.sh on a folder holding file.txt and tinyproxy with stubs/tinyproxy.conf,
    /// and trusts the service's certificate while the tests run.
    /// </summary>
    public class Servers : IDisposable
    {
        public const String Service = "service.current.example.com:18443";
        public const String ProxyName = "127.0.0.1:18888";
        public static readonly Byte[] Body = Encoding.ASCII.GetBytes("file body");
        public readonly String Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Resolved four directories up from the test output folder.
        /// </summary>
        readonly String stubs = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/");
        readonly X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        readonly X509Certificate2 certificate;
        readonly Process service, proxy;

        public Servers()
        {
            File.WriteAllBytes(Path.Combine(Folder, "file.txt"), Body);
            service = Process.Start("bash", new[] { stubs + "service.sh", Folder, "18443" });
            proxy = Process.Start("tinyproxy", new[] { "-d", "-c", stubs + "tinyproxy.conf" });
            // Each port is polled with a throwaway TCP connection. The filter catches the failures
            // at tries 0 to 99 and sleeps 100 ms after each, so the 101st failure escapes after
            // about ten seconds and the constructor fails.
            foreach (Int32 port in new[] { 18443, 18888 })
                for (Int32 tries = 0; ; tries++)
                    try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                    catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            // The certificate is trusted only after both servers answer, so the toolkit's TLS
            // checks against the service stub pass.
            certificate = X509CertificateLoader.LoadCertificateFromFile(stubs + "cert.pem");
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }

        public void Dispose()
        {
            // Dispose undoes setup: it removes the certificate, stops both processes, then deletes
            // the folder and out.txt inside it.
            store.Remove(certificate);
            store.Close();
            service.Kill();
            proxy.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class ExportsTests : IClassFixture<Servers>
    {
        readonly String folder;

        public ExportsTests(Servers servers)
        {
            folder = servers.Folder;
        }

        [Fact]
        public void DirectRequestKeepsBodyForReadAndWrite()
        {
            Exports.GetClass(out IToolkitAuthenticationClass toolkit);
            String path = Path.Combine(folder, "out.txt");
            // A new instance has no body: its size is 0 and Write fails.
            Assert.Equal(0, toolkit.ReadSize());
            Assert.False(toolkit.Write(path));

            Assert.Equal(200, toolkit.GetRequest("/file.txt", "localhost:18443"));
            Assert.Equal(Servers.Body, toolkit.Read());
            Assert.Equal(Servers.Body.Length, toolkit.ReadSize());
            Assert.True(toolkit.Write(path));
            Assert.Equal(Servers.Body, File.ReadAllBytes(path));
            // Write is expected to return false, not throw, when the target directory does not
            // exist.
            Assert.False(toolkit.Write(Path.Combine(folder, "missing", "out.txt")));
            Exports.GetClass(out IToolkitAuthenticationClass other);
            // The body belongs to one instance; a second GetClass call starts empty.
            Assert.Equal(0, other.ReadSize());

            Assert.Equal(404, toolkit.GetRequest("/missing.txt", "localhost:18443"));
            // An unreachable port is expected to yield status 400 rather than an exception.
            Assert.Equal(400, toolkit.GetRequest("/file.txt", "localhost:1"));
        }

        [Fact]
        public void LegacyServiceIsSentToCurrentService()
        {
            Exports.GetClass(out IToolkitAuthenticationClass toolkit);
            // The legacy host name still returns the file, so the request is expected to reach the
            // current service.
            Assert.Equal(200, toolkit.GetRequest("/file.txt", "service.legacy.example.com:18443"));
            Assert.Equal(Servers.Body, toolkit.Read());
        }

        [Fact]
        public void ProxyType2GoesThroughNamedProxyWithCredentials()
        {
            Exports.GetClass(out IToolkitAuthenticationClass toolkit);
            toolkit.SetProxy(Servers.ProxyName, null, null, null, 1, 2, 0, 0);
            // Without credentials the proxy path is expected to fail with 400; the same call with
            // user, password and flag 1 is expected to succeed.
            Assert.Equal(400, toolkit.GetRequest("/file.txt", Servers.Service));

            toolkit.SetProxy(Servers.ProxyName, "user", "password", null, 1, 2, 1, 0);
            Assert.Equal(200, toolkit.GetRequest("/file.txt", Servers.Service));
            Assert.Equal(Servers.Body, toolkit.Read());

            // Another proxyType keeps the client that has already sent a request.
            toolkit.SetProxy(Servers.ProxyName, "user", "password", null, 1, 0, 1, 0);
            Assert.Equal(200, toolkit.GetRequest("/file.txt", Servers.Service));
        }

        [Fact]
        public void ProxyType1GoesThroughDefaultProxyWithCredentials()
        {
            // DefaultWebProxy is process-wide; with a null proxy name, proxy type 1 is expected to
            // use it.
            WebRequest.DefaultWebProxy = new WebProxy("http://" + Servers.ProxyName);
            Exports.GetClass(out IToolkitAuthenticationClass toolkit);
            toolkit.SetProxy(null, "user", "password", null, 1, 1, 1, 0);
            Assert.Equal(200, toolkit.GetRequest("/file.txt", Servers.Service));
        }
    }
}
