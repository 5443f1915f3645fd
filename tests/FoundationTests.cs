/*
 * Tests that need no server. They cover wrapping a device key under a password with OrgCrypto,
 * reading a hello-reply body with BinaryUtil, the per-id busy gate for outgoing connections, and
 * URL-safe Base64 of UTF-8 text. Each test builds its input in memory and probes an edge: a wrong
 * password, a string length past the end of the body, a repeated End, or padding and unsafe
 * characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CalveLor.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void OrgCryptoRoundTripsAndRefusesAWrongPassword()
        {
            string wrapped = OrgCrypto.Encrypt("DEVICE-ACCESS-KEY", "admin-test-password");
            Assert.Equal("DEVICE-ACCESS-KEY", OrgCrypto.Decrypt(wrapped, "admin-test-password"));
            // Twenty rounds, each with a different secret. A wrong password must be refused every
            // time, not just on most attempts.
            for (int i = 0; i < 20; i++)
                Assert.Throws<CryptographicException>(() => OrgCrypto.Decrypt(OrgCrypto.Encrypt("k" + i, "right"), "wrong-password"));
        }

        [Fact]
        public void HelloReplyOptionalTrailingFieldsReadBackInOrder()
        {
            // The reply is built in the order the reader expects. First the width and height, then
            // the host name, then a monitor count of 2 with width, height and a flag per monitor.
            // After that come the protocol version, the app version and a final flag.
            byte[] body = BinaryUtil.Build(w =>
            {
                w.Write(1920); w.Write(1080); BinaryUtil.WriteString(w, "호스트-PC");
                w.Write(2); w.Write(1920); w.Write(1080); w.Write(true); w.Write(1280); w.Write(1024); w.Write(false);
                w.Write(WireProtocol.Version); BinaryUtil.WriteString(w, ProtocolInfo.AppVersion); w.Write(false);
            });
            using (var ms = new MemoryStream(body))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                Assert.Equal(1920, br.ReadInt32()); Assert.Equal(1080, br.ReadInt32());
                Assert.Equal("호스트-PC", BinaryUtil.ReadString(br));
                Assert.Equal(2, br.ReadInt32());
                for (int i = 0; i < 2; i++) { br.ReadInt32(); br.ReadInt32(); br.ReadBoolean(); }
                // Whether at least four bytes remain after the monitor list is how the reader can
                // tell the trailing version field is present. The same kind of check comes before
                // each later field, and the last assertion shows the body is used up exactly.
                Assert.True(ms.Position + 4 <= ms.Length);
                Assert.Equal(WireProtocol.Version, br.ReadInt32());
                Assert.True(ms.Position + 4 <= ms.Length);
                Assert.Equal("0.9.89", BinaryUtil.ReadString(br));
                Assert.True(ms.Position < ms.Length);
                Assert.False(br.ReadBoolean());
                Assert.Equal(ms.Length, ms.Position);
            }
            // A length that runs past the body is refused instead of read short.
            byte[] bad = BinaryUtil.Build(w => { w.Write(100); w.Write((byte)1); });
            Assert.Throws<InvalidDataException>(() => BinaryUtil.ReadString(new BinaryReader(new MemoryStream(bad))));
        }

        [Fact]
        public void ConnectionGateRefusesABusyIdOnly()
        {
            // TryBegin claims an id and refuses it while it is claimed; a different id is
            // unaffected. Ending the same id twice is harmless and leaves only the other id busy.
            var gate = new RemoteTargetConnectionGate();
            Assert.True(gate.TryBegin("123456789"));
            Assert.False(gate.TryBegin("123456789"));
            Assert.True(gate.TryBegin("987654321"));
            gate.End("123456789");
            gate.End("123456789");
            Assert.False(gate.IsBusy("123456789"));
            Assert.True(gate.IsBusy("987654321"));
        }

        [Fact]
        public void Base64UrlCarriesKoreanTextWithoutPaddingOrUnsafeCharacters()
        {
            // The Korean syllables become several UTF-8 bytes each, and the ASCII punctuation
            // follows them. The round trip decodes the bytes back as UTF-8 and compares with the
            // original text.
            string text = "관리자 PC 이름?>>";
            string encoded = TextEncoding.Base64Url(text);
            Assert.DoesNotContain("=", encoded); Assert.DoesNotContain("+", encoded); Assert.DoesNotContain("/", encoded);
            Assert.Equal(text, Encoding.UTF8.GetString(TextEncoding.FromBase64Url(encoded)));
        }
    }
}
