// Stand-in for Silverlight's controls, shapes, brushes, animations and bitmaps as the views use them.
// Layout and drawing are left out; JPEG coding hands on to StbImageSharp and StbImageWriteSharp.
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Linq;
using Microsoft.Devices;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement
    {
        public IList Children { get; } = new List<UIElement>();
    }

    public class StackPanel : Panel { }

    public class Canvas : Panel
    {
        public Media.Brush Background { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public Media.ImageSource Source { get; set; }
    }

    public class DataTemplate
    {
        internal XElement Xaml;
        public DependencyObject LoadContent() => Windows.Xaml.Build(Xaml);
    }

    public enum SelectionMode { Single, Multiple }

    public class SelectionChangedEventArgs(IList removedItems, IList addedItems) : EventArgs
    {
        public IList AddedItems { get; } = addedItems;
        public IList RemovedItems { get; } = removedItems;
    }

    public class ItemsControl : FrameworkElement
    {
        readonly IList items = new List<object>();
        IEnumerable source;
        public IList Items => source as IList ?? items;
        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get => source;
            set
            {
                if (source is INotifyCollectionChanged old) old.CollectionChanged -= SourceChanged;
                source = value;
                if (value is INotifyCollectionChanged now) now.CollectionChanged += SourceChanged;
                SourceChanged(this, null);
            }
        }

        internal virtual void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) { }
    }

    public class ListBox : ItemsControl
    {
        public SelectionMode SelectionMode { get; set; }
        public IList SelectedItems { get; } = new List<object>();
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object SelectedItem
        {
            get => SelectedItems.Count > 0 ? SelectedItems[0] : null;
            set => Change(SelectedItems.Cast<object>().Where(o => o != value).ToArray(), value == null || SelectedItems.Contains(value) ? [] : new[] { value });
        }

        // A tap: a Single list selects the item, a Multiple one toggles it.
        internal void Select(object item)
        {
            bool on = SelectedItems.Contains(item);
            if (SelectionMode == SelectionMode.Single) SelectedItem = item;
            else Change(on ? new[] { item } : [], on ? [] : new[] { item });
        }

        internal override void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            Change(SelectedItems.Cast<object>().Where(o => !Items.Contains(o)).ToArray(), []);

        void Change(object[] removed, object[] added)
        {
            foreach (var o in removed) SelectedItems.Remove(o);
            foreach (var o in added) SelectedItems.Add(o);
            if (removed.Length + added.Length > 0) SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added));
        }
    }

    public class Slider : FrameworkElement
    {
        double value;
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;

        public double Value
        {
            get => value;
            set { this.value = Math.Min(Maximum, Math.Max(Minimum, value)); Push(nameof(Value), this.value); }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { }
}

namespace System.Windows.Media
{
    public class Brush { }

    public class ImageSource { }

    public class Transform { }

    public class CompositeTransform : Transform
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Rotation { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
    }

    public class VideoBrush : Brush
    {
        public Transform RelativeTransform { get; set; }
        public void SetSource(PhotoCamera camera) => camera.Start();
    }
}

namespace System.Windows.Media.Animation
{
    // Animations are drawing only: a storyboard is kept, and Begin shows nothing here.
    public class Storyboard
    {
        public IList Children { get; } = new List<object>();
        public void Begin() { }
    }

    public class DoubleAnimation { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; internal set; }
    }

    public static class Extensions
    {
        /// <summary>
        /// The targetWidth, targetHeight and orientation arguments are ignored here: the JPEG is
        /// always written at the bitmap's own size, whereas Silverlight's SaveJpeg scales the image
        /// to the target size.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            var rgba = new byte[bitmap.Pixels.Length * 4];
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                int p = bitmap.Pixels[i];
                (rgba[4 * i], rgba[4 * i + 1], rgba[4 * i + 2], rgba[4 * i + 3]) = ((byte)(p >> 16), (byte)(p >> 8), (byte)p, 255);
            }
            new ImageWriter().WriteJpg(rgba, bitmap.PixelWidth, bitmap.PixelHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, targetStream, quality);
        }

        public static void LoadJpeg(this WriteableBitmap bitmap, Stream sourceStream)
        {
            var image = ImageResult.FromStream(sourceStream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            (bitmap.PixelWidth, bitmap.PixelHeight, bitmap.Pixels) = (image.Width, image.Height, Argb(image.Data));
        }

        internal static int[] Argb(byte[] rgba)
        {
            var argb = new int[rgba.Length / 4];
            for (int i = 0; i < argb.Length; i++) argb[i] = unchecked((int)0xFF000000) | rgba[4 * i] << 16 | rgba[4 * i + 1] << 8 | rgba[4 * i + 2];
            return argb;
        }
    }
}
