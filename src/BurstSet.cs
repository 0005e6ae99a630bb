/*
 * Holds one burst of pictures and keeps it in step with isolated storage, the phone's media
 * library and the shared burst list in Settings. Each image's FileName is the path of its file in
 * isolated storage. Save copies every file into the camera roll but keeps the stored files, so a
 * caller that wants them gone calls Delete afterwards and then persists Settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using System.IO;
using System.IO.IsolatedStorage;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Media;

namespace CameraBurst
{
    public class BurstSet
    {
        public string FolderName { get; set; }
        public ObservableCollection<BurstImage> Images { get; set; }

        /// <summary>
        /// FirstImage is derived from Images, so it is kept out of the XML form and returns null
        /// for an empty burst.
        /// </summary>
        [XmlIgnore]
        public BurstImage FirstImage
        {
            get
            {
                if (Images.Count > 0)
                    return Images[0];
                return null;
            }
        }

        /// <summary>
        /// Images starts empty rather than null, so FirstImage and the loops can read it before any
        /// image is added.
        /// </summary>
        public BurstSet()
        {

            Images = new ObservableCollection<BurstImage>();

        }


        public void Save()
        {
            IsolatedStorageFile iStore = IsolatedStorageFile.GetUserStoreForApplication();
            MediaLibrary library = new MediaLibrary();

            foreach (BurstImage image in Images)
            {
                using (Stream tempJPEG = iStore.OpenFile(image.FileName, FileMode.Open))
                {
                    // The camera-roll name is the storage path with each backslash turned into a
                    // hyphen, so "burst\1.jpg" is saved as "burst-1.jpg".
                    library.SavePictureToCameraRoll(image.FileName.Replace("\\", "-"), tempJPEG);
                }
            }


        }

        /// <summary>
        /// A file that fails to delete is skipped silently and the others are still deleted. The
        /// burst is always removed from the settings list, but the caller must persist that.
        /// </summary>
        public void Delete()
        {
            // The outer catch also covers failure to open the store, so the burst is still removed
            // from the list below.
            try
            {
                IsolatedStorageFile iStore = IsolatedStorageFile.GetUserStoreForApplication();

                foreach (BurstImage image in Images)
                {
                    try
                    {
                        iStore.DeleteFile(image.FileName);
                    }
                    catch { }
                }
            }
            catch { }

            Settings.Current.BurstSets.Remove(this);
        }


    }
}
