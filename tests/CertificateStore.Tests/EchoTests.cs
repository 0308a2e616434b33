/*
 * Checks that the managed Echo and EchoNumber and the native CertificateStoreUtils.Echo return
 * their input unchanged.
 */
using Xunit;

namespace CertificateStore.Tests
{
    public class EchoTests
    {
        [Fact]
        public void ManagedEchoReturnsItsInput()
        {
            Assert.Equal("hello", CertificateStoreCSharp.Main.Echo("hello"));
            Assert.Equal(42, CertificateStoreCSharp.Main.EchoNumber(42));
        }

        [Fact]
        public void NativeEchoReturnsItsInput()
        {
            Assert.Equal("hello", CertificateStoreUtils.Echo("hello"));
        }
    }
}
