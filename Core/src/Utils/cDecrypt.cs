/*
 * Reverses what cEncrypt produces. The password methods decode Base64, derive a 32-byte key by
 * padding or cutting the password to 32 characters, and run a Rijndael decryptor with a fixed
 * 16-byte IV. The text variants decode a zero-filled buffer and cut it at the first NUL. The
 * hybrid Decrypt overloads parse a container of two lengths, an RSA-wrapped session key, its IV
 * and the ciphertext, while DecryptRSA decrypts one RSA block directly. No state is kept between
 * calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Core.Utils
{

    public class cDecrypt
    {
            /// <summary>
            /// Byte counterpart of cEncrypt.EncryptString128Bit(byte[], string): the result is
            /// trimmed to the count Read reports rather than cut at a NUL. A null key throws at
            /// Length, and malformed Base64 throws FormatException before any decryption starts.
            /// </summary>
            public byte[] DecryptString128Bit(string vstrStringToBeDecrypted, string vstrDecryptionKey, byte[] Passcode)
        {

            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            // Default settings apply: a 128-bit block that matches the 16-byte IV, CBC mode and
            // PKCS7 padding; the 32-byte key passed to CreateDecryptor makes it a 256-bit key.
            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            //Convert string to byte array 
            byte[] bytEncrypted = Convert.FromBase64String(vstrStringToBeDecrypted);

            //Set decryption key
            int x = vstrDecryptionKey.Length;
            // Key rule shared with cEncrypt: 32 or more characters are cut to the first 32, fewer
            // are padded with 'X', so "secret" gains 26 'X' characters.
            if (x >= 32)
            {
                vstrDecryptionKey = vstrDecryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrDecryptionKey.Length;
                int m = 32 - x;
                vstrDecryptionKey = vstrDecryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = Encoding.UTF8.GetBytes(vstrDecryptionKey.ToCharArray());
            // A character may take more than one byte; the key keeps its first 32 bytes.
            Array.Resize(ref bytKey, 32);

            // Padding only adds bytes, so the plaintext always fits in a buffer one byte longer
            // than the ciphertext.
            byte[] vbytresult = new byte[bytEncrypted.Length + 1];

            MemoryStream objMemoryStreamInput = new MemoryStream(bytEncrypted);
            try
            {
                //Create decryptor to perform stream transform 
                CryptoStream objCryptoStreamInput = new CryptoStream(objMemoryStreamInput, objRijndaelManaged.CreateDecryptor(bytKey, IV), CryptoStreamMode.Read);


                // The count excludes the padding: 32 ciphertext bytes from a 20-byte plaintext
                // give 20.
                int bytelength_mem = objCryptoStreamInput.Read(vbytresult, 0, vbytresult.Length);
                // The array is trimmed before FlushFinalBlock, so the result already has its final
                // length when that call throws into the catch.
                Array.Resize(ref vbytresult, bytelength_mem);
                objCryptoStreamInput.FlushFinalBlock();

                objMemoryStreamInput.Close();
                objCryptoStreamInput.Close();
            }
            catch (NotSupportedException E)
            {
                // FlushFinalBlock throws once the read has reached the end; a wrong key or bad padding is not caught.
            }
            return vbytresult;
        }

        /// <summary>
        /// Text counterpart of cEncrypt's text EncryptString128Bit. The whole buffer is decoded as
        /// UTF-8 and cut at the first NUL, which works because cEncrypt removes every NUL before
        /// encrypting.
        /// </summary>
        public string DecryptString128Bit(string vstrStringToBeDecrypted, string vstrDecryptionKey)
        {
            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            //Convert string to byte array 
            byte[] bytEncrypted = Convert.FromBase64String(vstrStringToBeDecrypted);

            //Set decryption key
            int x = vstrDecryptionKey.Length;
            if (x >= 32)
            {
                vstrDecryptionKey = vstrDecryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrDecryptionKey.Length;
                int m = 32 - x;
                vstrDecryptionKey = vstrDecryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = Encoding.UTF8.GetBytes(vstrDecryptionKey.ToCharArray());
            // A character may take more than one byte; the key keeps its first 32 bytes.
            Array.Resize(ref bytKey, 32);

            byte[] vbytresult = new byte[bytEncrypted.Length + 1];

            MemoryStream objMemoryStreamInput = new MemoryStream(bytEncrypted);
            try
            {
                //Create decryptor to perform stream transform 
                CryptoStream objCryptoStreamInput = new CryptoStream(objMemoryStreamInput, objRijndaelManaged.CreateDecryptor(bytKey, IV), CryptoStreamMode.Read);


                int bytelength_mem = objCryptoStreamInput.Read(vbytresult, 0, vbytresult.Length);
                objCryptoStreamInput.FlushFinalBlock();

                objMemoryStreamInput.Close();
                objCryptoStreamInput.Close();
            }
            catch (NotSupportedException E)
            {
                // FlushFinalBlock throws once the read has reached the end; a wrong key or bad padding is not caught.
            }

            // Example: a 5-byte plaintext arrives as 16 ciphertext bytes and fills five of the 17
            // buffer bytes. It decodes to five characters and twelve NULs, and the strip keeps the
            // five.
            return StripNullCharacters(Encoding.UTF8.GetString(vbytresult));
        }

        /// <summary>
        /// Same as the text DecryptString128Bit, but the key is ASCII-encoded, which pairs it with
        /// cEncrypt.EncryptString. 32 characters always give exactly 32 bytes, and characters
        /// outside ASCII become '?'.
        /// </summary>
        public string DecryptString(string vstrStringToBeDecrypted, string vstrDecryptionKey)
        {
            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            //Convert string to byte array 
            byte[] bytEncrypted = Convert.FromBase64String(vstrStringToBeDecrypted);

            //Set decryption key
            int x = vstrDecryptionKey.Length;
            if (x >= 32)
            {
                vstrDecryptionKey = vstrDecryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrDecryptionKey.Length;
                int m = 32 - x;
                vstrDecryptionKey = vstrDecryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = Encoding.ASCII.GetBytes(vstrDecryptionKey.ToCharArray());

            byte[] vbytresult = new byte[bytEncrypted.Length + 1];

            MemoryStream objMemoryStreamInput = new MemoryStream(bytEncrypted);
            try
            {
                //Create decryptor to perform stream transform 
                CryptoStream objCryptoStreamInput = new CryptoStream(objMemoryStreamInput, objRijndaelManaged.CreateDecryptor(bytKey, IV), CryptoStreamMode.Read);


                int bytelength_mem = objCryptoStreamInput.Read(vbytresult, 0, vbytresult.Length);
                objCryptoStreamInput.FlushFinalBlock();

                objMemoryStreamInput.Close();
                objCryptoStreamInput.Close();
            }
            catch (NotSupportedException E)
            {
                // FlushFinalBlock throws once the read has reached the end; a wrong key or bad padding is not caught.
            }

            return StripNullCharacters(Encoding.UTF8.GetString(vbytresult));
        }

        /// <summary>
        /// Keeps the text before the first NUL that IndexOf finds; without one, the input is
        /// returned as it is.
        /// </summary>
        private string StripNullCharacters(string vstrStringWithNulls)
        {

            int intPosition = 0;
            string strStringWithOutNulls = vstrStringWithNulls;
            intPosition = vstrStringWithNulls.IndexOf("\0", intPosition);
            if (intPosition >= 0)
            {
                strStringWithOutNulls = strStringWithOutNulls.Substring(0, intPosition);
            }

            return strStringWithOutNulls;
        }



        /// <summary>
        /// Reverses cEncrypt.Encrypt(RSACryptoServiceProvider, ref MemoryStream), whose layout is
        /// key length, IV length, wrapped key, IV, then ciphertext. RSA must hold the matching
        /// private key.
        /// </summary>
        public byte[] Decrypt(RSACryptoServiceProvider RSA, ref string Base64String)
        {
            var RMCrypto = new RijndaelManaged();
            RMCrypto.KeySize = 256;
            // The block size must match the one used for encryption; a 256-bit block is Rijndael
            // rather than AES, so the IV is 32 bytes.
            RMCrypto.BlockSize = 256;
            RMCrypto.Mode = CipherMode.CBC;



            byte[] LenK = new byte[4];
            byte[] LenIV = new byte[4];
            MemoryStream inFs = new MemoryStream(Convert.FromBase64String(Base64String));

            inFs.Seek(0, SeekOrigin.Begin);
            // Only three bytes of each four-byte length are read and the fourth stays zero. On a
            // little-endian machine that is the high byte, so lengths up to 16,777,215 decode
            // unchanged.
            inFs.Read(LenK, 0, 3);
            inFs.Seek(4, SeekOrigin.Begin);
            inFs.Read(LenIV, 0, 3);

            int lenK = BitConverter.ToInt32(LenK, 0);
            int lenIV = BitConverter.ToInt32(LenIV, 0);


            // With a 2048-bit RSA key the wrapped key is 256 bytes and the IV 32, so the
            // ciphertext starts at 256 + 32 + 8 = 296.
            int startC = lenK + lenIV + 8;



            byte[] KeyEncrypted = new byte[lenK];
            byte[] IV = new byte[lenIV];


            inFs.Seek(8, SeekOrigin.Begin);
            inFs.Read(KeyEncrypted, 0, lenK);
            inFs.Seek(8 + lenK, SeekOrigin.Begin);
            inFs.Read(IV, 0, lenIV);

            // false selects PKCS#1 v1.5 padding, the same padding used when the key was wrapped.
            byte[] KeyDecrypted = RSA.Decrypt(KeyEncrypted, false);

            var transform = RMCrypto.CreateDecryptor(KeyDecrypted, IV);
            byte[] decrypted = null;
            // Write the decrypted cipher content to a memory stream
            using (MemoryStream msg = new MemoryStream())
            {
                int read = 0;
                int total = 0;
                // Copies 32-byte blocks. The final Read returns 0, its zero-length Write does
                // nothing, and the loop ends.
                int M_BufferSize = RMCrypto.BlockSize / 8;
                byte[] buffer = new byte[M_BufferSize];
                total = 0;
                inFs.Seek(startC, SeekOrigin.Begin);
                using (CryptoStream cstream = new CryptoStream(msg, transform, CryptoStreamMode.Write))
                {

                    do
                    {
                        read = inFs.Read(buffer, 0, M_BufferSize);

                        total += read;
                        cstream.Write(buffer, 0, read);
                    } while (!(read == 0));
                    cstream.FlushFinalBlock();
                    cstream.Close();
                }
                // A closed MemoryStream still returns its contents through ToArray, so closing the
                // CryptoStream first loses nothing.
                decrypted = msg.ToArray();
                msg.Close();
            }
            return decrypted;
        }

        /// <summary>
        /// Decrypts a single OAEP-padded RSA block, not the container format.
        /// ExportParameters(true) throws if RSA holds no private key, and the copy lives only
        /// inside the using block.
        /// </summary>
        public byte[] DecryptRSA(RSACryptoServiceProvider RSA, ref string Base64String)
        {
            using (var secRSA = new RSACryptoServiceProvider())
            {
                secRSA.ImportParameters(RSA.ExportParameters(true));

                return secRSA.Decrypt(Convert.FromBase64String(Base64String), true);
            }


        }
        /// <summary>
        /// Reverses cEncrypt.Encrypt(ref X509Certificate2, ref MemoryStream): the layout is the
        /// same as in the RSA overload, but with AES and a 16-byte IV.
        /// </summary>
        public byte[] Decrypt(X509Certificate2 Certificate, ref string Base64String)
        {
            var AESManaged = new AesManaged();

            // The cast throws if the private key is another type. A certificate without a private
            // key yields null, and the Decrypt call below then throws.
            var privateRSA = (RSACryptoServiceProvider)Certificate.PrivateKey;
            AESManaged.KeySize = 256;
            AESManaged.BlockSize = 128; // (AES requirement)
            AESManaged.Mode = CipherMode.CBC; //(adds support for IV)


            byte[] LenK = new byte[4];
            byte[] LenIV = new byte[4];
            var inFs = new MemoryStream(Convert.FromBase64String(Base64String));
            inFs.Seek(0, SeekOrigin.Begin);


            inFs.Seek(0, SeekOrigin.Begin);
            inFs.Read(LenK, 0, 3);
            inFs.Seek(4, SeekOrigin.Begin);
            inFs.Read(LenIV, 0, 3);



            int lenK = BitConverter.ToInt32(LenK, 0);
            int lenIV = BitConverter.ToInt32(LenIV, 0);


            int startC = lenK + lenIV + 8;


            //Array to hold encrypted 
            byte[] KeyEncrypted = new byte[lenK];
            //Array to hold IV
            byte[] IV = new byte[lenIV];

            inFs.Seek(8, SeekOrigin.Begin);
            inFs.Read(KeyEncrypted, 0, lenK);
            inFs.Seek(8 + lenK, SeekOrigin.Begin);
            inFs.Read(IV, 0, lenIV);

            // PKCS#1 v1.5 decryption, matching the RSAPKCS1KeyExchangeFormatter that wrapped the
            // key.
            byte[] KeyDecrypted = privateRSA.Decrypt(KeyEncrypted, false);


            var transform = AESManaged.CreateDecryptor(KeyDecrypted, IV);


            var decrypted = new MemoryStream();
            // Write the decrypted cipher content to a memory stream
            int read = 0;
            int total = 0;
            int M_BufferSize = AESManaged.BlockSize / 8;
            byte[] buffer = new byte[M_BufferSize + 1];
            total = 0;
            inFs.Seek(startC, SeekOrigin.Begin);
            using (CryptoStream cstream = new CryptoStream(decrypted, transform, CryptoStreamMode.Write))
            {

                do
                {
                    read = inFs.Read(buffer, 0, M_BufferSize);
                    total += read;

                    cstream.Write(buffer, 0, read);

                } while (read > 0);
                cstream.FlushFinalBlock();

                cstream.Close();
                cstream.Dispose();
            }

            decrypted.Close();
            decrypted.Dispose();

            inFs.Close();
            return decrypted.ToArray();
        }

        /// <summary>
        /// Returns Number copies of Value. Callers pass 32 minus the key length, which is positive
        /// because they call it only for keys shorter than 32.
        /// </summary>
        private string StrDup(int Number, char Value)
        {
            return new string(Value, Number);
        }

    }

}
