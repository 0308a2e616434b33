/*
 * Exposes a static string method as an unmanaged DLL export for native callers.
 */
using RGiesecke.DllExport;

namespace CertificateStore
{
    public class CertificateStoreUtils
    {
        [DllExport]
        public static string Echo(string aInput)
        {
            // Returns the same string reference it was given, null included.
            return aInput;
        }
    }
}
