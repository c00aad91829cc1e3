/*
 * Produces the encrypted forms that cDecrypt reads back. The password methods pad or cut the key
 * to 32 characters, encrypt with a fixed 16-byte IV and return Base64; the byte overload also
 * records the first 17 Base64 characters in FH, the only state kept between calls. The hybrid
 * methods generate a fresh session key and IV, wrap the key with an RSA public key, and write key
 * length, IV length, wrapped key, IV and ciphertext into one stream that is returned as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.Utils
{
    public class cEncrypt
    {

        /// <summary>
        /// Base64 prefix of the last ciphertext made by the byte overload of EncryptString128Bit;
        /// it is empty after construction and reset at the start of each call of that overload.
        /// </summary>
        private string _str_fh;

        public string FH
        {
            get { return _str_fh; }
        }
        private FileStream _fs;

        public cEncrypt()
        {
            _str_fh = "";
        }
        /// <summary>
        /// Encrypts raw bytes for cDecrypt's byte DecryptString128Bit. PKCS7 padding always adds 1
        /// to 16 bytes, so 5 input bytes give 16 ciphertext bytes and 24 Base64 characters, and 16
        /// input bytes give 32 bytes and 44 characters.
        /// </summary>
        public string EncryptString128Bit(byte[] BytesToBeEncrypted, string vstrEncryptionKey)
        {
            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            MemoryStream objMemoryStream = new MemoryStream();
            string strText = "";
            // Cleared first, so a call that throws doesn't leave the previous prefix in FH.
            _str_fh = "";

            //Set encryption key
            int x = vstrEncryptionKey.Length;
            // Example: a 40-character key keeps its first 32 characters, and "pw" becomes "pw"
            // plus 30 'X'. The result must equal what cDecrypt derives from the same password.
            if (x >= 32)
            {
                vstrEncryptionKey = vstrEncryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrEncryptionKey.Length;
                int m = 32 - x;
                vstrEncryptionKey = vstrEncryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = System.Text.Encoding.UTF8.GetBytes(vstrEncryptionKey.ToCharArray());
            // A character may take more than one byte; the key keeps its first 32 bytes.
            Array.Resize(ref bytKey, 32);

            //Create objRijndaelManaged object 
            RijndaelManaged objRijndaelManaged = new RijndaelManaged();

            byte[] bytEncrypted = null;

            try
            {
                //Create encryptor that performs the stream transform
                CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objRijndaelManaged.CreateEncryptor(bytKey, IV), CryptoStreamMode.Write);

                objCryptoStream.Write(BytesToBeEncrypted, 0, BytesToBeEncrypted.Length);
                objCryptoStream.FlushFinalBlock();

                //Get encrypted array of bytes
                bytEncrypted = objMemoryStream.ToArray();

                //Close both streams
                objMemoryStream.Close();
                objCryptoStream.Close();
            }
            catch (Exception E)
            {
                throw;
            }

            string s_ret = null;
            try
            {
                strText = Convert.ToBase64String(bytEncrypted);
                // Ciphertext is always at least one 16-byte block, which is 24 Base64 characters,
                // so this prefix always exists.
                _str_fh = strText.Substring(0, 17);
                
                s_ret = strText;
                return s_ret;
            }
            catch (Exception E)
            {
                return s_ret;
            }

        }
        /// <summary>
        /// Text overload that leaves FH untouched. NULs are removed and the rest is encoded as
        /// UTF-8; the output decrypts with cDecrypt's text DecryptString128Bit.
        /// </summary>
        public string EncryptString128Bit(string vstrTextToBeEncrypted, string vstrEncryptionKey)
        {
            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            MemoryStream objMemoryStream = new MemoryStream();
            // Removing every NUL guarantees the decrypted text has none, so cDecrypt can treat the
            // first NUL as the end of its zero-filled buffer.
            vstrTextToBeEncrypted = StripNullCharacters(vstrTextToBeEncrypted);
            byte[] bytValue = System.Text.Encoding.UTF8.GetBytes(vstrTextToBeEncrypted.ToCharArray());
            //Set encryption key
            int x = vstrEncryptionKey.Length;
            if (x >= 32)
            {
                vstrEncryptionKey = vstrEncryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrEncryptionKey.Length;
                int m = 32 - x;
                vstrEncryptionKey = vstrEncryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = System.Text.Encoding.UTF8.GetBytes(vstrEncryptionKey.ToCharArray());
            // A character may take more than one byte; the key keeps its first 32 bytes.
            Array.Resize(ref bytKey, 32);
            RijndaelManaged objRijndaelManaged = new RijndaelManaged();

            byte[] bytEncrypted = null;

            try
            {
                //Create encryptor that performs the stream transform
                CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objRijndaelManaged.CreateEncryptor(bytKey, IV), CryptoStreamMode.Write);

                objCryptoStream.Write(bytValue, 0, bytValue.Length);
                objCryptoStream.FlushFinalBlock();

                //Get encrypted array of bytes
                bytEncrypted = objMemoryStream.ToArray();

                //Close both streams
                objMemoryStream.Close();
                objCryptoStream.Close();
            }
            catch (Exception E)
            {
                throw;
            }

            return Convert.ToBase64String(bytEncrypted);
        }
        /// <summary>
        /// Same as the text EncryptString128Bit except for an ASCII-encoded key, which matches
        /// cDecrypt.DecryptString. A key with characters outside ASCII gives different key bytes in
        /// the two method families, so 32 characters yield exactly 32 bytes here without a resize.
        /// </summary>
        public string EncryptString(string vstrTextToBeEncrypted, string vstrEncryptionKey)
        {
            byte[] IV = new byte[16] { 121, 241, 10, 1, 132, 74, 11, 39, 255, 91, 45, 78, 14, 211, 22, 62 };

            MemoryStream objMemoryStream = new MemoryStream();
            vstrTextToBeEncrypted = StripNullCharacters(vstrTextToBeEncrypted);
            byte[] bytValue = System.Text.Encoding.UTF8.GetBytes(vstrTextToBeEncrypted.ToCharArray());


            //Set encryption key
            int x = vstrEncryptionKey.Length;
            if (x >= 32)
            {
                vstrEncryptionKey = vstrEncryptionKey.Substring(0, 32);

            }
            else
            {
                x = vstrEncryptionKey.Length;
                int m = 32 - x;
                vstrEncryptionKey = vstrEncryptionKey + StrDup(m, 'X');
            }
            byte[] bytKey = System.Text.Encoding.ASCII.GetBytes(vstrEncryptionKey.ToCharArray());

            RijndaelManaged objRijndaelManaged = new RijndaelManaged();

            byte[] bytEncrypted = null;

            try
            {
                //Create encryptor that performs the stream transform
                CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objRijndaelManaged.CreateEncryptor(bytKey, IV), CryptoStreamMode.Write);

                objCryptoStream.Write(bytValue, 0, bytValue.Length);
                objCryptoStream.FlushFinalBlock();

                //Get encrypted array of bytes
                bytEncrypted = objMemoryStream.ToArray();

                //Close both streams
                objMemoryStream.Close();
                objCryptoStream.Close();
            }
            catch (Exception E)
            {
                throw;
            }

            return Convert.ToBase64String(bytEncrypted);
        }

        /// <summary>
        /// Removes every NUL, unlike the truncating helper in cDecrypt. Example: "a\0b\0" loses the
        /// NUL at index 1 to give "ab\0", then the one at index 2 to give "ab"; the position 3 now
        /// exceeds the length 2 and the loop stops.
        /// </summary>
        private string StripNullCharacters(string vstrStringWithNulls)
        {

            int intPosition = 1;
            string strStringWithOutNulls = vstrStringWithNulls;

            while (intPosition > 0)
            {
                // IndexOf returns -1 for no match, so adding 1 gives a 1-based position that is 0
                // when nothing is found, which ends the loop.
                intPosition = strStringWithOutNulls.IndexOf("\0", System.StringComparison.OrdinalIgnoreCase) + 1;
                if (intPosition > 0)
                {
                    strStringWithOutNulls = strStringWithOutNulls.Substring(0, intPosition - 1) + strStringWithOutNulls.Substring(intPosition);
                }

                if (intPosition > strStringWithOutNulls.Length)
                    break;
            }

            return strStringWithOutNulls;
        }

        /// <summary>
        /// Hybrid encryption with a random session key, reversed by
        /// cDecrypt.Decrypt(RSACryptoServiceProvider, ref string). Input is read from the stream's
        /// current position to its end, and the caller's stream is closed afterwards.
        /// </summary>
        public string Encrypt(RSACryptoServiceProvider RSA, ref MemoryStream BytesToBeEncrypted)
        {
            var RMCrypto = new RijndaelManaged();
            RMCrypto.KeySize = 256;
            RMCrypto.BlockSize = 256;
            RMCrypto.Mode = CipherMode.CBC;
            // The sizes are set before this call because changing KeySize or BlockSize discards
            // the current key or IV. The encryptor and the wrapped key therefore share the same
            // generated 32-byte Key and 32-byte IV.
            var transform = RMCrypto.CreateEncryptor();
            // false selects PKCS#1 v1.5 padding. The wrapped key is as long as the RSA modulus,
            // for example 256 bytes for a 2048-bit key.
            byte[] encryptedKey = RSA.Encrypt(RMCrypto.Key, false);
            byte[] LenK = new byte[4];
            byte[] LenIV = new byte[4];
            int keyLenght = encryptedKey.Length;
            LenK = BitConverter.GetBytes(keyLenght);
            int IVLenght = RMCrypto.IV.Length;
            LenIV = BitConverter.GetBytes(IVLenght);


            var outFs = new MemoryStream();
            // Write key lenght and IV lenght 
            outFs.Write(LenK, 0, 4);
            outFs.Write(LenIV, 0, 4);

            // Write the encrypted key
            outFs.Write(encryptedKey, 0, keyLenght);

            // Write the Intialisation vector
            outFs.Write(RMCrypto.IV, 0, IVLenght);



            // Write the encrypted cipher content to a memory stream
            using (var encryptedstream = new CryptoStream(outFs, transform, CryptoStreamMode.Write))
            {
                int read = 0;
                int total = 0;
                // Copies 32-byte chunks; the last Read returns 0, and its zero-length Write adds
                // nothing.
                int M_BufferSize = RMCrypto.BlockSize / 8;
                byte[] buffer = new byte[M_BufferSize];
                int streamsize = 0;

                do
                {
                    read = BytesToBeEncrypted.Read(buffer, 0, M_BufferSize);
                    total += read;
                    encryptedstream.Write(buffer, 0, read);
                    streamsize += M_BufferSize;
                } while (read != 0);

                // Finish encryption
                encryptedstream.FlushFinalBlock();
                // Close files
                BytesToBeEncrypted.Close();
                encryptedstream.Close();
            }
            // ToArray below still returns the written data after Close.
            outFs.Close();

            return Convert.ToBase64String(outFs.ToArray());
        }

        /// <summary>
        /// Same container as the RSA overload, but with AES (a 128-bit block, so a 16-byte IV) and
        /// the certificate's public key. cDecrypt.Decrypt(X509Certificate2, ref string) reverses it
        /// with the certificate's private key; both ref parameters are only read.
        /// </summary>
        public string Encrypt(ref X509Certificate2 Certificat, ref MemoryStream BytesToBeEncrypted)
        {
            var AESManaged = new AesManaged();
            // The cast throws InvalidCastException when the certificate's public key is not an
            // RSACryptoServiceProvider.
            var publicRSA = (RSACryptoServiceProvider)Certificat.PublicKey.Key;
            AESManaged.KeySize = 256;
            AESManaged.BlockSize = 128; // (AES requirement)
            AESManaged.Mode = CipherMode.CBC; //(adds support for IV)

            var transform = AESManaged.CreateEncryptor();

            // The formatter applies PKCS#1 v1.5 padding, so the private-key side must decrypt with
            // OAEP off, as cDecrypt does.
            var AESKeyFormatter = new RSAPKCS1KeyExchangeFormatter(publicRSA);
            byte[] encryptedKey = AESKeyFormatter.CreateKeyExchange(AESManaged.Key, AESManaged.GetType());
            byte[] LenK = new byte[4];
            byte[] LenIV = new byte[4];
            int keyLenght = encryptedKey.Length;
            LenK = BitConverter.GetBytes(keyLenght);
            int IVLenght = AESManaged.IV.Length;
            LenIV = BitConverter.GetBytes(IVLenght);


            var outFs = new MemoryStream();
            // Write key lenght and IV lenght 
            outFs.Write(LenK, 0, 4);
            outFs.Write(LenIV, 0, 4);

            // Write the encrypted key
            outFs.Write(encryptedKey, 0, keyLenght);

            // Write the Intialisation vector
            outFs.Write(AESManaged.IV, 0, IVLenght);



            // Write the encrypted cipher content to a memory stream
            var encryptedstream = new CryptoStream(outFs, transform, CryptoStreamMode.Write);
            int read = 0;
            int total = 0;
            // Read the fstream in 16 byte chungs
            int M_BufferSize = AESManaged.BlockSize / 8;
            byte[] buffer = new byte[M_BufferSize + 1];
            int streamsize = 0;

            do
            {
                read = BytesToBeEncrypted.Read(buffer, 0, M_BufferSize);
                total += read;
                encryptedstream.Write(buffer, 0, read);
                streamsize += M_BufferSize;
            } while (read > 0);

            // Finish encryption
            encryptedstream.FlushFinalBlock();
            // Close files
            BytesToBeEncrypted.Close();
            encryptedstream.Close();
            // Closing encryptedstream already closed outFs; closing it again is harmless, and
            // ToArray still reads the data.
            outFs.Close();

            return Convert.ToBase64String(outFs.ToArray());
        }


        /// <summary>
        /// Returns Number copies of Value. Callers pass 32 minus the key length, which is positive
        /// because they call it only for shorter keys.
        /// </summary>
        private string StrDup(int Number, char Value)
        {
            return new string(Value, Number);
        }

    }

}
