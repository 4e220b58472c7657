/*
 * Stores per-user settings and selective-sync lists in XML files laid out as .NET app config
 * files, opened through ConfigurationManager with a mapped file name and read or written through
 * their appSettings section. UserSettingsReaderWriter reads and writes single settings, and passes
 * a fixed set of sensitive keys through EncryptionDecryption, whose key handling depends on the
 * Enc_type setting in the same file. Its nested SelectiveSyncReaderWriter keeps two per-user
 * lists, a server list and an unselected list, as key/value files keyed by file path. All file
 * access goes through MainReaderWriterofConfigurationFiles, which first makes sure a '©' sentinel
 * entry exists, retries failed opens up to five times with a 10 ms sleep and message pumping, and
 * on a "Root element is missing" error restores the file from a '.bak' copy or deletes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Sync
{
   #region Configuration

   /// <summary>
   /// Static helpers for single settings. Callers pass the full path of the configuration file and
   /// a ConfigurationKey, and the enum member's name becomes the appSettings key, so renaming an
   /// enum member orphans the value already stored under the old name.
   /// </summary>
   public class UserSettingsReaderWriter
    {     
       //used for setting /writing values in the configuration file
       public static void SetConfigurationValue(string Configurationfilepath, ConfigurationKey KeyOfConfig, string ValueofKey)
       { 
           // These seven keys are stored encrypted. GetConfigurationValue tests the same list and
           // the two must match key for key, or a value written encrypted comes back as Base64
           // cipher text. Enc_type is read again on every call, so a value only decrypts correctly
           // while Enc_type still holds what it held when the value was written.
           if (KeyOfConfig == ConfigurationKey.SPassword ||KeyOfConfig == ConfigurationKey.EncryptionKey || KeyOfConfig == ConfigurationKey.EncodedPassword || KeyOfConfig == ConfigurationKey.EncodedEncryptionKey || KeyOfConfig ==ConfigurationKey.Password || KeyOfConfig == ConfigurationKey.PasswordforProxy || KeyOfConfig == ConfigurationKey.UserIdforProxy)
           { 
               //Encription type is read first so that we know, which Type of encryption is done for the password...Encryption types are either using MD5CryptoService Provider or not
               string EncryptionType = GetConfigurationValue(Configurationfilepath, ConfigurationKey.Enc_type);
               //password passed to main writer is encrypted
               ValueofKey = EncryptionDecryption.Encrypt(ValueofKey, EncryptionType);
           }
           //Actual write happens over here 
           MainReaderWriterofConfigurationFiles.Write(Configurationfilepath, KeyOfConfig.ToString(), ValueofKey);
       }

       /// <summary>
       /// Returns the stored text, or the NoFileorKey enum name as text when the path is empty, the
       /// file cannot be read or the key is absent; callers such as the SelectiveSyncReaderWriter
       /// constructor compare against that marker rather than null.
       /// </summary>
       public static string GetConfigurationValue(string Configurationfilepath, ConfigurationKey KeyOfConfig)
       {
           //used for reading the values from the Configuration file.
           string valueofKeyTobeRead = MainReaderWriterofConfigurationFiles.Read(Configurationfilepath, KeyOfConfig.ToString());
           // Enc_type is not in this list, so the nested GetConfigurationValue call reads it as
           // plain text and recurses no further. If Enc_type is absent it comes back as the
           // NoFileorKey text, which is not "TDS_NOHASH", so the MD5-hashed key form is used.
           if (KeyOfConfig == ConfigurationKey.SPassword || KeyOfConfig == ConfigurationKey.EncryptionKey || KeyOfConfig == ConfigurationKey.EncodedPassword || KeyOfConfig == ConfigurationKey.EncodedEncryptionKey || KeyOfConfig == ConfigurationKey.Password || KeyOfConfig == ConfigurationKey.PasswordforProxy || KeyOfConfig == ConfigurationKey.UserIdforProxy)
           {
               //This is used to read the Encryption type to know if the encryption was done using MD5Provider or not
               string EncryptionType= GetConfigurationValue(Configurationfilepath, ConfigurationKey.Enc_type);
               // When the key is missing, the NoFileorKey text reaches Decrypt. It is 11
               // characters, not a multiple of four, so Base64 decoding fails and Decrypt returns
               // it unchanged, keeping the marker intact for the caller. Stored values that are
               // not valid Base64 pass through the same way.
               valueofKeyTobeRead = EncryptionDecryption.Decrypt(valueofKeyTobeRead, EncryptionType);
           }

           return valueofKeyTobeRead;
       }
        /// <summary>
        /// Handles one user's selective-sync lists. The constructor fixes both file paths once, and
        /// every read, write and removal on the instance goes to those two files.
        /// </summary>
        public class SelectiveSyncReaderWriter
        {
            /// <summary>
            /// Full path of SelSyncServer.config in the user's folder; used by GetServerFullList,
            /// SelectiveSyncServerWrite and RemoveSingleEntryFromServerXML.
            /// </summary>
            internal string XmlPathServerList;
            /// <summary>
            /// Full path of the UnSel_&lt;account&gt;.config file; the account part is chosen in
            /// the constructor.
            /// </summary>
            internal string XmlPathUnSelectedList;
            public SelectiveSyncReaderWriter(string BriveDorUserName)
            {
                // Both list files sit directly in the folder PathEngine returns for this user ID.
                string userconfpath = PathEngine.GetUserIDFolderPath(BriveDorUserName);

                XmlPathServerList = userconfpath + @"\SelSyncServer.config";
                string Configurationfilepath = PathEngine.GetSyncConfigFullFilePath(BriveDorUserName);
                
                // The UProfile_Desktop setting of the sync configuration decides whose unselected
                // list is used.
                string SyncUser = UserSettingsReaderWriter.GetConfigurationValue(Configurationfilepath, ConfigurationKey.UProfile_Desktop);
                // The stored name wins only when it is non-empty, differs from the current Windows
                // account name and is not the NoFileorKey marker. Example: the setting holds
                // "userB" while Environment.UserName is "userA", giving
                // <folder>\UnSel_userB.config; with no setting the marker is returned, the else
                // branch runs and the path is <folder>\UnSel_userA.config.
                if (!SyncUser.Equals(Environment.UserName) && !string.IsNullOrEmpty(SyncUser) && !SyncUser.Equals(ConfigurationKey.NoFileorKey.ToString()))
                {
                    XmlPathUnSelectedList = userconfpath + @"\UnSel_" + SyncUser + ".config";
                    // Traced only when the stored name overrides the current account, so the
                    // chosen file can be checked in the log.
                    TraceWriter.Write(TraceWriter.TraceType.INFORMATION,"[UnSel_Path] "+ XmlPathUnSelectedList);
                }
                else
                    XmlPathUnSelectedList = userconfpath + @"\UnSel_" + Environment.UserName + ".config";
            }

            /// <summary>
            /// Records one entry keyed by file path with its status text. Returns false instead of
            /// throwing when the underlying write gives up after its retries.
            /// </summary>
            public bool SingleStatusWriteToUncheckedXMLList(string keyFilePath, string statusOfFile)
            {
                return SingleStatusWriteToUncheckedXMLListWhereAndWhat(XmlPathUnSelectedList, keyFilePath, statusOfFile);
            }

            /// <summary>
            /// Returns the status text for the path, or the NoFileorKey text when the path is not
            /// in the unselected list or the file cannot be read.
            /// </summary>
            public string SingleStatusReadFromUncheckedXMLList(string keyFilePath)
            {
                return SingleStatusReadFromUncheckedXMLListWhereAndWhat(XmlPathUnSelectedList, keyFilePath);
            }

            private string SingleStatusReadFromUncheckedXMLListWhereAndWhat(string xmlPath, string keyFilePath)
            {
                return MainReaderWriterofConfigurationFiles.Read(xmlPath, keyFilePath);
            }

            /// <summary>
            /// MainReaderWriterofConfigurationFiles.Write rethrows after its fifth failed attempt;
            /// this wrapper logs that exception and turns it into a false result.
            /// </summary>
            private bool SingleStatusWriteToUncheckedXMLListWhereAndWhat(string xmlPath, string keyFilePath, string statusOfFile)
            {
                try
                {
                    MainReaderWriterofConfigurationFiles.Write(xmlPath, keyFilePath, statusOfFile);
                    return true;
                }
                catch (Exception ex)
                {
                    TraceWriter.Write(TraceWriter.TraceType.FAILURE, "### Exception in SingleStatusWriteToUncheckedXMLListWhereAndWhat: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    return false;
                }
            }

            /// <summary>
            /// Removes one path from the server list file in place, keeping the other entries.
            /// </summary>
            public void RemoveSingleEntryFromServerXML(string pathAsKey)
            {
                string Configurationfilepath = XmlPathServerList;

                // The same map is reused on every retry; it is cleared only after the successful
                // save, just before the loop breaks.
                System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                map.ExeConfigFilename = Configurationfilepath;
                // Up to five opens: failures one to four wait 10 ms, pump Windows messages and try
                // again; the fifth failure is rethrown to the caller.
                int MaximumRetries = 5;
                int attempt = 0;

                while (true)
                {
                    System.Configuration.Configuration config;
                    try
                    {
                        config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
                        #region Check() null element
                        try
                        {
                            // Settings["©"] returns null when the sentinel is absent, so reading
                            // ElementInformation throws and the catch below adds the sentinel and
                            // saves. Either way the file ends up holding at least the '©' entry,
                            // which the list readers skip.
                            if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                            {
                                config.AppSettings.Settings.Add("©", "©");
                                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                                System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                            }
                        }
                        catch (Exception)
                        {
                            config.AppSettings.Settings.Add("©", "©");
                            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                            System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                        }
                        #endregion
                        // Saving with ConfigurationSaveMode.Modified writes back the changed
                        // appSettings section, and RefreshSection makes later reads in this
                        // process reload it.
                        config.AppSettings.Settings.Remove(pathAsKey);
                        config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                        System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                        map = null;
                        config = null;
                    }
                    catch (System.Configuration.ConfigurationErrorsException ex)
                    {
                        // The attempt is counted before any recovery, so a delete in the branch
                        // below still uses up one of the five tries.
                        if (++attempt >= MaximumRetries)
                            throw;
                        // A "Root element is missing" error means the XML is empty or broken. The
                        // server list is deleted rather than restored from a backup, so the next
                        // attempt opens a missing file and starts an empty list holding only the
                        // sentinel.
                        if (ex.Message.Contains("Root element is missing"))
                        {
                            try
                            {
                                // Deletion is limited to a path naming the server list file.
                                if (Configurationfilepath.Contains(@"\SelSyncServer.config"))
                                {
                                    File.Delete(Configurationfilepath);
                                    TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "### Root element is missing exception in RemoveSingleEntryFromServerXML.Path is : " + Configurationfilepath);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed delete still ends in a pause and another attempt rather
                                // than an exception, until the attempt limit is hit.
                                config = null;
                                System.Threading.Thread.Sleep(10);
                                Application.DoEvents();
                                continue;
                            }
                        }
                        config = null;
                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                    catch (Exception)
                    {
                        if (++attempt >= MaximumRetries)
                            throw;
                        config = null;
                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                    // Reached only after the removal was saved; every failure path above ends in
                    // continue or throw.
                    break;
                }
            }

            /// <summary>
            /// Same open, sentinel, remove, save and retry sequence as
            /// RemoveSingleEntryFromServerXML, applied to the unselected list file.
            /// </summary>
            public void RemoveSingleEntryFromUncheckedXML(string pathAsKey)
            {
                //function to remove single entry from unselected list
                string Configurationfilepath = XmlPathUnSelectedList;

                System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                map.ExeConfigFilename = Configurationfilepath;
                int MaximumRetries = 5;
                // Five attempts in total, counted the same way as in the server-list removal.
                int attempt = 0;

                while (true)
                {
                    System.Configuration.Configuration config;
                    try
                    {
                        config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
                        #region Check() null element
                        try
                        {
                            if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                            {
                                config.AppSettings.Settings.Add("©", "©");
                                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                                System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                            }
                        }
                        catch (Exception)
                        {
                            config.AppSettings.Settings.Add("©", "©");
                            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                            System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                        }
                        #endregion
                        config.AppSettings.Settings.Remove(pathAsKey);
                        config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                        System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                        map = null;
                        config = null;
                    }
                    catch (System.Configuration.ConfigurationErrorsException ex)
                    {
                        if (++attempt >= MaximumRetries)
                            throw;
                        // On a broken file the unselected list may be deleted, depending on the
                        // path test below, and the next attempt then starts from a missing file.
                        if (ex.Message.Contains("Root element is missing"))
                        {
                            try
                            {
                                if (!Configurationfilepath.Contains(@"\UnSel+" + Environment.UserName + ".config"))
                                {
                                    File.Delete(Configurationfilepath);
                                    TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "### Root element is missing exception in RemoveSingleEntryFromUncheckedXML.Path is : " + Configurationfilepath);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed delete still leads to another attempt, which is counted
                                // when it fails again.
                                config = null;
                                System.Threading.Thread.Sleep(10);
                                Application.DoEvents();
                                continue;
                            }
                        }
                        config = null;
                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                    catch (Exception)
                    {
                        if (++attempt >= MaximumRetries)
                            throw;
                        config = null;
                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                    // Reached only after a successful save.
                    break;
                }
            }

            /// <summary>
            /// Returns null when the unselected list file does not exist, otherwise a map from file
            /// path to status, sorted by key, without the '©' sentinel; callers must tell null
            /// apart from an empty map.
            /// </summary>
            public SortedDictionary<string,string> GetUncheckedFullList()
            {
                //function to get the full lsit of selective sync
                return FullListWhereAndWhat(XmlPathUnSelectedList);
            }

            /// <summary>
            /// Same result shape as GetUncheckedFullList, read from the server list file.
            /// </summary>
            public SortedDictionary<string, string> GetServerFullList()
            {
                return FullListWhereAndWhat(XmlPathServerList);
            }

            /// <summary>
            /// Replaces the whole unselected list with the given map; entries not in the map are
            /// gone afterwards.
            /// </summary>
            public void UnSelectedWrite(SortedDictionary<string, string> unSelected)
            {
               
                UnCheckedWriteWhereAndWhat(unSelected);

            }

            /// <summary>
            /// Replaces the whole server list with the given map.
            /// </summary>
            public void SelectiveSyncServerWrite( SortedDictionary<string, string> ServerDict)
            {
                
                SelectiveSyncServerWriteWhereAndWhat(ServerDict);
                       
            }

            private void UnCheckedWriteWhereAndWhat(SortedDictionary<string, string> unSelected)
            {
                // WriteDictionary only adds or replaces keys, so deleting the file first is what
                // drops entries missing from the new map.
                string Configurationfilepath = XmlPathUnSelectedList;
                //Deletion of config file is needed to clear up existing key value pairs
                try
                {
                    // File.Delete does not throw for a file that does not exist, so a first write
                    // goes through. When the delete fails, for instance on a locked file, the
                    // method logs and returns, leaving the previous list as it was.
                    File.Delete(Configurationfilepath);
                }
                catch(Exception delEx)
                {
                    TraceWriter.Write(TraceWriter.TraceType.FAILURE,"UnselectedList Xml file failed to delete: "+delEx.Message + Environment.NewLine + delEx.StackTrace);
                    return;
                }
                // WriteDictionary is an instance method, so a throwaway instance is created just
                // for this call.
                MainReaderWriterofConfigurationFiles xmldictionaryRW=new MainReaderWriterofConfigurationFiles();
                xmldictionaryRW.WriteDictionary(Configurationfilepath, unSelected);
                xmldictionaryRW = null;
            }
            /// <summary>
            /// Mirrors UnCheckedWriteWhereAndWhat for the server list: delete the file, then write
            /// every entry of the map into a fresh file.
            /// </summary>
            private void SelectiveSyncServerWriteWhereAndWhat(SortedDictionary<string ,string> ServerDict)
            {
                string Configurationfilepath = XmlPathServerList;
                //Deletion of config file is needed to clear up existing key value pairs
                try
                {
                    // A missing file is not an error here; a failed delete leaves the old server
                    // list unchanged.
                    File.Delete(Configurationfilepath);
                }
                catch (Exception delEx)
                {
                    TraceWriter.Write(TraceWriter.TraceType.FAILURE, "UnselectedList Xml file failed to delete: " + delEx.Message + Environment.NewLine + delEx.StackTrace);
                    return;
                }
                MainReaderWriterofConfigurationFiles xmldictionaryRW = new MainReaderWriterofConfigurationFiles();
                xmldictionaryRW.WriteDictionary(Configurationfilepath, ServerDict);
                xmldictionaryRW = null;
            }
           

            /// <summary>
            /// Shared by both list readers; the path passed in decides which list is read.
            /// </summary>
            private static SortedDictionary<string, string> FullListWhereAndWhat(string Configurationfilepath)
            {
                int MaximumRetries = 5;
                int attempt = 0;
                while (true)
                {
                    // The map is rebuilt on each retry, so the path is always taken from the
                    // argument.
                    System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                    map.ExeConfigFilename = Configurationfilepath;

                    try
                    {
                        // Opening the mapped file does not require it to exist; a missing file
                        // opens as an empty configuration.
                        System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

                        #region Check() null element
                        try
                        {
                            if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                            {
                                config.AppSettings.Settings.Add("©", "©");
                                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                                System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                            }
                        }
                        catch (Exception)
                        {
                            config.AppSettings.Settings.Add("©", "©");
                            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                            System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                        }
                        #endregion

                        // HasFile is false when no file exists at the path; that case returns null
                        // rather than an empty map.
                        if (!config.HasFile)//no file found 
                        {
                            return null;
                        }
                        SortedDictionary<string, string> _Selective = new SortedDictionary<string, string>();


                        // Copies every appSettings key except the sentinel. Example: a file
                        // holding "©" and "C:\a" with value "0" yields a map with the single entry
                        // "C:\a" → "0".
                        for (long i = 0; i <= config.AppSettings.Settings.AllKeys.LongLength - 1; i++)
                        {
                            if (config.AppSettings.Settings.AllKeys[i] != "©")
                            {
                                string key = config.AppSettings.Settings.AllKeys[i];
                                _Selective.Add(key, config.AppSettings.Settings[key].Value);
                            }
                        }

                        return _Selective;
                    }
                    catch (System.Configuration.ConfigurationErrorsException ex)
                    {
                        // Each failure is logged before the attempt count is checked; the fifth
                        // one is rethrown.
                        TraceWriter.Write(TraceWriter.TraceType.FAILURE, "FullListWhereAndWhat(1) : " + ex.Message + Environment.NewLine + ex.StackTrace);
                        if (++attempt >= MaximumRetries)
                            throw;
                        // A broken file is deleted without a backup restore, so the next attempt
                        // sees a missing file and the list comes back empty.
                        if (ex.Message.Contains("Root element is missing"))
                        {
                            try
                            {

                                File.Delete(Configurationfilepath);

                            }
                            catch (Exception ex1)
                            {
                                // A failed delete is only logged; the loop still retries, and the
                                // attempt limit ends it.
                                TraceWriter.Write(TraceWriter.TraceType.FAILURE, "FullListWhereAndWhat(2) : " + ex1.Message + Environment.NewLine + ex1.StackTrace);
                            }
                        }

                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Other errors, such as a locked file, are also retried up to the
                        // five-attempt limit and then rethrown.
                        TraceWriter.Write(TraceWriter.TraceType.FAILURE, "FullListWhereAndWhat(3) : " + ex.Message + Environment.NewLine + ex.StackTrace);
                        if (++attempt >= MaximumRetries)
                            throw;
                        System.Threading.Thread.Sleep(10);
                        Application.DoEvents();
                        continue;
                    }
                }
            }
        }
    }
   /// <summary>
   /// Reads and writes single appSettings keys through static Read and Write and writes whole maps
   /// through the instance method WriteDictionary. All three treat a path containing the
   /// NoFileorKey text as having no file and return without touching the disk.
   /// </summary>
   internal class MainReaderWriterofConfigurationFiles
   {
       /// <summary>
       /// Returns the key's value or the NoFileorKey text. Failures inside the retry loop are never
       /// rethrown; after five failed opens the file is deleted and the marker returned.
       /// </summary>
       public static string Read(string Configurationfilepath, string keyTobeRead)
       {
           //document on what the Read does...  https://msdn.microsoft.com/en-us/library/system.configuration.configurationfilemap(v=vs.110).aspx
           if (String.IsNullOrEmpty(Configurationfilepath))
           {
               TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "Config file path is null,so exiting Read");
               return ConfigurationKey.NoFileorKey.ToString();
           }
           // Catches paths assembled from a marker value, where the path lookup itself found
           // nothing.
           if (Configurationfilepath.Contains(ConfigurationKey.NoFileorKey.ToString()))
               return ConfigurationKey.NoFileorKey.ToString();

           // Five open attempts, each failure followed by a 10 ms sleep and message pumping before
           // the next one.
           int MaximumRetries = 5;
           System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
           map.ExeConfigFilename = Configurationfilepath;
           for (int i = 0; i < MaximumRetries; i++)
           {
               System.Configuration.Configuration config;
               try
               {
                   config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

                  #region Check() null element
                   try
                   {
                       // Settings["©"] is null when the sentinel is missing, so the catch adds and
                       // saves it; the read path can therefore create or modify the file.
                       if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                       {
                           config.AppSettings.Settings.Add("©", "©");
                           config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                           System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                       }
                   }
                   catch (Exception )
                   {
                       config.AppSettings.Settings.Add("©", "©");
                       config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                       System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                   }
                   #endregion
                   // The value is returned only when the file exists and holds the key; otherwise
                   // the marker below is returned at once, without retrying.
                   if (config.HasFile && config.AppSettings != null && config.AppSettings.Settings != null
                       && config.AppSettings.Settings[keyTobeRead] != null)
                   {
                       string configKeyValue = config.AppSettings.Settings[keyTobeRead].Value;
                       map = null; config = null;
                       return configKeyValue;
                   }
                   // A file that exists but lacks the key gives the same marker as a missing file.
                   map = null; config = null;
                   return ConfigurationKey.NoFileorKey.ToString();
               }
               catch (System.Configuration.ConfigurationErrorsException ex)
               {
                   // On a broken file, the copy at Configurationfilepath + ".bak" is copied over
                   // it and the loop reopens the restored file.
                   if (ex.Message.Contains("Root element is missing"))
                   {
                       try
                       {
                           TraceWriter.Write(TraceWriter.TraceType.FAILURE, "### Exception Root element is missing during Read normal in " + Path.GetFileName(Configurationfilepath));
                           TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "Retrieving XML backup");

                           // This is the same .bak copy that WriteDictionary refreshes after each
                           // save.
                           string backupPath = Configurationfilepath + ".bak";

                           bool copiedBackup = false;
                           // Up to three copy tries, each made only when the backup exists; errors
                           // from the copy are swallowed and the outer loop retries the open
                           // either way.
                           for (int j = 0; j < 3 && !copiedBackup; j++)
                           {
                               if (File.Exists(backupPath))
                               {
                                   try
                                   {
                                       File.Copy(backupPath, Configurationfilepath, true);
                                       copiedBackup = true;
                                   }
                                   catch (Exception)
                                   {

                                   }
                               }
                           }

                       }
                       catch (Exception)
                       {
                            
                       }
                   }
                   // Every failed open, restored or not, pauses 10 ms and pumps messages before
                   // the next attempt.
                   config = null;
                   System.Threading.Thread.Sleep(10);
                   Application.DoEvents();
                   continue;
               }
               catch (Exception )
               {
                   config = null;
                   System.Threading.Thread.Sleep(10);
                   Application.DoEvents();
                   continue;
               }
           }
           // Reached after five failed opens. The unreadable file is deleted, up to three tries
           // with 10 ms pauses, so the next access starts from an empty file; an exception from
           // File.Delete here is not caught.
           int DelCount = 0;
           while (File.Exists(Configurationfilepath) && DelCount++ < 3)
           {
               TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "Unable to Read config so delete it, " + Configurationfilepath);
               File.Delete(Configurationfilepath);
               System.Threading.Thread.Sleep(10);
               Application.DoEvents();
           }
           // The caller sees the same marker as for a missing key.
           return ConfigurationKey.NoFileorKey.ToString();
       }
       /// <summary>
       /// Sets one key, replacing any earlier value. Failures are retried, and the fifth failed
       /// attempt is rethrown to the caller.
       /// </summary>
       public static void Write(string Configurationfilepath, string KeyTobeModified, string ValueOftheKey)
       {
           //document on what the write does...  https://msdn.microsoft.com/en-us/library/system.configuration.configurationfilemap(v=vs.110).aspx
           if (String.IsNullOrEmpty(Configurationfilepath))
           {
               TraceWriter.Write(TraceWriter.TraceType.INFORMATION, "Config file path is null,so exiting write");
               return;
           }

           // A marker-based path is ignored silently, without tracing.
           if (Configurationfilepath.Contains(ConfigurationKey.NoFileorKey.ToString()))
           {
               return;
           }
           
           int MaximumRetriesForWrite = 5;
           System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
           map.ExeConfigFilename = Configurationfilepath;
           bool written = false;
           // The written flag ends the loop after the first successful save.
           for (int attempt = 0; attempt < MaximumRetriesForWrite && written == false; attempt++)
           {
               System.Configuration.Configuration config;
               try
               {
                   config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

                   #region Check() null element
                   try
                   {
                       // Same sentinel check as in Read; when the sentinel is missing the catch
                       // adds it and logs a critical trace.
                       if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                       {
                           config.AppSettings.Settings.Add("©", "©");
                           config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                           System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                       }
                   }
                   catch (Exception )
                   {
                       config.AppSettings.Settings.Add("©", "©");
                       config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                       System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                       TraceWriter.Write(TraceWriter.TraceType.CRITICAL, "MainReaderWriterofConfigurationFiles::Write ### Exception while writing unicode char");
                   }
                   #endregion

                   if (!(config == null) && !(config.AppSettings == null) && !(config.AppSettings.Settings == null))
                   {
                       // The key is removed before Add, so an existing key ends up holding only
                       // the new value.
                       config.AppSettings.Settings.Remove(KeyTobeModified);
                       config.AppSettings.Settings.Add(KeyTobeModified, ValueOftheKey);
                   }
                   else
                   {
                       TraceWriter.Write(TraceWriter.TraceType.FAILURE, "Write(): Unable to write to Config file. Config in null");
                   }
                   config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                   System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                   map = null; config = null;
                   written = true;
               }
               catch (System.Configuration.ConfigurationErrorsException ex)
               {
                   // The fifth attempt, index 4, rethrows; SetConfigurationValue passes the
                   // exception to its caller, while SingleStatusWriteToUncheckedXMLList turns it
                   // into false.
                   if (attempt == MaximumRetriesForWrite - 1)
                       throw;
                   // Recovery from a broken file: restore the .bak copy when one exists. With no
                   // backup, or when every copy fails, the file is deleted, so the next attempt
                   // creates a new file holding only the sentinel and this key.
                   if (ex.Message.Contains("Root element is missing"))
                   {
                       try
                       {
                           TraceWriter.Write(TraceWriter.TraceType.CRITICAL, "### Exception Root element is missing during Write");
                           string backupPath = Configurationfilepath + ".bak";
                           if (File.Exists(backupPath))
                           {
                               bool copiedBackup = false;
                               // Five copy tries over the broken file; the restored file is
                               // reopened on the next pass of the outer loop.
                               for (int i = 0; i < 5; i++)
                               {
                                   try
                                   {
                                       File.Copy(backupPath, Configurationfilepath, true);
                                       copiedBackup = true;
                                   }
                                   catch (Exception)
                                   {

                                   }
                               }
                               if (copiedBackup)
                               {
                                   config= null;
                                   System.Threading.Thread.Sleep(10);
                               }
                               else
                               {
                                   config= null;
                                   // Up to three deletes with a 10 ms pause before each, skipped
                                   // once the file is gone.
                                   for (int i = 0; i < 3; i++)
                                   {
                                       if (File.Exists(Configurationfilepath))
                                       {
                                           System.Threading.Thread.Sleep(10);
                                           File.Delete(Configurationfilepath);
                                       }
                                   }
                               }

                           }
                           else
                           {
                               config= null;
                               // Same delete sequence as above, used when no backup exists.
                               for (int i = 0; i < 3; i++)
                               {
                                   if (File.Exists(Configurationfilepath))
                                   {
                                       System.Threading.Thread.Sleep(10);
                                       File.Delete(Configurationfilepath);
                                   }
                               }

                           }
                       }
                       catch (Exception)
                       {
                       }
                   }
                   // After any recovery the loop pauses, pumps messages and tries the write again.
                   config= null;
                   System.Threading.Thread.Sleep(10);
                   Application.DoEvents();
               }
               catch (Exception )
               {
                   // Other errors, such as a locked file, get the same five-attempt limit and are
                   // rethrown on the last one.
                   if (attempt == MaximumRetriesForWrite - 1)
                       throw;
                   config= null;
                   System.Threading.Thread.Sleep(10);
                   Application.DoEvents();
                   continue;
               }
           }
       }
      /// <summary>
      /// Merges every map entry into the file; keys already in the file but not in the map stay,
      /// which is why the list writers delete the file first. After the save it replaces
      /// Configurationfilepath + ".bak" with a copy of the new file, the backup that Read, Write
      /// and this method restore from.
      /// </summary>
      public void WriteDictionary(string Configurationfilepath, SortedDictionary<string, string> ItemList)
      {
          // There is no null or empty check as in Read and Write, so the path must not be null
          // here.
          if (Configurationfilepath.Contains(ConfigurationKey.NoFileorKey.ToString()))
          {
              TraceWriter.Write(TraceWriter.TraceType.CRITICAL, "Configuration file path contained NOFILEORKEY, so exiting write dictionary");
              return;
          }

          System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
          map.ExeConfigFilename = Configurationfilepath;
          int MaximumRetries = 5;
          int attempt = 0;

          while (true)
          {
              System.Configuration.Configuration config;
              try
              {
                  config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
                  #region Check() null element
                  try
                  {
                      if (!config.AppSettings.Settings["©"].ElementInformation.IsPresent)
                      {
                          config.AppSettings.Settings.Add("©", "©");
                          config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                          System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                      }
                  }
                  catch (Exception)
                  {
                      config.AppSettings.Settings.Add("©", "©");
                      config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                      System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                  }
                  #endregion
                  // Remove before Add makes each key take the map's value. An empty map still
                  // saves a file holding just the sentinel.
                  foreach (string key in ItemList.Keys)
                  {
                      config.AppSettings.Settings.Remove(key);
                      config.AppSettings.Settings.Add(key, ItemList[key]);
                  }
                  config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                  System.Configuration.ConfigurationManager.RefreshSection("AppSettings");
                  map = null; config = null;


                  //CREATING A BACKUP OF THE filter file
                  string BackupFilterPath = Configurationfilepath + ".bak";
                  // The old backup is deleted first, with up to 100 immediate retries and no
                  // pause; after that it gives up and logs.
                  int filterLoop = 0;
                  while (File.Exists(BackupFilterPath))
                  {
                      try
                      {
                          File.Delete(BackupFilterPath);
                          break;
                      }
                      catch (Exception ex)
                      {
                          ++filterLoop;
                          if (filterLoop >= 100)
                          {
                              TraceWriter.Write(TraceWriter.TraceType.FAILURE, "###  Backup file deletion failed for  : " + Path.GetFileName(Configurationfilepath) + " Loop: " + filterLoop + Environment.NewLine + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
                              break;
                          }
                      }
                  }
                  filterLoop = 0;
                  // The new file is then copied to .bak, overwriting, with up to 100 immediate
                  // retries. When both steps fail the backup may be missing or stale, and the
                  // method still treats the write as done.
                  while (true)
                  {
                      try
                      {
                          File.Copy(Configurationfilepath, Configurationfilepath + ".bak", true);
                          break;
                      }
                      catch (Exception ex)
                      {
                          ++filterLoop;
                          if (filterLoop >= 100)
                          {
                              TraceWriter.Write(TraceWriter.TraceType.FAILURE, "###Backup file write failed for : " + Path.GetFileName(Configurationfilepath) + " Loop: " + filterLoop + Environment.NewLine + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
                              break;
                          }
                      }
                  }


                  // Leaves the retry loop after the save and the backup step, whether or not the
                  // backup succeeded.
                  break;
              }
              catch (System.Configuration.ConfigurationErrorsException ex1)
              {
                  // The fifth failed attempt is rethrown; earlier ones fall through to recovery
                  // and a retry.
                  if (++attempt >= MaximumRetries)
                      throw;
                 
                  // On a broken file the .bak copy is copied over it, with up to 100 tries, and
                  // the write is retried. With no .bak the file is neither restored nor deleted,
                  // so the retries reopen the same broken file until the limit rethrows.
                  if (ex1.Message.Contains("Root element is missing"))
                  {
                      try
                      {
                          TraceWriter.Write(TraceWriter.TraceType.FAILURE, "### Exception Root element is missing during Write dictionary normal in " + Path.GetFileName(Configurationfilepath));
                          //-->get backup file and retrive from the previously saved file

                          string BackupFilterPath = Configurationfilepath + ".bak";
                          int filterCopyLoop = 0;
                          while (File.Exists(BackupFilterPath))
                          {
                              try
                              {
                                  File.Copy(BackupFilterPath, Configurationfilepath, true);
                                  break;
                              }
                              catch (Exception ex)
                              {
                                  ++filterCopyLoop;
                                  if (filterCopyLoop >= 100)
                                  {
                                      TraceWriter.Write(TraceWriter.TraceType.FAILURE, "### Backup file Retrieving failed during Copy  : " + Path.GetFileName(Configurationfilepath) + " Loop: " + filterCopyLoop + Environment.NewLine + "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
                                      break;
                                  }
                              }
                          }
                      }
                      catch (Exception)
                      {
                          // A failure during recovery still leads to another attempt.
                          config = null;
                          System.Threading.Thread.Sleep(10);
                          Application.DoEvents();
                          continue;
                      }
                  }
                  config = null;
                  System.Threading.Thread.Sleep(10);
                  Application.DoEvents();
                  continue;
              }
              catch (Exception )
              {
                  // Other errors are retried with the same limit and pause.
                  if (++attempt >= MaximumRetries)
                      throw;
                  config = null;
                  System.Threading.Thread.Sleep(10);
                  Application.DoEvents();
                  continue;
              }
          }
      }

   }
   
   /// <summary>
   /// Encrypts and decrypts single setting values with TripleDES. The Enc_type text picks the key
   /// form, so Encrypt and Decrypt must be given the same type for a value to round-trip.
   /// </summary>
   internal class EncryptionDecryption
     {
        #region Fields
        /// <summary>
        /// Key material, either hashed with MD5 or used as raw UTF-8 bytes. Values encrypted under
        /// one key cannot be decrypted after it changes.
        /// </summary>
        private const string SecurityKey = "CHANGE_ME_KEY_16";
        #endregion

        #region Methods
        /// <summary>
        /// This method decrypts the given cipher string using TripleDES with an MD5-hashed key.
        /// </summary>
        public static string Decrypt( string cipherstring, string strEncType)
        {
            // Empty input gives "" without any crypto; a null argument throws on Length.
            if (cipherstring.Length > 0)
            {
                byte[] keyArray;
                byte[] cipherArray;

                #region decryption logic
                try
                {
                   // Text that is not valid Base64 is treated as not encrypted and returned
                   // unchanged, which lets plain values and the NoFileorKey marker pass through
                   // GetConfigurationValue.
                   cipherArray = Convert.FromBase64String(cipherstring);
                }
                catch (FormatException)
                {
                   return cipherstring;
                }

                //decryption logic
                if (strEncType != "TDS_NOHASH")
                {
                    // MD5 turns the key text into 16 bytes, a key length TripleDES accepts. If
                    // hashing throws, the raw key bytes are used instead, as in the "TDS_NOHASH"
                    // case.
                    try
                    {
                        MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                        keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SecurityKey));
                        hashmd5.Clear();
                    }
                    catch (Exception ex)
                    {
                        TraceWriter.Write(TraceWriter.TraceType.FAILURE, "Caught Decrypt() \n" + ex.Message + "\n" + ex.StackTrace);
                        keyArray = System.Text.Encoding.UTF8.GetBytes(SecurityKey);
                    }
                }
                else
                {
                    // "TDS_NOHASH" uses the raw UTF-8 bytes of the key directly; their length must
                    // be one TripleDES accepts, 16 or 24 bytes, or setting Key throws.
                    keyArray = System.Text.Encoding.UTF8.GetBytes(SecurityKey);
                }

                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                // ECB mode needs no IV, so the Base64 text plus the key is all Decrypt needs. Mode
                // and padding must match Encrypt.
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;


                ICryptoTransform cTransform = tdes.CreateDecryptor();
                // Cipher text produced under another key or Enc_type will usually fail the PKCS7
                // padding check and throw a CryptographicException, which is not caught here.
                byte[] resultArray = cTransform.TransformFinalBlock(cipherArray, 0, cipherArray.Length);
                tdes.Clear();
                // The decrypted bytes are read as UTF-8, matching how Encrypt turned the text into
                // bytes.
                return System.Text.Encoding.UTF8.GetString(resultArray);

                #endregion
            }
            return "";
        }
        /// <summary>
        /// This method encrypts the given plain string using TripleDES with an MD5-hashed key.
        /// </summary>
        public static string Encrypt(string Toencrypt, string strEncType)
        {
            // Empty text stays empty and is never encrypted, matching Decrypt's own empty check,
            // so "" round-trips.
            if (Toencrypt.Length > 0)
            {
                byte[] keyArray;
                // The plain text is encoded as UTF-8 before encryption; Decrypt reads the result
                // back as UTF-8.
                byte[] encryptArray = UTF8Encoding.UTF8.GetBytes(Toencrypt);

                #region encryption logic

                // The same key choice as in Decrypt: MD5-hashed unless the type is "TDS_NOHASH".
                if (strEncType != "TDS_NOHASH")
                {
                    try
                    {
                        MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                        keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SecurityKey));
                        hashmd5.Clear();
                    }
                    catch (Exception ex)
                    {
                        TraceWriter.Write(TraceWriter.TraceType.FAILURE, "Caught Encrypt() \n" + ex.Message + "\n" + ex.StackTrace);
                        keyArray = System.Text.Encoding.UTF8.GetBytes(SecurityKey);
                    }
                }
                else
                {
                    keyArray = System.Text.Encoding.UTF8.GetBytes(SecurityKey);
                }

                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tdes.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(encryptArray, 0, encryptArray.Length);
                tdes.Clear();

                // Base64 output is what lets Decrypt tell stored cipher text from plain values.
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);

                #endregion
            }
            return "";
        }
        #endregion
    }


   
   #endregion
}
