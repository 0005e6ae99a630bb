/*
 * Holds one burst frame: a file name relative to the application's isolated storage, a Delete
 * visibility backed by a dependency property so bound views see changes, and a bitmap. The bitmap
 * is either assigned straight after capture or read from the stored JPEG on first access, and is
 * then cached in the image field.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ExifLib;

namespace CameraBurst
{
    public class BurstImage : DependencyObject
    {
        public string FileName { get; set; }
        public Visibility Delete
        {
            get { return (Visibility) GetValue(DeleteProperty); }
            set { SetValue(DeleteProperty, value); }
        }

        [XmlIgnore]
        private WriteableBitmap image; //image cache
        [XmlIgnore]
        public WriteableBitmap Image
        {
            get
            {
                // On first read, ExifLib supplies the JPEG's pixel size so the bitmap can be
                // allocated, then the stream is rewound and decoded into it. If opening the file
                // or reading its header fails, the error is swallowed, the getter returns null and
                // the next read tries again.
                if (image == null)
                {
                    IsolatedStorageFile appDir = IsolatedStorageFile.GetUserStoreForApplication();

                    Stream stream = null;

                    try
                    {
                        stream = appDir.OpenFile(FileName, FileMode.Open);

                        stream.Seek(0, SeekOrigin.Begin);

                        JpegInfo info = ExifLib.ExifReader.ReadJpeg(stream, this.FileName);

                        image = new WriteableBitmap(info.Width, info.Height);

                        stream.Seek(0, SeekOrigin.Begin);

                        image.LoadJpeg(stream);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (stream != null) stream.Close();
                    }
                }

                return image;
            }
            set { image = value; }
        }

        public BurstImage()
        {
            Delete = Visibility.Collapsed;
        }

        public static readonly DependencyProperty DeleteProperty =
            DependencyProperty.Register("Delete", typeof (Visibility), typeof (BurstImage), new PropertyMetadata(Visibility.Collapsed));
    }
}
