using System;
using DALTALIX;
using Xunit;

namespace Security.Tests.Stores
{
    public class ResourceAuthTests
    {
        /// <summary>
        /// The hash a resource client computes over the handshake tokens.
        /// </summary>
        private static void ResourceMunge(Guid[] tokens, out uint rdwHash)
        {
            uint hash = 0;
            foreach (Guid token in tokens)
            {
                byte[] b = token.ToByteArray();
                hash += BitConverter.ToUInt32(b, 0);
                hash -= BitConverter.ToUInt16(b, 4);
                hash |= BitConverter.ToUInt16(b, 6);
                hash += b[8];
                hash -= b[9];
                hash += 1;
            }
            rdwHash = hash;
        }

        private static void WrongMunge(Guid[] tokens, out uint rdwHash)
        {
            ResourceMunge(tokens, out rdwHash);
            rdwHash ^= 1;
        }

        [Fact]
        public void KeyPhraseIsReleasedOnlyAfterTheRightHash()
        {
            Assert.False(ResourceAuth.Instance.Load(WrongMunge));
            Assert.Throws<ArgumentException>(() => ResourceMgmt.STD_KEY_PHRASE);

            Assert.True(ResourceAuth.Instance.Load(ResourceMunge));
            Assert.Equal("YOUR_STD_KEY_PHRASE", ResourceMgmt.STD_KEY_PHRASE);
        }
    }
}
