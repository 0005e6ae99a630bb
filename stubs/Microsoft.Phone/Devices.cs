// Stand-in for the phone's camera and shutter key (Microsoft.Devices), the XNA parts the app uses
// (dispatcher, title files, sound effects, the camera roll) and ExifLib's JPEG size reader.
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Xna.Framework;
using StbImageSharp;

namespace Microsoft.Devices
{
    public enum CameraType { Primary }

    public class CameraOperationCompletedEventArgs : EventArgs { }

    // The frames come from VIEWFINDER: a JPEG file, or a folder of JPEGs in name order, one per
    // preview read; unset, black 640 x 480 frames.
    public class PhotoCamera : IDisposable
    {
        readonly string[] frames;
        int next, focus;
        bool disposed;

        public PhotoCamera(CameraType type)
        {
            var source = Environment.GetEnvironmentVariable("VIEWFINDER");
            frames = string.IsNullOrEmpty(source) ? [] : Directory.Exists(source) ? Directory.GetFiles(source, "*.jp*g").Order(StringComparer.Ordinal).ToArray() : [source];
            ImageInfo? first = null;
            if (frames.Length > 0) using (var file = File.OpenRead(frames[0])) first = ImageInfo.FromStream(file);
            PreviewResolution = first == null ? new Size(640, 480) : new Size(first.Value.Width, first.Value.Height);
        }

        public Size PreviewResolution { get; }
        /// <summary>
        /// IsFocusSupported and IsFocusAtPointSupported are always true here, whereas the phone's
        /// camera reports whether its hardware supports focusing.
        /// </summary>
        public bool IsFocusSupported => true;
        public bool IsFocusAtPointSupported => true;
        public event EventHandler<CameraOperationCompletedEventArgs> Initialized;
        public event EventHandler<CameraOperationCompletedEventArgs> AutoFocusCompleted;

        internal void Start() => Dispatcher.UI.Hold(100, () => { if (!disposed) Initialized?.Invoke(this, new CameraOperationCompletedEventArgs()); });

        public void Focus()
        {
            int mine = Interlocked.Increment(ref focus);
            Task.Delay(300).ContinueWith(_ => { if (mine == focus && !disposed) AutoFocusCompleted?.Invoke(this, new CameraOperationCompletedEventArgs()); });
        }

        public void FocusAtPoint(double x, double y) => Focus();
        public void CancelFocus() => Interlocked.Increment(ref focus);
        public void Dispose() => disposed = true;

        public void GetPreviewBufferArgb32(int[] pixelData)
        {
            if (frames.Length == 0) { Array.Fill(pixelData, unchecked((int)0xFF000000)); return; }
            ImageResult frame;
            using (var file = File.OpenRead(frames[next++ % frames.Length])) frame = ImageResult.FromStream(file, ColorComponents.RedGreenBlueAlpha);
            if (frame.Width != PreviewResolution.Width || frame.Height != PreviewResolution.Height)
                throw new InvalidOperationException($"The frame is {frame.Width}x{frame.Height}, not the preview's {PreviewResolution.Width}x{PreviewResolution.Height}.");
            Extensions.Argb(frame.Data).CopyTo(pixelData, 0);
        }
    }

    public static class CameraButtons
    {
        public static event EventHandler ShutterKeyHalfPressed, ShutterKeyPressed, ShutterKeyReleased;

        internal static void Raise(string key) =>
            (key == "half" ? ShutterKeyHalfPressed : key == "full" ? ShutterKeyPressed : key == "release" ? ShutterKeyReleased : throw new ArgumentException("half, full or release"))?.Invoke(null, EventArgs.Empty);
    }
}

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        internal static bool Updated;
        /// <summary>
        /// Update only records that it has been called, which SoundEffect.Play checks; XNA's Update
        /// also updates the state of the framework's media and audio components.
        /// </summary>
        public static void Update() => Updated = true;
    }

    public static class TitleContainer
    {
        public static Stream OpenStream(string name) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    // Plays nothing here: only checks the stream and, as XNA does, the dispatcher.
    public class SoundEffect
    {
        public static SoundEffect FromStream(Stream stream)
        {
            var header = new byte[12];
            if (stream.Read(header, 0, 12) < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                throw new ArgumentException("Ensure that the specified stream contains valid PCM mono or stereo wave data.");
            return new SoundEffect();
        }

        public bool Play() => FrameworkDispatcher.Updated ? true : throw new InvalidOperationException("FrameworkDispatcher.Update has not been called.");
    }
}

namespace Microsoft.Xna.Framework.Media
{
    // The camera roll is the folder CAMERA_ROLL, else "Camera Roll" in the user's Pictures folder.
    public class MediaLibrary
    {
        public void SavePictureToCameraRoll(string name, Stream source)
        {
            var folder = Environment.GetEnvironmentVariable("CAMERA_ROLL");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures", "Camera Roll");
            Directory.CreateDirectory(folder);
            using var file = File.Create(Path.Combine(folder, name));
            source.CopyTo(file);
        }
    }
}

namespace ExifLib
{
    public class JpegInfo
    {
        public int Width, Height;
    }

    public static class ExifReader
    {
        public static JpegInfo ReadJpeg(Stream stream, string fileName)
        {
            var info = ImageInfo.FromStream(stream) ?? throw new InvalidDataException(fileName + " is not a JPEG.");
            return new JpegInfo { Width = info.Width, Height = info.Height };
        }
    }
}
