/*
 * Plain data record for one certificate, filled by reflection mapping and then by explicit
 * assignments in Main, and then serialized to JSON. Every property can be set.
 */
using System;

namespace CertificateStore.CSharp
{
    internal class CertificateInfo
    {
        public string FriendlyName { get; set; }

        public string CommonName { get; set; }

        public string SubjectName { get; set; }

        public string Issuer { get; set; }

        public string IssuerName { get; set; }

        public string SerialNumber { get; set; }
        
        public DateTime NotBefore { get; set; }
        
        public DateTime NotAfter { get; set; }

        public bool IsExportable { get; set; }

        public bool UserHasAccessToPrivateKey { get; set; }
    }
}
