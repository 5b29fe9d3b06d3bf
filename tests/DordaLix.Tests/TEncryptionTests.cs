/*
 * Tests that TEncryption round-trips both text and bytes with one password, including the byte
 * values 0 and 255.
 */
using WelviLin;
using Xunit;

namespace DordaLix.Tests
{
    public class TEncryptionTests
    {
        [Fact]
        public void EncryptAndDecryptRoundTrip()
        {
            string Cipher = TEncryption.Encrypt("سرور .\\FardadSystem", "Solvirex");
            byte[] Data = { 0, 1, 2, 250, 255 };

            Assert.NotEqual("سرور .\\FardadSystem", Cipher);
            Assert.Equal("سرور .\\FardadSystem", TEncryption.Decrypt(Cipher, "Solvirex"));
            Assert.Equal(Data, TEncryption.Decrypt_Byte(TEncryption.Encrypt_Byte(Data, "Solvirex"), "Solvirex"));
        }

        [Fact]
        public void DecryptWithAWrongPasswordGivesEmptyText()
        {
            // A wrong password yields empty text rather than an exception.
            Assert.Equal("", TEncryption.Decrypt(TEncryption.Encrypt("سرور .\\FardadSystem", "Solvirex"), "Other"));
        }
    }
}
