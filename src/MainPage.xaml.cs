/*
 * Drives burst capture: the camera preview is shown through a video brush, and a shutter key, tap,
 * app bar button, finished focus or pinned tile starts a burst. StartCapture runs on the UI
 * thread, disables the app bar, adds a new numbered BurstSet to Settings and starts a background
 * thread. That thread grabs ShotCount preview frames, raises their contrast and hands each to the
 * UI thread, waiting on a shared event before reusing its buffer. Once all frames are taken, the
 * UI thread writes them as JPEGs into the set's folder, saves Settings and opens the review page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Point = System.Windows.Point;

namespace CameraBurst
{
    public partial class MainPage : PhoneApplicationPage
    {
        private PhotoCamera cam;
        /// <summary>
        /// Index of the current frame; the capture thread increments it only after the UI callback
        /// that reads it has run.
        /// </summary>
        private int count;
        private SoundEffect sound;
        private bool initialized;
        private WriteableBitmap wb;
        private Thread ARGBFramesThread;
        /// <summary>
        /// Static, so the tile auto-start happens for the first camera initialization in the
        /// process only, not on each return to the page.
        /// </summary>
        private static bool firstTime = true;
        /// <summary>
        /// Handshake for each frame: reset before the capture thread hands a frame over, and set
        /// once the UI thread has copied it.
        /// </summary>
        private static ManualResetEvent pauseFramesEvent = new ManualResetEvent(true);

        public static bool IsTrial
        {
            get
            {
                return license.IsTrial();
            }
        }

        public static LicenseInformation license = new LicenseInformation();

        MediaLibrary library = new MediaLibrary();

        public MainPage()
        {
            InitializeComponent();

            Stream stream = null;

            try
            {
                // Loaded once from the app package; the stream is closed after the sound effect is
                // built from it.
                stream = TitleContainer.OpenStream("shutter2.wav");
                sound = SoundEffect.FromStream(stream);
            }
            finally
            {
                if(stream != null) stream.Close();
            }
        }

        /// <summary>
        /// Rotates the viewfinder brush about its center: 180 degrees for LandscapeLeft, none for
        /// LandscapeRight, and 90 degrees with doubled vertical scale otherwise.
        /// </summary>
        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            if (e.Orientation == PageOrientation.LandscapeLeft)
            {
                viewfinderBrush.RelativeTransform = new CompositeTransform() { CenterX = 0.5, CenterY = 0.5, Rotation = 180 };
            }
            else if (e.Orientation == PageOrientation.LandscapeRight)
            {
                viewfinderBrush.RelativeTransform = new CompositeTransform() { CenterX = 0.5, CenterY = 0.5, Rotation = 0 };
            }
            else
            {
                viewfinderBrush.RelativeTransform = new CompositeTransform() { CenterX = 0.5, CenterY = 0.5, Rotation = 90, ScaleY = 2 };
            }

            base.OnOrientationChanged(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            initialized = false;

            // A fresh camera on each visit, paired with the disposal in OnNavigatingFrom; the
            // shutter key handlers are hooked here and unhooked there, so they fire only while
            // this page is shown.
            cam = new PhotoCamera(CameraType.Primary);
            
            cam.Initialized += cam_Initialized;
            cam.AutoFocusCompleted += new EventHandler<CameraOperationCompletedEventArgs>(cam_AutoFocusCompleted);

            CameraButtons.ShutterKeyHalfPressed += OnButtonHalfPress;
            CameraButtons.ShutterKeyPressed += OnButtonFullPress;
            CameraButtons.ShutterKeyReleased += OnButtonRelease;

            //set the VideoBrush source to the camera
            viewfinderBrush.SetSource(cam);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            //dispose of the camera and unwire events
            if (cam != null)
            {
                cam.Dispose();
                cam.Initialized -= cam_Initialized;
                cam.AutoFocusCompleted -= new EventHandler<CameraOperationCompletedEventArgs>(cam_AutoFocusCompleted);
                CameraButtons.ShutterKeyHalfPressed -= OnButtonHalfPress;
                CameraButtons.ShutterKeyPressed -= OnButtonFullPress;
                CameraButtons.ShutterKeyReleased -= OnButtonRelease;
            }
        }

        /// <summary>
        /// Raised off the UI thread, so the query string and animation are used through the
        /// dispatcher. When launched from the pinned tile, a camera with focus support focuses
        /// first and cam_AutoFocusCompleted starts the burst; any other camera starts it at once.
        /// </summary>
        void cam_Initialized(object sender, CameraOperationCompletedEventArgs e)
        {
            initialized = true;

            this.Dispatcher.BeginInvoke(() =>
            {
                if(firstTime && this.NavigationContext.QueryString.ContainsKey("StartCapture"))
                {
                    firstTime = false;

                    if (cam.IsFocusSupported)
                    {
                        cam.Focus();
                        animFocus.Begin();
                    }
                    else
                    {
                        StartCapture();
                    }
                }
            });
        }

        /// <summary>
        /// Any exception from the camera is ignored, so a key press never takes the page down.
        /// </summary>
        void OnButtonHalfPress(object sender, EventArgs e)
        {
            try
            {
                cam.Focus();
            }
            catch { }
        }

        void OnButtonRelease(object sender, EventArgs e)
        {
            try
            {
                cam.CancelFocus();
            }
            catch { }
        }

        void OnButtonFullPress(object sender, EventArgs e)
        {
            StartCapture();
        }

        private void Capture_Click(object sender, EventArgs e)
        {
            StartCapture();
        }

        /// <summary>
        /// Callable from any thread; all of the work is queued to the UI thread, where the state of
        /// the app bar buttons is read and changed.
        /// </summary>
        public void StartCapture()
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                // Buttons stay disabled until the burst is written, which blocks a second
                // overlapping burst from the app bar; the shutter key and a completed focus find
                // the capture button disabled and start none either.
                if (!((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled)
                    return;

                foreach (ApplicationBarIconButton b in ApplicationBar.Buttons)
                {
                    b.IsEnabled = false;
                }

                // Start a new burst in the next numbered folder
                Settings.Current.FolderNumber++;
                // Example: FolderNumber 7 becomes 8 and the set is named "08"; from 100 up, all
                // digits are kept. The new set is last in BurstSets, which is what LastBurstSet
                // returns for the rest of the burst.
                Settings.Current.BurstSets.Add(new BurstSet() { FolderName = Settings.Current.FolderNumber.ToString("00") });

                cam.CancelFocus();
                count = 0;

                ARGBFramesThread = new Thread(PumpARGBFrames);
                ARGBFramesThread.Start();
            });
        }

        /// <summary>
        /// Runs on the background thread. The buffer matches the preview resolution and is reused
        /// for every frame, so each frame must be copied out before the next grab.
        /// </summary>
        void PumpARGBFrames()
        {
            int[] ARGBPx = new int[(int)cam.PreviewResolution.Width * (int)cam.PreviewResolution.Height];

            Stopwatch sw = new Stopwatch();

            try
            {
                while (count < Settings.Current.ShotCount)
                {
                    sound.Play();

                    sw.Reset();
                    sw.Start();

                    cam.GetPreviewBufferArgb32(ARGBPx);

                    // Pushes each color channel away from mid-grey 128 by 20 percent. Example: red
                    // 200 gives 72 × 1.2 + 128 = 214.4, truncated to 214; red 10 gives −141.6 +
                    // 128 = −13.6, truncated to −13 and then clamped to 0.
                    double contrastMultiplier = 1.2;

                    for (int i = 0; i < ARGBPx.Length; i++)
                    {
                        int pixel = ARGBPx[i];

                        // Arithmetic shift of a signed int, so an alpha of 0xFF comes out as −1;
                        // the & 0xFF when repacking restores 255.
                        int alpha = pixel >> 0x18;
                        int red = (pixel & 0xff0000) >> 0x10;
                        int green = (pixel & 0xff00) >> 8;
                        int blue = pixel & 0xff;


                        red = (int)(((red - 128) * contrastMultiplier) + 128);
                        green = (int)(((green - 128) * contrastMultiplier) + 128);
                        blue = (int)(((blue - 128) * contrastMultiplier) + 128);

                        if (red < 0) red = 0;
                        if (red > 255) red = 255;
                        if (green < 0) green = 0;
                        if (green > 255) green = 255;
                        if (blue < 0) blue = 0;
                        if (blue > 255) blue = 255;

                        ARGBPx[i] = (alpha & 0xFF) << 24 |
                                                (red & 0xFF) << 16 |
                                                (green & 0xFF) << 8 |
                                                (blue & 0xFF);
                    }

                    // WaitOne below returns only after the UI callback has copied the buffer and
                    // recorded the frame, so count still holds this frame's index when read, and
                    // the buffer can be overwritten.
                    pauseFramesEvent.Reset();
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        wb = new WriteableBitmap(
                                        (int)cam.PreviewResolution.Width,
                                        (int)cam.PreviewResolution.Height);

                        ARGBPx.CopyTo(wb.Pixels, 0);

                        MainImage.Source = wb;
                        
                        MainImage.Visibility = Visibility.Visible;

                        // Frame 3 of set "08" gets the name "08\03.jpg"; only the bitmap cached on
                        // the BurstImage exists until the write after the loop.
                        Settings.Current.LastBurstSet.Images.Add(new BurstImage() { FileName = Settings.Current.LastBurstSet.FolderName + "\\" + count.ToString("00") + ".jpg", Image = wb });

                        pauseFramesEvent.Set();
                    });

                    pauseFramesEvent.WaitOne();


                    count++;

                    // Paces frames by DurationBetweenShots measured from just after the shutter
                    // sound: with 333 ms and 120 ms spent, the thread sleeps 213 ms; a slower
                    // frame gets no sleep.
                    if (sw.ElapsedMilliseconds < Settings.Current.DurationBetweenShots)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(Settings.Current.DurationBetweenShots - sw.ElapsedMilliseconds));
                    }
                }

                // Runs after the last frame callback; each image's cached bitmap is encoded, so no
                // file is read back.
                this.Dispatcher.BeginInvoke(() =>
                {
                    IsolatedStorageFile appDir = IsolatedStorageFile.GetUserStoreForApplication();

                    appDir.CreateDirectory(Settings.Current.LastBurstSet.FolderName);

                    for (int i = 0; i < Settings.Current.LastBurstSet.Images.Count; i++)
                    {
                        var image = Settings.Current.LastBurstSet.Images[i];

                        var writeableBitmap = image.Image;

                        Stream stream = null;

                        try
                        {
                            stream = appDir.CreateFile(image.FileName);
                            // Saves at quality 90; an image that fails is dropped from the burst
                            // and the others are still written.
                            writeableBitmap.SaveJpeg(stream, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight, 0, 90);
                        }
                        catch (Exception)
                        {
                            Settings.Current.LastBurstSet.Images.RemoveAt(i);
                            i--;
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Close();
                        }
                    }

                    appDir.Dispose();

                    Settings.Current.SaveToStorage();

                    MainImage.Visibility = Visibility.Collapsed;

                    foreach (ApplicationBarIconButton b in ApplicationBar.Buttons)
                    {
                        b.IsEnabled = true;
                    }

                    NavigationService.Navigate(new Uri("/Review.xaml", UriKind.Relative));
                });
            }
            catch (Exception ex)
            {
                // Errors from the capture thread are shown on the page, because an exception on
                // this thread would not reach the UI. The unfinished burst is dropped and the
                // buttons come back.
                this.Dispatcher.BeginInvoke(() =>
                    {
                        txtDebug.Text = ex.Message;

                        Settings.Current.LastBurstSet.Delete();

                        foreach (ApplicationBarIconButton b in ApplicationBar.Buttons)
                        {
                            b.IsEnabled = true;
                        }
                    });
            }

        }


        private void History_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/History.xaml", UriKind.Relative));
        }


        private void Settings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// The tap is turned into fractions of the canvas size for FocusAtPoint; a tap at (320,
        /// 240) on a 640 × 480 canvas focuses at (0.5, 0.5). Without focus support the tap starts a
        /// burst, and before initialization taps do nothing.
        /// </summary>
        private void viewfinderCanvas_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (initialized)
            {
                try
                {
                    if (cam.IsFocusAtPointSupported)
                    {
                        Point point = e.GetPosition(viewfinderCanvas);

                        cam.FocusAtPoint(point.X / viewfinderCanvas.ActualWidth, point.Y / viewfinderCanvas.ActualHeight);

                        focusRect.Margin = new Thickness(point.X - 75, point.Y - 75, point.X + 75, point.Y + 75);

                        animFocus.Begin();
                    }
                    else if (cam.IsFocusSupported)
                    {
                        cam.Focus();

                        focusRect.Margin = new Thickness(253, 166, 253, 164);

                        animFocus.Begin();
                    }
                    else
                    {
                        StartCapture();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Fires after every completed focus, whether from a half-pressed shutter key, a tap or the
        /// auto-start, so each finished focus starts a burst after a 100 ms pause on the event's
        /// thread.
        /// </summary>
        void cam_AutoFocusCompleted(object sender, CameraOperationCompletedEventArgs e)
        {
            Thread.Sleep(100);

            StartCapture();
        }

        private void Pin_Click(object sender, EventArgs e)
        {
            // An existing tile whose URI carries StartCapture=true is reused, so only one is
            // created; launching from it supplies the query key that cam_Initialized checks.
            var t = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("StartCapture=true"));

            if (t == null)
            {
                StandardTileData data = new StandardTileData
                {
                    BackgroundImage = new Uri("Background.png", UriKind.Relative),
                    Title = "Start Capture"
                };

                ShellTile.Create(new Uri("/MainPage.xaml?StartCapture=true", UriKind.Relative), data);
            }

        }
    }
}
