/*
 * Tests run Main's certificate listing, JSON description and PFX export against real Mono
 * certificate stores, with no mocks. Each test calls Import, which uses Run to shell out to
 * openssl to make a self-signed certificate and then to certmgr to store it. The test then checks
 * what Main returns, matching certificates by serial number. The static constructor points the
 * CurrentUser store at a temporary Dir once per run. Each instance records the LocalMachine
 * store's files when it is built, so Dispose deletes only files added since and empties Dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;
using Main = CertificateStoreCSharp.Main;

namespace CertificateStore.Tests
{
    /// <summary>
    /// Makes certificates with openssl and puts them into Mono's stores with certmgr. The run's
    /// CurrentUser store lives in its own folder; what a test put there, or into LocalMachine, goes
    /// again when the test ends.
    /// </summary>
    public class CertificateTests : IDisposable
    {
        /// <summary>
        /// Folder of LocalMachine store files; it is listed before and after a test to undo that
        /// test's LocalMachine imports.
        /// </summary>
        const string MachineStore = "/usr/share/.mono";
        /// <summary>
        /// The Guid gives each run its own folder, so runs never share a CurrentUser store.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "certstore-tests-" + Guid.NewGuid());
        /// <summary>
        /// xUnit builds a new instance for every test, so this records the files that exist before
        /// that test.
        /// </summary>
        readonly string[] _machineFiles = MachineFiles();

        static CertificateTests()
        {
            // Mono reads the CurrentUser store's path once, when the first store is opened.
            Directory.CreateDirectory(Dir);
            // This is set in the static constructor because it has to happen before any store is
            // opened.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            // Import writes its key and certificate files into Dir, so the folder must exist again
            // for the next test.
            Directory.CreateDirectory(Dir);
            // Paths are compared in full, so files that were there before the test stay.
            foreach (string file in MachineFiles().Except(_machineFiles)) File.Delete(file);
        }

        static string[] MachineFiles()
        {
            // A missing folder gives an empty array, so the comparison in Dispose still works
            // before any LocalMachine import.
            return Directory.Exists(MachineStore) ? Directory.GetFiles(MachineStore, "*", SearchOption.AllDirectories) : new string[0];
        }

        static void Run(string command, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Stdout is read to the end before waiting, so a full pipe cannot stall the child
            // process.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit from openssl or certmgr fails the test.
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// Makes a self-signed certificate and puts it into My of each store named ("-c" CurrentUser,
        /// "-c -m" LocalMachine; CurrentUser when none is), with its key unless told not to.
        /// </summary>
        static X509Certificate2 Import(string subject, string usage = "clientAuth", bool withKey = true, params string[] stores)
        {
            // Base path for the .key, .crt and .pfx files of this certificate.
            string name = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            // A null usage leaves the extension out, which gives a certificate with no extended
            // key usage at all.
            string extension = usage == null ? "" : " -addext extendedKeyUsage=" + usage;
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"{subject}\"{extension} -keyout {name}.key -out {name}.crt");
            // The export password "pw" must match the "-p pw" that certmgr is given below.
            Run("openssl", $"pkcs12 -export -in {name}.crt -inkey {name}.key -out {name}.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // Loaded from the .crt file, so this object has no key; callers use only its serial
            // number and thumbprint.
            var certificate = new X509Certificate2(name + ".crt");
            foreach (string store in stores.Length == 0 ? new[] { "-c" } : stores)
            {
                Run("certmgr", $"-add {store} My {name}.crt");
                // Without a key, only the certificate is added to the store.
                if (!withKey) continue;
                Run("certmgr", $"-importKey {store} -p pw My {name}.pfx");
                // Mono cannot read back some of the keys that certmgr stores (a few in a hundred,
                // always the same ones): make another certificate then.
                if (!KeyFound(certificate, store.Contains("-m") ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                    return Import(subject, usage, withKey, stores);
            }
            return certificate;
        }

        static bool KeyFound(X509Certificate2 certificate, StoreLocation location)
        {
            var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so these untrusted self-signed certificates are still found.
            bool found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Cast<X509Certificate2>().Any(c => c.HasPrivateKey);
            store.Close();
            return found;
        }

        static string[] ListedSerials()
        {
            // Each import makes a new serial number, so serials identify a test's certificates.
            return Main.GetCertificates().Cast<X509Certificate2>().Select(c => c.SerialNumber).ToArray();
        }

        [Fact]
        public void ListsAClientCertificateWithItsKey()
        {
            var certificate = Import("/CN=Alice");

            Assert.Contains(certificate.SerialNumber, ListedSerials());
        }

        [Fact]
        public void ListingFollowsKeyUsageAndIssuerRules()
        {
            var withoutKey = Import("/CN=No Key", withKey: false);
            var serverOnly = Import("/CN=Server", "serverAuth");
            var clientAfterServer = Import("/CN=Both", "serverAuth,clientAuth");
            var smartCardAfterMail = Import("/CN=Smart Card", "emailProtection,1.3.6.1.4.1.311.20.2.2");
            var noUsage = Import("/CN=No Usage", null);
            // The certificate is self-signed, so its issuer equals its subject, and this subject
            // gives an issuer with no CN.
            var issuerWithoutCn = Import("/O=No Common Name");

            string[] listed = ListedSerials();

            Assert.DoesNotContain(withoutKey.SerialNumber, listed);
            Assert.DoesNotContain(serverOnly.SerialNumber, listed);
            Assert.Contains(clientAfterServer.SerialNumber, listed);
            Assert.Contains(smartCardAfterMail.SerialNumber, listed);
            Assert.Contains(noUsage.SerialNumber, listed);
            // The test expects six results: no key, serverAuth only and an issuer without CN are
            // left out; clientAuth after serverAuth, a usage after emailProtection and no usage at
            // all are listed.
            Assert.DoesNotContain(issuerWithoutCn.SerialNumber, listed);
        }

        [Fact]
        public void ReadsBothStoresAndListsACertificateInBothOnce()
        {
            var inBoth = Import("/CN=Both Stores", "clientAuth", true, "-c", "-c -m");
            var machineOnly = Import("/CN=Machine", "clientAuth", true, "-c -m");

            string[] listed = ListedSerials();

            // This passes only if exactly one listed serial equals this one, so a certificate
            // found in both stores must be listed once.
            Assert.Single(listed, inBoth.SerialNumber);
            Assert.Contains(machineOnly.SerialNumber, listed);
        }

        [Fact]
        public void JsonDescribesEachListedCertificate()
        {
            var certificate = Import("/CN=Json Client");

            // Single throws unless the serial number appears exactly once in the JSON.
            JToken info = JArray.Parse(Main.GetValidCertificatesJson()).Single(i => (string)i["SerialNumber"] == certificate.SerialNumber);

            Assert.Equal("Json Client", (string)info["CommonName"]);
            Assert.Equal(certificate.Issuer, (string)info["Issuer"]);
            Assert.Equal(certificate.NotBefore, (DateTime)info["NotBefore"]);
            Assert.Equal(certificate.NotAfter, (DateTime)info["NotAfter"]);
            Assert.True((bool)info["UserHasAccessToPrivateKey"]);
            Assert.True((bool)info["IsExportable"]);
            // The key has to be there with a JSON null value.
            Assert.Equal(JTokenType.Null, info["SubjectName"].Type);
        }

        [Fact]
        public void JsonIsEmptyWhenNoCertificateQualifies()
        {
            Import("/CN=Server", "serverAuth");

            // The test expects an empty string, not an empty JSON array, when nothing qualifies.
            Assert.Equal("", Main.GetValidCertificatesJson());
        }

        [Fact]
        public void ExportsAListedCertificateWithItsKey()
        {
            var certificate = Import("/CN=Export");
            string path = Path.Combine(Dir, "export.pfx");

            Assert.True(Main.ExportCertificateAsPFX(certificate.SerialNumber, "secret", path));
            // The file has to open with the export password and still carry the private key.
            Assert.True(new X509Certificate2(path, "secret").HasPrivateKey);
        }

        [Fact]
        public void ExportOfAnUnknownSerialNumberFails()
        {
            Import("/CN=Listed");
            string path = Path.Combine(Dir, "unknown.pfx");

            Assert.False(Main.ExportCertificateAsPFX("00", "secret", path));
            // A failed export must leave no file behind.
            Assert.False(File.Exists(path));
        }
    }
}
