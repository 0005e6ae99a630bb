/*
 * Holds the app's lasting state, both capture options and the history of burst sets, as one lazily
 * created instance serialized to Settings.xml in isolated storage. Current loads it on first use,
 * falling back to defaults when the file is absent or unreadable; callers change the instance and
 * then call SaveToStorage to persist it. ShotsPerSecond and LastBurstSet are computed views kept
 * out of the XML.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace CameraBurst
{
    public class Settings
    {
        private static Settings singleton;

        /// <summary>
        /// Last folder number handed out; StartCapture increments it before naming a set, and
        /// nothing here resets it, so numbers keep rising after history is deleted.
        /// </summary>
        public int FolderNumber { get; set; }

        [XmlIgnore]
        public double ShotsPerSecond
        {
            // Derived from DurationBetweenShots: 333 ms gives 1000 / 333 = 3.003, rounded to 3.0.
            // Setting 3 stores (int)(1000 / 3.0) = 333.
            get
            {
                return Math.Round(1000.0 / DurationBetweenShots, 1);
            }
            set 
            { 
                DurationBetweenShots = (int)(1000 / value); 
            }
        }
        public int DurationBetweenShots { get; set; }
        public int ShotCount { get; set; }

        public ObservableCollection<BurstSet> BurstSets { get; set; }

        [XmlIgnore]
        public BurstSet LastBurstSet
        {
            get
            {
                // Throws when BurstSets is empty, so it is usable only while a set exists, as
                // during a burst after StartCapture has added one.
                return BurstSets[BurstSets.Count - 1];
            }
        }

        public Settings()
        {
            FolderNumber = 0;
            // XmlSerializer runs this constructor before filling in properties, so these defaults
            // also cover values missing from a stored file.
            DurationBetweenShots = 333;
            ShotCount = 5;
            BurstSets = new ObservableCollection<BurstSet>();
        }

        public static Settings Current
        {
            get
            {
                if (singleton == null)
                {
                    singleton = Settings.LoadFromStorage();
                }

                return singleton;
            }
        }


        public void SaveToStorage()
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();

            // FileMode.Create replaces the earlier file, so the whole state is rewritten on each
            // save.
            IsolatedStorageFileStream stream = new IsolatedStorageFileStream("Settings.xml", FileMode.Create, store);

            XmlSerializer ser = new XmlSerializer(typeof(Settings));

            try
            {
                ser.Serialize(stream, this);

            }
            finally
            {
                stream.Close();
                store.Dispose();
            }
        }

        public static Settings LoadFromStorage()
        {
            // A missing file or any failure while opening or reading it leaves this fresh default
            // instance as the result.
            Settings result = new Settings();
            try
            {
                var store = IsolatedStorageFile.GetUserStoreForApplication();

                if (store.FileExists("Settings.xml"))
                {
                    IsolatedStorageFileStream stream = new IsolatedStorageFileStream("Settings.xml", FileMode.Open, store);

                    XmlSerializer ser = new XmlSerializer(typeof(Settings));
                    try
                    {
                        result = (Settings)ser.Deserialize(stream);
                    }
                    finally
                    {
                        stream.Close();
                        store.Dispose();
                    }
                }
                else
                    store.Dispose();
            }
            catch
            {
            }

            return result;
        }


        public void DeleteAllHistory()
        {
            // BurstSet.Delete removes the set from BurstSets; a set whose Delete throws is
            // stepped over and stays.
            int i = 0;
            while (BurstSets.Count > i)
            {
                try
                {
                    BurstSets[i].Delete();
                }
                catch { i++; }
            }

            this.SaveToStorage();
        }

        public void SaveAll()
        {
            int i = 0;
            // A set saved and deleted leaves i pointing at the next set; only a failure advances
            // i.
            while (BurstSets.Count > i)
            {
                try
                {
                    // Each set is saved and then removed from history, so the head of the list
                    // moves on each pass; a set that fails to save is stepped over and stays.
                    BurstSets[i].Save();
                    BurstSets[i].Delete();
                }
                catch { i++; }
            }

            this.SaveToStorage();
        }
    }
}
