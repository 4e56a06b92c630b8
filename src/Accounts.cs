/*
 * Keeps the signed-in users and a shared multi-account id in one lazily created instance, and
 * persists them to a users.dat file under the build's data path. Load reads the file, decrypts it
 * with Windows data protection for the current user, deserializes it as XML and copies the users
 * across. AddAccount, SetMultiAccountId and RemoveAccount change the instance and then call
 * SaveState, which serializes, encrypts and rewrites the same file. Static queries over the user
 * list decide login state and whether logging is enabled, and Load and AddAccount start logging
 * when it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.AppCenter;

namespace Desktop
{
    [Serializable]
    public class Accounts
    {
        #region Public

        /// <summary>
        /// Public fields so XmlSerializer writes and reads them; order matters because the first
        /// entry is the one returned as ArbitraryUser and reported to AppCenter on load.
        /// </summary>
        public List<User> Users = new List<User>();
        public string MultiAccountId;

        /// <summary>
        /// Null when no one is signed in, otherwise the first user in the list.
        /// </summary>
        public static User ArbitraryUser =>
            Instance.Users.Count <= 0 ? null : Instance.Users[0];

        public static bool IsLoggedIn()
        {
            return Instance.Users.Count > 0;
        }

        public static bool HasEmployeeAccount()
        {
            return Instance.Users.Any(user => user.Employee);
        }

        public static bool HasTesterAccount()
        {
            return Instance.Users.Any(user => user.Tester);
        }

        #endregion

        #region Singleton

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first calls to Instance
        /// still build one object.
        /// </summary>
        private static readonly Lazy<Accounts> Lazy =
            new Lazy<Accounts>(() => new Accounts());

        public static Accounts Instance => Lazy.Value;

        #endregion

        #region Methods

        public static User GetUser(string userId)
        {
            return Instance.Users.FirstOrDefault(user => user.UserId.Equals(userId));
        }

        /// <summary>
        /// Dev builds never count as end users; otherwise any employee account makes this false, so
        /// a list holding only testers still returns true.
        /// </summary>
        public static bool IsEndUser()
        {
            return Build.IsDevBuild() ? false : !Instance.Users.Any(user => user.Employee);
        }

        public static bool IsLoggingEnabled()
        {
            // Dev builds always log; otherwise a single employee or tester account in the list
            // turns logging on.
            return Build.IsDevBuild() ? true : Instance.Users.Any(user => user.Employee || user.Tester);
        }

        public void Load()
        {
            // Any exception, such as XmlSerializer failing on unreadable XML, is logged instead of
            // propagating; a failure during deserialization leaves the in-memory users untouched.
            try
            {
                var credentialsFile = GetCredentialsFilePath();
                // When the file is missing nothing is loaded, logging is not started here, and the
                // in-memory list stays as it was.
                if (File.Exists(credentialsFile))
                {
                    var data = File.ReadAllBytes(credentialsFile);
                    // Unprotect returns null rather than throwing when decryption fails, which
                    // sends control to the delete branch below.
                    data = Unprotect(data);

                    if (data != null)
                    {
                        // A separate Accounts object is deserialized and its fields copied in,
                        // because this instance is the singleton that callers already hold.
                        var serializer = new XmlSerializer(typeof(Accounts));
                        Accounts loadedAccounts;
                        using (var stream = new MemoryStream(data))
                        {
                            loadedAccounts = (Accounts) serializer.Deserialize(stream);
                        }
                        // Remove users created before this version.
                        Users = loadedAccounts.Users.Where(u => u.NotifyWebSocketUrl != null).ToList();
                        MultiAccountId = loadedAccounts.MultiAccountId;
                        if (Users.Any())
                        {
                            AppCenter.SetUserId(Users[0].UserId);
                        }
                    }
                    else
                    {
                        // Credentials file is corrupted, delete it.
                        DeleteLoginFile();
                    }

                    // Logging on startup requires login tokens, call every time after login or startup.
                    if (IsLoggingEnabled())
                    {
                        ApplicationBridge.InitializeLogging();
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.Error("Failed to load credentials: " + exception.Message, "Load");
            }
        }

        public void SetMultiAccountId(string multiAccountId)
        {
            MultiAccountId = multiAccountId;
            SaveState();
        }

        /// <summary>
        /// Only empties memory; the file keeps its contents until SaveState or DeleteLoginFile is
        /// called.
        /// </summary>
        public void Clear()
        {
            Users.Clear();
            MultiAccountId = null;
        }

        public static User AddAccount(string userId, string authToken, string desktopFolderId, string webSocketUrl,
            string notifyWebSocketUrl, bool employee, bool tester, string multiAccountId)
        {
            var account = new User(userId, authToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester);
            return AddAccount(account, multiAccountId);
        }

        /// <summary>
        /// Duplicates are not checked, so adding a user id already present leaves two entries and
        /// GetUser returns the earlier one. The multi-account id is overwritten with whatever the
        /// caller passes, null included.
        /// </summary>
        public static User AddAccount(User account, string multiAccountId)
        {
            Instance.Users.Add(account);
            Instance.MultiAccountId = multiAccountId;
            Instance.SaveState();
            if (IsLoggingEnabled())
            {
                ApplicationBridge.InitializeLogging();
            }

            // Each open window refreshes its buttons so they reflect the new account list.
            foreach (var window in ApplicationController.OpenWindows)
            {
                window.UpdateWindowButtons();
            }
            AppCenter.SetUserId(account.UserId);
            return account;
        }

        public static void RemoveAccount(string userId)
        {
            // With an unknown id GetUser yields null, nothing is removed, and the file is still
            // rewritten.
            var accountToRemove = GetUser(userId);
            Instance.Users.Remove(accountToRemove);
            Instance.SaveState();
        }

        /// <summary>
        /// Serializes Instance rather than this, so calling it on another Accounts object still
        /// writes the singleton's state.
        /// </summary>
        public void SaveState()
        {
            var ms = new MemoryStream();

            var serializer = new XmlSerializer(typeof(Accounts));
            serializer.Serialize(ms, Instance);

            ms.Position = 0;
            var bytes = ms.ToArray();
            bytes = Protect(bytes);

            // Replaces any existing file, so the most recent save is the one Load reads.
            File.WriteAllBytes(GetCredentialsFilePath(), bytes);
        }

        public static void DeleteLoginFile()
        {
            File.Delete(GetCredentialsFilePath());
        }

        private static string GetCredentialsFilePath()
        {
            var root = Build.GetBaseDataPath();
            return Path.Combine(root, "users.dat");
        }

        /// <summary>
        /// Errors other than CryptographicException propagate; a cryptographic failure is logged
        /// and reported as null.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, AdditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logging.Error("Error occurred during encryption: " + e.Message, "Protect");
                return null;
            }
        }

        public static byte[] Unprotect(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, AdditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logging.Error("Error occurred during decryption: " + e.Message, "Unprotect");
                return null;
            }
        }

        /// <summary>
        /// Passed to both Protect and Unprotect; data saved with one set of bytes decrypts only
        /// with the same set.
        /// </summary>
        private static readonly byte[] AdditionalEntropy = { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        #endregion
    }
}
