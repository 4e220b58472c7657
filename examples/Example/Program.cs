/*
 * stores a password and a desktop profile in the user's Sync.config and prints both back, then
 * marks every path given as Unchecked in the unchecked list and in a server list. It drops the
 * first path from the server list only and prints both lists. The desktop profile is set before
 * the list reader is made, as the tests show the reader takes its unchecked-list file name from
 * that profile when it is built.
 */
using System;
using System.Collections.Generic;

namespace Sync.Example
{
    //uses the settings library as a calling program would: a user's password and desktop profile, then the selective-sync lists
    internal class Program
    {
        private static int Main(string[] args)
        {
            // at least one path is needed, since args[2] is removed from the server list below.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example <user id> <password> <file path> [<file path> ...]");
                return 1;
            }

            string userId = args[0];
            // for an empty id this is the text NoFileorKey, not a path.
            string Configurationfilepath = PathEngine.GetSyncConfigFullFilePath(userId);
            UserSettingsReaderWriter.SetConfigurationValue(Configurationfilepath, ConfigurationKey.Password, args[1]);
            UserSettingsReaderWriter.SetConfigurationValue(Configurationfilepath, ConfigurationKey.UProfile_Desktop, Environment.UserName);
            // the test for secrets expects the password encrypted on disk, so this prints it
            // decrypted.
            Console.WriteLine("Password: " + UserSettingsReaderWriter.GetConfigurationValue(Configurationfilepath, ConfigurationKey.Password));
            Console.WriteLine("UProfile_Desktop: " + UserSettingsReaderWriter.GetConfigurationValue(Configurationfilepath, ConfigurationKey.UProfile_Desktop));

            UserSettingsReaderWriter.SelectiveSyncReaderWriter selectiveSync = new UserSettingsReaderWriter.SelectiveSyncReaderWriter(userId);
            SortedDictionary<string, string> serverList = new SortedDictionary<string, string>();
            // starts at 2 because args[0] and args[1] are the id and the password.
            for (int i = 2; i < args.Length; i++)
            {
                selectiveSync.SingleStatusWriteToUncheckedXMLList(args[i], "Unchecked");
                // a path given twice is kept once, as the dictionary key is overwritten.
                serverList[args[i]] = "Unchecked";
            }
            selectiveSync.SelectiveSyncServerWrite(serverList);
            // with paths /a /b the unchecked list prints /a and /b, the server list only /b.
            selectiveSync.RemoveSingleEntryFromServerXML(args[2]);

            PrintList("Unchecked list", selectiveSync.GetUncheckedFullList());
            PrintList("Server list", selectiveSync.GetServerFullList());
            return 0;
        }

        private static void PrintList(string title, SortedDictionary<string, string> list)
        {
            Console.WriteLine(title + ":");
            foreach (KeyValuePair<string, string> entry in list)
                Console.WriteLine("  " + entry.Key + " = " + entry.Value);
        }
    }
}
