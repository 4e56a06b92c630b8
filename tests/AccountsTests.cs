/*
 * Tests that the shared Accounts singleton writes its users and multi-account id to an encrypted
 * users.dat and reads them back. They also check that loading prunes some users and removes an
 * unreadable file. The constructor and Dispose both clear the singleton and delete the login file,
 * so each test starts and ends with no users and no file, whatever another test left behind.
 * Reload clears memory before Load, so any assertion after it can only pass on what came from the
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Desktop.Tests
{
    public class AccountsTests : IDisposable
    {
        /// <summary>
        /// The tests read and overwrite this path directly, so it has to be where SaveState writes
        /// and Load reads.
        /// </summary>
        private static readonly string UsersFile = Path.Combine(Build.GetBaseDataPath(), "users.dat");

        public AccountsTests()
        {
            Accounts.Instance.Clear();
            Accounts.DeleteLoginFile();
        }

        public void Dispose()
        {
            Accounts.Instance.Clear();
            Accounts.DeleteLoginFile();
        }

        private static User NewUser(string id, string notifyUrl = "wss://notify.example/n")
        {
            return new User(id, "token-" + id, "folder-" + id, "wss://sync.example/" + id, notifyUrl, false, false);
        }

        private static void Reload()
        {
            Accounts.Instance.Clear();
            Accounts.Instance.Load();
        }

        [Fact]
        public void SaveStateAndLoadKeepUsersAndMultiAccountIdInAnEncryptedFile()
        {
            Accounts.Instance.Users.Add(NewUser("u1"));
            Accounts.Instance.Users.Add(NewUser("u2"));
            Accounts.Instance.Users.Add(NewUser("u3"));
            Accounts.Instance.MultiAccountId = "multi";
            Accounts.Instance.SaveState();

            // The plain token must not appear in the raw bytes, so the file cannot be stored as
            // readable text; the last assertion shows that Unprotect turns it back into XML ending
            // in </Accounts>.
            Assert.DoesNotContain("token-u1", Encoding.UTF8.GetString(File.ReadAllBytes(UsersFile)));
            Reload();

            Assert.Equal("multi", Accounts.Instance.MultiAccountId);
            // Users must come back in the order they were added.
            Assert.Equal(new[] { "u1", "u2", "u3" }, Accounts.Instance.Users.Select(u => u.UserId));
            var user = Accounts.GetUser("u2");
            Assert.Equal(
                new[] { "token-u2", "folder-u2", "wss://sync.example/u2", "wss://notify.example/n" },
                new[] { user.AuthToken, user.DesktopFolderId, user.WebSocketUrl, user.NotifyWebSocketUrl });
            Assert.True(Accounts.IsLoggedIn());
            Assert.EndsWith("</Accounts>", Encoding.UTF8.GetString(Accounts.Unprotect(File.ReadAllBytes(UsersFile))), StringComparison.Ordinal);
        }

        [Fact]
        public void LoadDropsUsersWithoutNotifyWebSocketUrl()
        {
            // This user is saved like the other, so only Load can be what removes it.
            Accounts.Instance.Users.Add(NewUser("old", notifyUrl: null));
            Accounts.Instance.Users.Add(NewUser("new"));
            Accounts.Instance.SaveState();

            Reload();

            Assert.Equal(new[] { "new" }, Accounts.Instance.Users.Select(u => u.UserId));
        }

        [Fact]
        public void RemoveAccountRemovesTheUserAndPersists()
        {
            Accounts.Instance.Users.Add(NewUser("u1"));
            Accounts.Instance.Users.Add(NewUser("u2"));
            Accounts.Instance.SaveState();

            Accounts.RemoveAccount("u1");
            Assert.Equal(new[] { "u2" }, Accounts.Instance.Users.Select(u => u.UserId));
            Reload();

            Assert.Equal(new[] { "u2" }, Accounts.Instance.Users.Select(u => u.UserId));
        }

        [Fact]
        public void LoadDeletesACorruptCredentialsFile()
        {
            // Bytes that Unprotect cannot decrypt stand for a damaged file; Load must delete it
            // and leave nobody logged in instead of throwing.
            File.WriteAllBytes(UsersFile, Encoding.UTF8.GetBytes("not encrypted"));

            Reload();

            Assert.False(File.Exists(UsersFile));
            Assert.False(Accounts.IsLoggedIn());
        }
    }
}
