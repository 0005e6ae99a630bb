// Stand-in for the Silverlight runtime's System.Windows core as a phone app uses it: the
// application, dependency objects, elements with bindings and names, and MessageBox. No rendering.
using System.Collections;
using System.Reflection;
using System.Windows.Threading;
using PhoneHost;

namespace System.Windows
{
    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public class ApplicationServiceContext { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application() { Current = this; }
        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        internal bool Handle(ApplicationUnhandledExceptionEventArgs e) { UnhandledException?.Invoke(this, e); return e.Handled; }
        public static void LoadComponent(object component, Uri resourceLocator) => Xaml.Load(component, resourceLocator);
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new();
        public Dispatcher Dispatcher => Dispatcher.UI;
        public object GetValue(DependencyProperty dp) => values.TryGetValue(dp, out var v) ? v : dp.Default;
        public void SetValue(DependencyProperty dp, object value) => values[dp] = value;
    }

    public class DependencyProperty
    {
        internal object Default;
        /// <summary>
        /// The name, property type and owner type are ignored: each call returns a new property
        /// that keeps only the default value, with none of Silverlight's registration or change
        /// callbacks.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata) => new() { Default = typeMetadata?.DefaultValue };
    }

    public class PropertyMetadata(object defaultValue)
    {
        public object DefaultValue { get; } = defaultValue;
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    public enum Visibility { Visible, Collapsed }

    public record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
    }

    public record struct Point(double X, double Y);

    public record struct Size(double Width, double Height);

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public event EventHandler<Input.GestureEventArgs> Tap;
        internal void RaiseTap(Input.GestureEventArgs e) => Tap?.Invoke(this, e);
    }

    public class FrameworkElement : UIElement
    {
        object dataContext;
        bool refreshing;
        internal readonly List<FrameworkElement> Kids = new();
        internal readonly Dictionary<string, object> Names = new();
        internal readonly List<(PropertyInfo Property, string Path, bool TwoWay)> Bindings = new();
        public FrameworkElement Parent { get; internal set; }
        public Thickness Margin { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// Nothing is laid out here, so ActualWidth and ActualHeight are Width and Height when
        /// those are set, and 0 when they are not.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public object Tag { get; set; }
        public ResourceDictionary Resources { get; } = new();
        public object FindName(string name) => Names.TryGetValue(name, out var o) ? o : null;

        public object DataContext
        {
            get => dataContext ?? Parent?.DataContext;
            set { dataContext = value; Refresh(); }
        }

        void Refresh()
        {
            refreshing = true;
            foreach (var b in Bindings)
            {
                object v = DataContext;
                foreach (var step in b.Path.Split('.')) v = v?.GetType().GetProperty(step)?.GetValue(v);
                b.Property.SetValue(this, Xaml.Convert(v, b.Property.PropertyType));
            }
            refreshing = false;
            foreach (var k in Kids) k.Refresh();
        }

        // Writes a changed value back to the source of a TwoWay binding.
        protected void Push(string property, object value)
        {
            foreach (var b in Bindings.Where(b => b.TwoWay && !refreshing && b.Property.Name == property))
            {
                var p = DataContext?.GetType().GetProperty(b.Path);
                p?.SetValue(DataContext, Xaml.Convert(value, p.PropertyType));
            }
        }
    }

    public enum MessageBoxButton { OKCancel = 1 }

    public enum MessageBoxResult { OK = 1, Cancel = 2 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) =>
            Host.Ask(caption, messageBoxText) ? MessageBoxResult.OK : MessageBoxResult.Cancel;
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs(Point position) : EventArgs
    {
        /// <summary>
        /// The relativeTo argument is ignored: the position is returned exactly as given, with no
        /// translation between elements' coordinates as on the phone.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => position;
    }
}

namespace System.Windows.Ink
{
    // The Ink namespace is imported by a page but none of its types is used.
    internal class Stroke { }
}
