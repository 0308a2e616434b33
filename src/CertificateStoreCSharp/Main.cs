/*
 * Finds certificates in the current user's and local machine's personal stores that look usable
 * for client login, then reports them or exports them. GetCertificates is the shared filter. It
 * keeps a certificate only if it has a private key, carries a client-auth or smart-card-logon
 * usage where an EKU extension is present, has a subject or UPN containing the signed-in principal
 * name, and has an issuer with a CN part, and it drops repeated serial numbers.
 * GetValidCertificatesJson maps each match to CertificateInfo, adds key-access and exportability
 * probes, and serializes the list. ExportCertificateAsPFX reruns the filter and writes one match
 * as a PFX file.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CertificateStore.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CertificateStoreCSharp
{
    public class Main
    {
        /// <summary>
        /// Enhanced key usage identifiers accepted by GetCertificates. An EKU list holding either
        /// one passes the usage check.
        /// </summary>
        const string OID_CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";
        const string OID_SMARTCARD_LOGON = "1.3.6.1.4.1.311.20.2.2";
        /// <summary>
        /// While this is empty, _WriteLog writes to the console only.
        /// </summary>
        static string _LogFileName = "";
        
        /// <summary>
        /// Prefixes each message with the library name and prints it. When a log path is set, it
        /// also appends the message as a UTF-8 line, creating the file on first use and opening and
        /// closing it per message.
        /// </summary>
        private static void _WriteLog(string aMessage)
        {
            aMessage = "CertificateStore.CSharp.dll: " + aMessage;
            Console.WriteLine(aMessage);

            if (_LogFileName == "") return;

            bool append = false;
            if (File.Exists(_LogFileName)) append = true;
            using (var logFile = new StreamWriter(_LogFileName, append, Encoding.UTF8))
            {
                logFile.WriteLine(aMessage);
            }
        }
        
        /// <summary>
        /// Tries RSA, then ECDsa, then DSA key retrieval and returns true at the first one that
        /// yields a key. A null key makes key.ToString() throw, which moves on to the next
        /// algorithm. If all three fail, the result is false.
        /// </summary>
        private static bool _HasAccessToPrivateKey(X509Certificate2 aCertificate)
        {
            bool result = false;

            try
            {
                using (var key = aCertificate.GetRSAPrivateKey()) key.ToString();
                result = true;
            }
            catch (Exception)
            {
                try
                {
                    using (var key = aCertificate.GetECDsaPrivateKey()) key.ToString();
                    result = true;
                }
                catch (Exception)
                {
                    try
                    {
                        using (var key = aCertificate.GetDSAPrivateKey()) key.ToString();
                        result = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return result;
        }

        private static bool _IsExportableAsPFX(X509Certificate2 aCertificate)
        {
            bool result = false;

            try
            {
                // The exported bytes are discarded; only whether a PFX can be built with a
                // throwaway password matters. A key that cannot be exported surfaces as an
                // exception and gives false.
                aCertificate.Export(X509ContentType.Pfx, "test");
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            
            return result;
        }

        #region "Interface"

        public static X509Certificate2Collection GetCertificates()
        {
            _WriteLog("GetCertificate - Start");

            // This may be null when the account has no UPN, or "" when the lookup threw. An empty
            // name passes the check below for every certificate, because IndexOf("") returns 0.
            string userPrincipalName = GetPrincipalName();

            X509Certificate2Collection finalCerts = new X509Certificate2Collection();
            List<X509Certificate2> validCertificates = new List<X509Certificate2>();

            X509Store storeUser = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            storeUser.Open(OpenFlags.ReadOnly);

            X509Store storeMachine = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            storeMachine.Open(OpenFlags.ReadOnly);
            
            // The user store's collection is extended with the machine certificates, so user
            // entries come first. When a certificate is in both stores, the user copy wins the
            // serial-number check below.
            X509Certificate2Collection allCertificates = storeUser.Certificates;
            allCertificates.AddRange(storeMachine.Certificates);

            _WriteLog(String.Format("GetCertificate - {0} Certificates found!", allCertificates.Count));

            foreach (X509Certificate2 aktCertificate in allCertificates)
            {
                var commonName = aktCertificate.GetNameInfo(X509NameType.SimpleName, true);

                _WriteLog(String.Format("GetCertificate - Friendly Name: {0}", aktCertificate.FriendlyName));
                _WriteLog(String.Format("GetCertificate - CommonName (CN): {0}", commonName));
                _WriteLog(String.Format("GetCertificate - Subject Name: {0}", aktCertificate.SubjectName));
                _WriteLog(String.Format("GetCertificate - Serial Number: {0}", aktCertificate.SerialNumber));
                _WriteLog(String.Format("GetCertificate - Valid from: {0}", aktCertificate.NotBefore));
                _WriteLog(String.Format("GetCertificate - Valid until: {0}", aktCertificate.NotAfter));
                
                bool isValid = aktCertificate.HasPrivateKey;
                
                if (isValid)
                {
                    // With no EKU extension, isValid stays true. With one, isValid ends true only
                    // if a listed usage matches: for example, [server auth, client auth] gives
                    // false, then true, then break, while [server auth] alone leaves false.
                    foreach (X509Extension extension in aktCertificate.Extensions)
                    {
                        if (extension is X509EnhancedKeyUsageExtension)
                        {
                            foreach(Oid oid in ((X509EnhancedKeyUsageExtension)extension).EnhancedKeyUsages)
                            {
                                isValid = oid.Value == OID_CLIENT_AUTH ||
                                          oid.Value == OID_SMARTCARD_LOGON;

                                if (isValid) break;
                            }
                        }
                    }
                }

                if (isValid && userPrincipalName != null)
                {
                    var upnName = aktCertificate.GetNameInfo(X509NameType.UpnName, false);
                    isValid = aktCertificate.Subject.IndexOf(userPrincipalName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                              upnName.IndexOf(userPrincipalName, StringComparison.OrdinalIgnoreCase) >= 0;
                }

                if (isValid)
                {
                    // Requires a CN= component anywhere in the issuer string, matched without
                    // regard to case.
                    isValid = aktCertificate.Issuer.IndexOf("CN=", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                if (isValid)
                {
                    // Serial numbers are compared as exact strings, so each one is added once.
                    // validCertificates mirrors finalCerts for this lookup.
                    if (validCertificates.Find(item => item.SerialNumber == aktCertificate.SerialNumber)==null)
                    {
                        _WriteLog("GetCertificate - Added to Result");
                        
                        finalCerts.Add(aktCertificate);
                        validCertificates.Add(aktCertificate);
                    }
                }
                else
                {
                    _WriteLog("GetCertificate - Certificate doesn't match required informations");
                }
            }

            storeUser.Close();
            storeMachine.Close();

            _WriteLog("GetCertificate - End");
            return finalCerts;
        }

        /// <summary>
        /// Returns the UPN of the account the code runs under. It stays "" if the lookup throws and
        /// can be null if the account has none.
        /// </summary>
        private static string GetPrincipalName()
        {
            string result = "";

            try
            {
                result = UserPrincipal.Current.UserPrincipalName;

                if (result == null)
                {
                    _WriteLog("GetPrincipalName - Result = null");
                }
                else
                {
                    _WriteLog(String.Format("GetPrincipalName - Result = {0}", result));
                }
            }
            catch(Exception ex)
            {
                _WriteLog(String.Format("GetPrincipalName - Error = {0}", ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Reads every value under a fixed subkey of HKLM\SOFTWARE\WOW6432NODE as a string, in
        /// GetValueNames order, skipping nulls. A missing key yields an empty list. On an error,
        /// the message is logged and the entries read so far are returned.
        /// </summary>
        private static List<string> GetRegistryCN()
        {
            List<string> result = new List<string>();
            int i;

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432NODE\TorneLix\PSK II AT - Polizei-Straßenkontrolle\CN"))
                {
                    if (key != null)
                    {
                        string[] values = key.GetValueNames();

                        if (values != null)
                        {
                            foreach (string value in values)
                            {
                                var registryValue = key.GetValue(value);

                                if (registryValue != null)
                                {
                                    result.Add(registryValue.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _WriteLog(String.Format("GetRegistryCN - Error = {0}", ex.Message));
            }

            // Logs each collected entry with its zero-based position.
            i = 0;
            foreach (var value in result)
            {
                _WriteLog(String.Format("GetRegistryCN - [{0}] = {1}", i, value));
                i += 1;
            }

            return result;
        }

        /// <summary>
        /// Both Echo methods return their argument unchanged.
        /// </summary>
        public static string Echo(string message)
        {
            return message;
        }

        public static int EchoNumber(int value)
        {
            return value;
        }

        public static string GetValidCertificatesJson()
        {
            string result = "";

            X509Certificate2Collection Zertifikate = GetCertificates();

            // With no matching certificates, the result stays an empty string rather than the JSON
            // array "[]".
            if (Zertifikate.Count > 0)
            {
                List<CertificateInfo> infos = new List<CertificateInfo>();

                foreach (X509Certificate2 aktCert in Zertifikate)
                {
                    // Map copies only properties with the same name and type: FriendlyName,
                    // Issuer, SerialNumber, NotBefore and NotAfter carry over. SubjectName and
                    // IssuerName are X500DistinguishedName on the certificate, so they stay null.
                    // The next three lines fill values the certificate has no matching property
                    // for.
                    CertificateInfo info = Utils.Map<CertificateInfo>(aktCert);
                    info.CommonName = aktCert.GetNameInfo(X509NameType.SimpleName, true);
                    info.UserHasAccessToPrivateKey = _HasAccessToPrivateKey(aktCert);
                    info.IsExportable = _IsExportableAsPFX(aktCert);

                    infos.Add(info);
                }

                result = JsonConvert.SerializeObject(infos);
            }

            return result;
        }
        
        /// <summary>
        /// Returns true only when a filtered certificate has exactly this serial string
        /// (case-sensitive, first match), its private key can be retrieved, and both the export
        /// with aPassword and the write to aPath succeed. Every other path returns false.
        /// </summary>
        public static bool ExportCertificateAsPFX(string aSerialNumber, string aPassword, string aPath)
        {
            bool result = false;
            X509Certificate2 certificateToExport = null;

            X509Certificate2Collection Zertifikate = GetCertificates();
            foreach (X509Certificate2 aktCert in Zertifikate)
            {
                if (aktCert.SerialNumber == aSerialNumber)
                {
                    certificateToExport = aktCert;
                    break;
                }
            }

            if (certificateToExport != null)
            {
                if (_HasAccessToPrivateKey(certificateToExport))
                {
                    try
                    {
                        byte[] bytes =
                            certificateToExport.Export(X509ContentType.Pfx, aPassword);
                        // WriteAllBytes creates the file at aPath or overwrites it.
                        File.WriteAllBytes(aPath, bytes);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        _WriteLog("ExportCertificateAsPFX Error: " + ex.Message);
                        result = false;
                    }
                }
                else
                {
                    // German message: the certificate could not be exported, and the current user
                    // may lack the needed permissions.
                    _WriteLog("ExportCertificateAsPFX Error: Das Zertifikat konnte nicht exportiert werden! Der aktuelle Benutzer hat womöglich nicht die nötigen Berechtigungen.");
                }
            }

            return result;
        }

        #endregion

    }
}
