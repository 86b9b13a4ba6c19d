using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void Ed25519_accepts_rfc8032_test_1()
        {
            var key = Ed25519.FromHex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            var sig = Ed25519.FromHex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            Assert.True(Ed25519.Verify(key, new byte[0], sig));
        }
    }
}
