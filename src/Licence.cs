/*
 * Holds the licence, a machine key plus game paths mapped to expiry dates, as static state.
 * FetchLicence loads the licence from the binary file in the user's application data folder,
 * because FetchOnlineLicence returns null. It then drops expired games and writes the licence
 * back. CheckLicenceID compares the key with a hash of each network adapter's MAC address, and the
 * game dictionary decides which installed games FilesManager keeps. The other methods read
 * _ActiveLicence, so FetchLicence runs first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SmartwallLauncher
{
    [Serializable]
    public class Licence
    {
        public string Key;
        /// <summary>
        /// Keys are compared with FilesManager's relative game paths such as "Games/A", and values
        /// are expiry timestamps.
        /// </summary>
        public Dictionary<string, DateTime> GameLicences = new Dictionary<string, DateTime>();
    }

    static class LicenceManager
    {
        static string LOCAL_LICENSE_PATH;

        static Licence _ActiveLicence;

        /// <summary>
        /// Returns 0:the licence is not fetched 1:Licence fetch from server 2:licence fetched locally
        /// </summary>
        public static int FetchLicence()
        {
            int res = 0;
            Licence temp = FetchOnlineLicence();

            if (temp == null)
            {
                temp = LoadLicenceFromFile();
                res = 2;
            }
            else
            {
                res = 1;
            }

            _ActiveLicence = temp;
            // Whatever the source, the result becomes 0 when no licence was obtained.
            if (_ActiveLicence == null)
            {
                res = 0;
            }
            else
            {
                // Expired games are removed and the result is saved before anything else reads it.
                _ActiveLicence= ClearExpiredGames(_ActiveLicence);
                PersistLicence();
            }
            return res;
        }

        public static Licence FetchOnlineLicence()
        {
            return null;
        }

        public static Licence LoadLicenceFromFile()
        {
            Licence res = null;
            // A read or deserialization failure, or an object of another type, leaves the result
            // null.
            try
            {
                if (File.Exists(LOCAL_LICENSE_PATH))
                {

                    FileStream fs = File.OpenRead(LOCAL_LICENSE_PATH);
                    BinaryFormatter formatter = new BinaryFormatter();
                    object readObj = formatter.Deserialize(fs);
                    fs.Close();

                    res = readObj as Licence;
                }
            }
            catch (Exception)
            {

            }
            return res;
        }

        private static Licence ClearExpiredGames(Licence lic)
        {
            List<string> toRemove = new List<string>();

            foreach (KeyValuePair<string, DateTime> g in lic.GameLicences)
            {
                // Compares whole days. The difference is below one second unless the expiry date
                // is after today, so a game expiring today is removed, while one expiring tomorrow
                // gives one day and is kept.
                if (g.Value.Date - DateTime.Now.Date < TimeSpan.FromSeconds(1))
                {
                    toRemove.Add(g.Key);
                }
            }

            foreach (string s in toRemove)
            {
                lic.GameLicences.Remove(s);
            }

            return lic;
        }

        static LicenceManager()
        {
            LOCAL_LICENSE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + System.IO.Path.DirectorySeparatorChar + "LicenceKey";
        }

        public static void PersistLicence()
        {
            // Serialized with BinaryFormatter to the same path LoadLicenceFromFile reads.
            FileStream fs = File.OpenWrite(LOCAL_LICENSE_PATH);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(fs, _ActiveLicence);
            fs.Close();
        }

        public static bool CheckLicenceID()
        {
            bool validKey = false;

            if (_ActiveLicence != null)
            {
                // Only adapters that are up or down and not loopback are checked; adapters in
                // other states are skipped.
                var macAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => (nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Down)
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetPhysicalAddress().ToString());

                foreach (string mac in macAddresses)
                {
                    StringBuilder hash = new StringBuilder();
                    var theSHA256 = SHA256Managed.Create();

                    // The MAC's string form is hashed with SHA-256 and written as 64 uppercase hex
                    // digits, and the key must match exactly, including letter case.
                    Byte[] arr2 = theSHA256.ComputeHash(Encoding.UTF8.GetBytes(mac));
                    foreach (Byte testString in arr2)
                        hash.Append(testString.ToString("X2"));

                    if (hash.ToString().Equals(_ActiveLicence.Key))
                    {
                        validKey = true;
                        break;
                    }
                }
            }

            return validKey;
        }

        public static void CleanLicence()
        {
            // Removes games whose full expiry timestamp has already passed. This changes only the
            // in-memory licence and nothing is persisted.
            if (_ActiveLicence != null)
            {
                List<string> overDueGames = new List<string>();
                foreach (KeyValuePair<string, DateTime> pair in _ActiveLicence.GameLicences)
                {
                    if (DateTime.Compare(pair.Value, DateTime.Now) < 0)
                    {
                        overDueGames.Add(pair.Key);
                    }
                }

                foreach (string overDue in overDueGames)
                {
                    _ActiveLicence.GameLicences.Remove(overDue);
                }
            }
        }

        /// <summary>
        /// Returns true if there where games that was unlicensed
        /// </summary>
        public static bool DeleteUnlicencedContent()
        {
            return FilesManager.ClearUnlicencedContent(_ActiveLicence);
        }

        /// <summary>
        /// Returns true if some content of licensed games is missing
        /// </summary>
        public static bool CheckForMissingContent()
        {
            return FilesManager.CheckForMissingContent(_ActiveLicence);
        }
    }
}
