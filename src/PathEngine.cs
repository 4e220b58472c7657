using System;
using System.IO;

namespace Sync
{
    //where a user's settings files live
    public class PathEngine
    {
        public static string GetUserIDFolderPath(string userId)
        {
            if (String.IsNullOrEmpty(userId))
                return ConfigurationKey.NoFileorKey.ToString();

            string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sync", userId);
            //the list writers retry until they can save, so the folder must be there
            Directory.CreateDirectory(userFolder);
            return userFolder;
        }

        public static string GetSyncConfigFullFilePath(string userId)
        {
            if (String.IsNullOrEmpty(userId))
                return ConfigurationKey.NoFileorKey.ToString();

            return GetUserIDFolderPath(userId) + @"\Sync.config";
        }
    }
}
