using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TblCopy.License
{
    public static class LicenseManager
    {
        private const string keyFile = "tblcopy.keys";
        private const int keyLength = 1024;

        public static bool ValidateLicense(string dbNameToValidate)
        {
            // CodeBase is a file URI; Substring(6) drops the "file:\" prefix left after
            // GetDirectoryName, giving a local path next to the executable.
            var licenseFilePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Substring(6) + "\\" + keyFile;

            if (File.Exists(licenseFilePath))
            {
                var licenses = File.ReadAllLines(licenseFilePath);
                foreach (var license in licenses)
                {
                    // Each line is "dbName,base64signature"; splitting into at most two parts
                    // keeps any comma in the key. A line with no comma makes parts[1] throw
                    // outside the try below.
                    var parts = license.Split(new char[] { ',' }, 2);
                    var dbName = parts[0].Trim();
                    var key = parts[1].Trim();

                    // Database names match case-insensitively; only the first matching line is
                    // checked, and its result is returned even when false.
                    if (string.Compare(dbName, dbNameToValidate, true, CultureInfo.InvariantCulture) == 0)
                    {
                        try
                        {
                            return ValidateLicense(dbNameToValidate, key);
                        }
                        catch (Exception ee)
                        {
                            Logger.WriteLine(ee.ToString());
                            return false;
                        }

                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Checks the signature against the public key embedded as a resource, so the private key
        /// is never needed to validate.
        /// </summary>
        private static bool ValidateLicense(string dbNameToValidate, string key)
        {
            //get the public key embedded in the executable
            string publicOnlyKeyXML;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TblCopy.License.tblcopy_public.xml"))
            {
                publicOnlyKeyXML = new StreamReader(stream).ReadToEnd();
            }


            //create a new key pair on target CSP
            CspParameters cspParams = new CspParameters();

            cspParams.ProviderType = 1; //PROV_RSA_FULL;

            RSACryptoServiceProvider RSAKey = new RSACryptoServiceProvider(keyLength, cspParams);

            //give the CSP the public key & string to be verified
            RSAKey.FromXmlString(publicOnlyKeyXML);


            // The hash is recomputed from the name; it must match GenerateLicense's KeyStretching
            // exactly or every signature fails.
            var dataBytes = KeyStretching(dbNameToValidate);
            var SignedDataBytes = Convert.FromBase64CharArray(key.ToCharArray(), 0, key.Length);

            //give signature to the CSP to check for validity
            return RSAKey.VerifyHash(dataBytes, CryptoConfig.MapNameToOID("SHA1"), SignedDataBytes);
        }

        /// <summary>
        /// Writes to the key file in the working directory, while validation reads it beside the
        /// executable.
        /// </summary>
        public static void GenerateLicenseFile(string privateKeyFile, params string[] dbNames)
        {
            foreach (string dbName in dbNames)
            {
                // Names already in the key file are skipped, so rerunning never duplicates
                // entries.
                bool keyNotFound = true;

                if (File.Exists(keyFile))
                {
                    var lines = File.ReadAllLines(keyFile);
                    foreach (var line in lines)
                    {
                        var name = line.Split(new char[] { ',' }, 2)[0].Trim();
                        if (string.Compare(name, dbName, true, CultureInfo.InvariantCulture) == 0)
                        {
                            keyNotFound = false;
                            break;
                        }

                    }
                }

                if (keyNotFound)
                {
                    ConsoleLogger.WriteLine("Generating key for database: " + dbName.Trim() + " ...");
                    File.AppendAllText(keyFile, dbName.Trim() + "," + GenerateLicense(privateKeyFile, dbName.Trim()) + Environment.NewLine);
                    ConsoleLogger.WriteLine(" OK");
                }
                else
                {
                    ConsoleLogger.WriteLine("Generating key for database: " + dbName.Trim() + " ... Already Licensed");
                }

            }
        }

        /// <summary>
        /// Signs the stretched hash of the name with the private key read from privateKeyFile,
        /// returning it as base64.
        /// </summary>
        private static string GenerateLicense(string privateKeyFile, string dbName)
        {
            new UnicodeEncoding();
            new SHA1Managed();

            //create a new key pair on target CSP
            CspParameters cspParams = new CspParameters();

            cspParams.ProviderType = 1; //PROV_RSA_FULL;

            RSACryptoServiceProvider RSAKey = new RSACryptoServiceProvider(keyLength);


            //get my keys from the key files
            RSAKey.FromXmlString(File.ReadAllText(privateKeyFile));

            var data = KeyStretching(dbName);
            //sign our database name with our private key
            byte[] signedData = RSAKey.SignHash(data, CryptoConfig.MapNameToOID("SHA1"));

            //encode and return the signature as base64
            long encodedLength = (long)(((1.00d / 3) * 4) * signedData.Length);
            // Rounds up to a multiple of four, the base64 output size; a 128-byte signature gives
            // 170.67 truncated to 170, padded to 172.
            if ((encodedLength % 4) != 0)
                encodedLength += 4 - encodedLength % 4;
            char[] base64Chars = new char[encodedLength];
            Convert.ToBase64CharArray(signedData, 0, signedData.Length, base64Chars, 0);

            return new string(base64Chars);
        }

        /// <summary>
        /// Key stretching to make this all that more brute force / exhaustive key search resistant
        /// </summary>
        private static byte[] KeyStretching(string key)
        {
            //just in case asked for uppercase, lowercase, or anything in between the infinte combinations that mean the same thing
            var lowerKey = key.ToLowerInvariant() + Assembly.GetEntryAssembly().GetName().Name;
            var bytes = new UTF8Encoding().GetBytes(lowerKey);
            SHA1 sha = SHA1.Create();

            var hashedBytes = bytes;
            // Hashes 1024 times, each round over the prior 20-byte SHA1 output.
            for (var i = 0; i < keyLength; i++)
            {
                hashedBytes = sha.ComputeHash(hashedBytes);
            }

            return hashedBytes;
        }

        /// <summary>
        /// Creates a new 1024-bit RSA pair in the working directory; both files are overwritten,
        /// invalidating licences signed with the old key.
        /// </summary>
        internal static void GenerateKeyFiles()
        {
            string publicKeyFilename = "tblcopy_public.xml";
            string privateKeyFilename = "tblcopy_private.xml";

            //create a new key pair on target CSP
            CspParameters cspParams = new CspParameters();

            cspParams.ProviderType = 1; //PROV_RSA_FULL;
            // Archivable so the private key can be exported by ToXmlString(true).
            cspParams.Flags = CspProviderFlags.UseArchivableKey;
            cspParams.KeyNumber = (int)KeyNumber.Signature;

            RSACryptoServiceProvider RSAKey = new RSACryptoServiceProvider(keyLength, cspParams);

            //write public key to file
            File.WriteAllText(publicKeyFilename, RSAKey.ToXmlString(false));

            //write private key to file
            File.WriteAllText(privateKeyFilename, RSAKey.ToXmlString(true));
        }

    }
}
