/*
 * xUnit tests of the settings library against real files under the roaming application-data
 * folder. xUnit builds one instance per test, so each test gets a fresh user id and its own
 * folder, and Dispose removes that folder afterwards. The tests check that plain and encrypted
 * config values read back and that missing ones answer NoFileorKey. They check that the unchecked
 * and server lists are written, trimmed and kept per desktop profile, and that a damaged or
 * unopenable list either falls back or returns its error. ErrorOf runs calls that might retry
 * forever under a time limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sync;
using Xunit;

namespace Sync.Tests
{
    //each test has a user id of its own, whose settings folder is removed after it
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// the N format gives 32 hex digits with no hyphens, usable as a folder name.
        /// </summary>
        private readonly string userId = "test_" + Guid.NewGuid().ToString("N");

        private string UserFolder
        {
            // each read creates the folder, so Dispose always finds one to delete even when a test
            // wrote nothing.
            get { return PathEngine.GetUserIDFolderPath(userId); }
        }

        private string ConfigPath
        {
            get { return PathEngine.GetSyncConfigFullFilePath(userId); }
        }

        //runs the call on a thread of its own: a call that never returns fails the test, its error is handed back
        private static Exception ErrorOf(Action call)
        {
            Task task = Task.Run(call);
            // a call stuck retrying fails here after 30 seconds instead of hanging the whole run.
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "the call never returned");
            // a faulted Task wraps its error in an AggregateException, so the inner one is handed
            // back; null means the call finished without error.
            return task.Exception == null ? null : task.Exception.InnerException;
        }

        public void Dispose()
        {
            // recursive, so the config and list files go with the folder.
            Directory.Delete(UserFolder, true);
        }

        [Fact]
        public void PlainSettingIsReadBackAndMissingOnesAnswerNoFileorKey()
        {
            UserSettingsReaderWriter.SetConfigurationValue(ConfigPath, ConfigurationKey.UProfile_Desktop, "desk1");

            Assert.Equal("desk1", UserSettingsReaderWriter.GetConfigurationValue(ConfigPath, ConfigurationKey.UProfile_Desktop));
            // Enc_type is never set for this fresh user.
            Assert.Equal("NoFileorKey", UserSettingsReaderWriter.GetConfigurationValue(ConfigPath, ConfigurationKey.Enc_type));
            Assert.Equal("NoFileorKey", UserSettingsReaderWriter.GetConfigurationValue("", ConfigurationKey.UProfile_Desktop));
            // a null id yields the text NoFileorKey as the path, which must still be answered as
            // missing.
            Assert.Equal("NoFileorKey", UserSettingsReaderWriter.GetConfigurationValue(PathEngine.GetSyncConfigFullFilePath(null), ConfigurationKey.UProfile_Desktop));
        }

        [Fact]
        public void SecretIsEncryptedOnDiskAndReadBackWithEitherKey()
        {
            UserSettingsReaderWriter.SetConfigurationValue(ConfigPath, ConfigurationKey.Password, "s3cret pass");

            // reads the raw file to check the password is not stored in plain text.
            Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(UserFolder, "Sync.config")));
            Assert.Equal("s3cret pass", UserSettingsReaderWriter.GetConfigurationValue(ConfigPath, ConfigurationKey.Password));

            // the proxy password is written after Enc_type changes and must still be hidden and
            // read back.
            UserSettingsReaderWriter.SetConfigurationValue(ConfigPath, ConfigurationKey.Enc_type, "TDS_NOHASH");
            UserSettingsReaderWriter.SetConfigurationValue(ConfigPath, ConfigurationKey.PasswordforProxy, "proxy pass");

            Assert.DoesNotContain("proxy pass", File.ReadAllText(Path.Combine(UserFolder, "Sync.config")));
            Assert.Equal("proxy pass", UserSettingsReaderWriter.GetConfigurationValue(ConfigPath, ConfigurationKey.PasswordforProxy));
        }

        [Fact]
        public void UncheckedListIsWrittenReadAndTrimmed()
        {
            var lists = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);

            Assert.True(lists.SingleStatusWriteToUncheckedXMLList("/docs/a.txt", "Unchecked"));
            Assert.Equal("Unchecked", lists.SingleStatusReadFromUncheckedXMLList("/docs/a.txt"));

            // a was written before but is absent from the final list, so this is expected to
            // replace the whole list, not merge into it.
            lists.UnSelectedWrite(new SortedDictionary<string, string> { { "/docs/b.txt", "Unchecked" }, { "/docs/c.txt", "Unchecked" } });
            lists.RemoveSingleEntryFromUncheckedXML("/docs/b.txt");

            Assert.Equal(new SortedDictionary<string, string> { { "/docs/c.txt", "Unchecked" } }, lists.GetUncheckedFullList());

            //a list that can never be opened gives its error back instead of being retried forever
            string listPath = Path.Combine(UserFolder, "UnSel_" + Environment.UserName + ".config");
            // a folder at the list's path cannot be opened as a file, which raises
            // UnauthorizedAccessException.
            File.Delete(listPath);
            Directory.CreateDirectory(listPath);
            Assert.IsType<UnauthorizedAccessException>(ErrorOf(() => lists.GetUncheckedFullList()));
            Assert.IsType<UnauthorizedAccessException>(ErrorOf(() => lists.RemoveSingleEntryFromUncheckedXML("/docs/c.txt")));
        }

        [Fact]
        public void UncheckedListIsKeptApartForAnotherDesktopProfile()
        {
            var ownLists = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);
            ownLists.SingleStatusWriteToUncheckedXMLList("/docs/own.txt", "Unchecked");
            UserSettingsReaderWriter.SetConfigurationValue(ConfigPath, ConfigurationKey.UProfile_Desktop, "otherdesk");

            // built after the profile change, so it uses UnSel_otherdesk.config; ownLists keeps
            // the file chosen when it was built.
            var otherLists = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);
            otherLists.SingleStatusWriteToUncheckedXMLList("/docs/other.txt", "Unchecked");

            Assert.True(File.Exists(Path.Combine(UserFolder, "UnSel_otherdesk.config")));
            Assert.Equal(new[] { "/docs/other.txt" }, otherLists.GetUncheckedFullList().Keys);
            Assert.Equal(new[] { "/docs/own.txt" }, ownLists.GetUncheckedFullList().Keys);
        }

        [Fact]
        public void ServerListIsWrittenAndTrimmed()
        {
            var lists = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);

            lists.SelectiveSyncServerWrite(new SortedDictionary<string, string> { { "/docs/a.txt", "1" }, { "/docs/b.txt", "2" } });
            lists.RemoveSingleEntryFromServerXML("/docs/a.txt");

            Assert.Equal(new SortedDictionary<string, string> { { "/docs/b.txt", "2" } }, lists.GetServerFullList());

            //a damaged server list is dropped, as reading it does
            File.WriteAllText(Path.Combine(UserFolder, "SelSyncServer.config"), "");
            // removing from an empty, unreadable server list is expected to raise nothing and
            // leave the list empty.
            Assert.Null(ErrorOf(() => lists.RemoveSingleEntryFromServerXML("/docs/b.txt")));
            Assert.Empty(lists.GetServerFullList());
        }

        [Fact]
        public void EmptiedListIsReadBackFromItsBackup()
        {
            var lists = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);
            lists.UnSelectedWrite(new SortedDictionary<string, string> { { "/docs/a.txt", "Unchecked" } });

            // the list file is emptied, yet the read below must still find a.txt from the copy
            // kept when it was written.
            File.WriteAllText(Path.Combine(UserFolder, "UnSel_" + Environment.UserName + ".config"), "");

            Assert.Equal("Unchecked", lists.SingleStatusReadFromUncheckedXMLList("/docs/a.txt"));
        }
    }
}
