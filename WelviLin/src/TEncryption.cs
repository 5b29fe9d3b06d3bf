/*
 * Encrypts and decrypts data with Rijndael in CBC mode, using a 256-bit key derived from the
 * caller's password by PasswordDeriveBytes (MD5, 5 iterations) with a fixed salt and IV rebuilt on
 * every call. The string methods convert between UTF-8 text and Base64 and hand the bytes to the
 * byte methods. The byte methods return null on any exception, and the string methods turn
 * failures into "". Data decrypts only if both sides use the same password, salt, IV, iteration
 * count and hash.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace WelviLin{
    public class TEncryption{
		/// <summary>
		/// Builds the IV from the names of 16 single-letter Keys members, one character each. Their
		/// ASCII bytes give the 16-byte IV that Rijndael's default 128-bit block needs.
		/// </summary>
		private static string GetV(){
			StringBuilder b = new StringBuilder();
			b.Append(Keys.L);
			b.Append(Keys.M);
			b.Append(Keys.K);
			b.Append(Keys.J);
			b.Append(Keys.I);
			b.Append(Keys.U);
			b.Append(Keys.T);
			b.Append(Keys.G);
			b.Append(Keys.F);
			b.Append(Keys.C);
			b.Append(Keys.D);
			b.Append(Keys.R);
			b.Append(Keys.E);
			b.Append(Keys.S);
			b.Append(Keys.Y);
			b.Append(Keys.P);

			return b.ToString().ToLower();
		}
		/// <summary>
		/// Builds the salt for PasswordDeriveBytes from six Keys member names, lowercased. Changing
		/// it changes every derived key.
		/// </summary>
		private static string GetS(){
			StringBuilder b = new StringBuilder();
			b.Append(Keys.M);
			b.Append(Keys.H);
			b.Append(Keys.R);
			b.Append(Keys.N);
			b.Append(Keys.T);
			b.Append(Keys.T);

			return b.ToString().ToLower();
		}
        //Encrypts a string
        public static string Encrypt(string PlainText, string Password){
            // A null input yields "" rather than an empty ciphertext.
            if(PlainText == null) {return "";}
            byte [] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(PlainText);
            // The byte result is Base64-encoded so it can be stored as text, which Decrypt
            // reverses.
            return Convert.ToBase64String(Encrypt_Byte(plainTextBytes, Password));
        }

        //Decrypts a string
        public static string Decrypt(string CipherText, string Password){
            // A null input yields "", and so does malformed Base64, a wrong password or corrupt
            // data, through the null check or the catch.
            if(CipherText== null) { return "";}
            try{
                byte [] cipherTextBytes = Convert.FromBase64String(CipherText);
                byte [] plainTextBytes = Decrypt_Byte(cipherTextBytes, Password);
                if(plainTextBytes == null){return "";}
                return System.Text.Encoding.UTF8.GetString(plainTextBytes,0,plainTextBytes.Length);

            }
            catch{
                return "";
            }
        }

        //Encrypts a byte[]
        public static byte[] Encrypt_Byte(byte[] PlainText, string Password){
            try{
				string initVector = GetV();
                // Divided by 8, this gives 32 key bytes from the derivation.
                int keySize = 256;
                int iterations =5;
                string hashAlgorithm ="MD5";
				string saltValue = GetS();
                byte [] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
                byte [] saltValueBytes= System.Text.Encoding.ASCII.GetBytes(saltValue);

                System.Security.Cryptography.PasswordDeriveBytes password = new System.Security.Cryptography.PasswordDeriveBytes(Password,saltValueBytes,hashAlgorithm, iterations);
                // Deriving the same 32 bytes again needs the same password, salt, hash and
                // iteration count.
                byte[] keyBytes = password.GetBytes(keySize/8);
                using(System.Security.Cryptography.RijndaelManaged symmetricKey = new System.Security.Cryptography.RijndaelManaged()){
                    symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
                    using(System.Security.Cryptography.ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes)){
                        using(System.IO.MemoryStream memoryStream = new System.IO.MemoryStream()){
                            using(System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write)){
                                cryptoStream.Write(PlainText,0, PlainText.Length);
                                // FlushFinalBlock pads and writes the last block, so 5 input bytes
                                // give 16 output bytes and 16 input bytes give 32. Without it,
                                // ToArray would miss that block.
                                cryptoStream.FlushFinalBlock();
                                byte[] CipherTextBytes = memoryStream.ToArray();
                                return CipherTextBytes;
                            }
                        }
                    }
                }
            }
            catch(Exception){return null;}
        }

        //Decript a byte[]
        public static byte[] Decrypt_Byte(byte[] CipherText, string Password){
            try{
				string initVector = GetV();
                int keySize = 256;
                int iterations =5;
                string hashAlgorithm ="MD5";
				string saltValue = GetS();
                byte [] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
                byte [] saltValueBytes= System.Text.Encoding.ASCII.GetBytes(saltValue);

                System.Security.Cryptography.PasswordDeriveBytes password = new System.Security.Cryptography.PasswordDeriveBytes(Password,saltValueBytes,hashAlgorithm, iterations);
                byte[] keyBytes = password.GetBytes(keySize/8);
                System.Security.Cryptography.RijndaelManaged symmetricKey = new System.Security.Cryptography.RijndaelManaged();
                symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
                using(System.Security.Cryptography.ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes)){
                    using(System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(CipherText)){
                        using(System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read)){
                            // Removing the padding leaves the plaintext no longer than the
                            // ciphertext, so a buffer of that size is enough.
                            byte[] PlainTextBytes = new byte[CipherText.Length];
                            int decryptedByteCount = 0, readByteCount;
                            // Reads until Read returns 0, since one call may return fewer bytes
                            // than requested. A wrong key or corrupt input usually throws here
                            // when the padding fails to check out.
                            while((readByteCount = cryptoStream.Read(PlainTextBytes,decryptedByteCount, PlainTextBytes.Length - decryptedByteCount)) > 0){decryptedByteCount += readByteCount;}
                            // Trims the buffer to the bytes actually decrypted.
                            Array.Resize(ref PlainTextBytes, decryptedByteCount);
                            return PlainTextBytes;
                        }
                    }
                }
            }
            catch(Exception){return null;}      
        }

    }
}
