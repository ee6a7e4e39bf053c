/*
 * Persists the linked account as one line holding userId, display name and a SHA-256 hex digest,
 * separated by commas, in a file under the local application data folder. Reading recomputes the
 * digest over the same fields plus a fixed salt and returns the account only when it matches, so a
 * hand-edited file yields null. Storing replaces the file, and clearing deletes it.
 */
using log4net;
using System;
using System.IO;
using System.Security.Cryptography;

namespace usb_desk_check_in_cs
{
    class LinkedAccountStorage
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LinkedAccountStorage));

        private static readonly string HASH_SALT = "<hash-salt>";

        internal LinkAccountHttpListener.LinkedAccount getLinkedAccount()
        {
            string filePath = getLinkedAccountFilePath();
            if (File.Exists(filePath))
            {
                // Newlines are removed so the trailing line break written by WriteLine does not
                // end up in the hash.
                string textContent = File.ReadAllText(filePath).Replace(Environment.NewLine, "");
                string[] lineParts = textContent.Split(',');
                // Fewer than three comma-separated parts means the file cannot hold an id, a name
                // and a hash.
                if (lineParts.Length < 3)
                {
                    LOG.Warn("Invalid linked account data. Exected 3 parts, was: " + lineParts.Length);
                    return null;
                }

                string userId = lineParts[0];
                // Everything between the first and last part is the display name, so commas inside
                // it survive. For example, "u42,Desk, Front,ab12" gives the name "Desk, Front".
                string displayName = String.Join(",", lineParts, 1, lineParts.Length - 2);
                string hash = lineParts[lineParts.Length - 1];

                var linkedAccount = new LinkAccountHttpListener.LinkedAccount(userId, displayName);

                if (isHashValid(linkedAccount, hash))
                {
                    return linkedAccount;
                }

            }
            return null;
        }

        private string getLocalAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Meltadex");
        }

        private string getLinkedAccountFilePath()
        {
            return Path.Combine(getLocalAppDataPath(), "linked-account.txt");
        }

        internal void storeLinkedAccount(LinkAccountHttpListener.LinkedAccount linkedAccount)
        {
            ensureAppDataFolderExists();
            string filePath = getLinkedAccountFilePath();
            if (File.Exists(filePath))
            {
                // Any existing file is deleted first, so each store leaves exactly one line.
                File.Delete(filePath);
            }
            var sw = File.CreateText(filePath);

            string stringToHash = createStringToHash(linkedAccount);

            // A null display name is written as empty and hashed as empty, so it reads back as an
            // empty string that still validates.
            sw.WriteLine(linkedAccount.userId + "," + linkedAccount.displayName + "," + computeSha256Hash(stringToHash));
            sw.Close();
        }

        private void ensureAppDataFolderExists()
        {
            string localAppFolder = getLocalAppDataPath();
            if (!Directory.Exists(localAppFolder))
            {
                Directory.CreateDirectory(localAppFolder);
            }
        }

        internal void clearLinkedAccount()
        {
            string filePath = getLinkedAccountFilePath();
            if (File.Exists(filePath))
            {
                LOG.Info("Clearing linked account in: " + filePath);
                File.Delete(filePath);
            }
        }

        private string createStringToHash(LinkAccountHttpListener.LinkedAccount linkedAccount)
        {
            // The fields are joined with no separator before the salt, matching what isHashValid
            // recomputes on read.
            return linkedAccount.userId + linkedAccount.displayName + HASH_SALT;
        }

        private bool isHashValid(LinkAccountHttpListener.LinkedAccount account, string hash)
        {
            string computedHash = LinkedAccountStorage.computeSha256Hash(createStringToHash(account));
            bool hashIsValid = computedHash.Equals(hash);
            if (!hashIsValid)
            {
                LOG.Warn("Hash is not valid for account: " + account.ToDisplay() 
                    + ", hash in file: " + hash);
            }
            return hashIsValid;
        }

        private static string computeSha256Hash(string rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Two lowercase hex digits per byte give a 64-character string for the 32-byte
                    // digest.
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
