// The phone's part, played on a console: launches the app, runs its UI thread, takes typed taps and
// keys, and prints each page as text. The host program and the tests drive the app through it.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneHost
{
    public static class Host
    {
        static TextReader input;
        static TextWriter output;
        static volatile bool running, shown, failed;

        static PhoneApplicationPage Page => (PhoneApplicationPage)PhoneApplicationFrame.Root.Content;

        // Starts the app at the manifest's start page, or at the URI in args, and takes commands until
        // quit, the end of input, or Back on the first page. Returns 1 after an unhandled exception.
        public static int Run(Application app, string[] args, TextReader commands = null, TextWriter screen = null)
        {
            input = TextReader.Synchronized(commands ?? Console.In);
            output = TextWriter.Synchronized(screen ?? Console.Out);
            running = true;
            failed = false;
            var ui = new Thread(() => Dispatcher.UI.Run(() => running)) { IsBackground = true };
            ui.Start();
            Dispatcher.UI.BeginInvoke(() =>
            {
                foreach (IApplicationService service in app.ApplicationLifetimeObjects) service.StartService(new ApplicationServiceContext());
                var manifest = XElement.Load(app.GetType().Assembly.GetManifestResourceStream("WMAppManifest.xml"));
                var start = args.Length > 0 ? args[0] : "/" + manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
                PhoneApplicationFrame.Root.Service.Navigate(new Uri(start, UriKind.Relative));
            });
            while (Settle())
            {
                if (!shown) { Dispatcher.UI.BeginInvoke(Show); Settle(); }
                var line = input.ReadLine()?.Trim();
                shown = false;
                if (line == null) Dispatcher.UI.BeginInvoke(Close);
                else if (line.StartsWith("wait ")) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Substring(5), CultureInfo.InvariantCulture)));
                else if (line != "") Dispatcher.UI.BeginInvoke(() => Command(line));
            }
            ui.Join();
            return failed ? 1 : 0;
        }

        static bool Settle()
        {
            do Thread.Sleep(20); while (running && !Dispatcher.UI.Idle);
            return running;
        }

        static void Command(string line)
        {
            Action act;
            try { act = Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line.Substring(line.IndexOf(' ') + 1)); }
            catch (Exception e) { Print("? " + e.Message); return; }
            act?.Invoke();
        }

        // Finds what the command reaches, then hands back the call into the app.
        static Action Parse(string[] words, string rest)
        {
            var page = Page;
            switch (words[0])
            {
                case "tap":
                    var item = Bar(page).FirstOrDefault(b => b.Text == rest);
                    if (item != null) return item.IsEnabled ? item.RaiseClick : () => Print(rest + " is disabled");
                    var element = (FrameworkElement)page.FindName(words[1]) ?? throw new ArgumentException("no button or element " + rest);
                    var at = words.Length > 3 ? new Point(Number(words[2]), Number(words[3])) : new Point(element.ActualWidth / 2, element.ActualHeight / 2);
                    return () => element.RaiseTap(new GestureEventArgs(at));
                case "select":
                    var list = (ListBox)page.FindName(words[1]);
                    var selected = list.Items[int.Parse(words[2])];
                    return () => list.Select(selected);
                case "set":
                    var slider = (Slider)page.FindName(words[1]);
                    return () => slider.Value = Number(words[2]);
                case "back":
                    return page.NavigationService.CanGoBack ? page.NavigationService.GoBack : Close;
                case "shutter":
                    return () => CameraButtons.Raise(words[1]);
                case "turn":
                    var orientation = Enum.Parse<PageOrientation>(words[1], true);
                    if (((int)orientation & (int)page.SupportedOrientations) == 0) throw new ArgumentException($"{page.GetType().Name} does not turn {words[1]}");
                    return () => page.OnOrientationChanged(new OrientationChangedEventArgs(orientation));
                case "quit":
                    return Close;
            }
            throw new ArgumentException("unknown command " + words[0]);
        }

        static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static IEnumerable<ApplicationBarMenuItem> Bar(PhoneApplicationPage page) =>
            page.ApplicationBar == null ? [] : page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>());

        static void Close()
        {
            Page?.OnNavigatingFrom(new NavigatingCancelEventArgs());
            foreach (IApplicationService service in Application.Current.ApplicationLifetimeObjects) service.StopService();
            Print("(the app has closed)");
            running = false;
        }

        internal static void Crash(Exception e)
        {
            if (Application.Current.Handle(new ApplicationUnhandledExceptionEventArgs())) return;
            Print("Unhandled exception: " + e);
            failed = true;
            running = false;
        }

        internal static void Print(string text) => output.WriteLine(text);

        internal static bool Ask(string caption, string text)
        {
            Print($"[{caption}] {text} (ok or cancel)");
            return input.ReadLine()?.Trim().ToLowerInvariant() == "ok";
        }

        internal static void Show()
        {
            shown = true;
            var page = Page;
            Print($"== {page.GetType().Name}");
            foreach (var line in Lines(page, page)) Print("  " + line);
            if (page.ApplicationBar != null) Print("  app bar: " + string.Join(" ", Bar(page).Select(b => b.IsEnabled ? $"[{b.Text}]" : $"[{b.Text} (disabled)]")));
        }

        static IEnumerable<string> Lines(FrameworkElement e, FrameworkElement page)
        {
            if (e.Visibility == Visibility.Collapsed) yield break;
            string Name(object o) => page.Names.FirstOrDefault(n => n.Value == o).Key;
            if (e is TextBlock { Text.Length: > 0 } text) yield return text.Text;
            if (e is Image { Source: BitmapSource bitmap }) yield return $"{bitmap.PixelWidth}x{bitmap.PixelHeight}";
            if (e is Slider slider) yield return $"{Name(e)}: {slider.Value}";
            if (e is Rectangle) yield return $"{Name(e)}: margin {e.Margin}";
            if (e is Canvas { Background: VideoBrush { RelativeTransform: CompositeTransform t } brush }) yield return $"{Name(brush)}: rotation {t.Rotation}, scale {t.ScaleX} x {t.ScaleY}";
            if (e is ListBox list)
            {
                int i = 0;
                foreach (var item in list.Items)
                {
                    var view = list.ItemTemplate == null ? (FrameworkElement)item : (FrameworkElement)list.ItemTemplate.LoadContent();
                    if (list.ItemTemplate != null) view.DataContext = item;
                    yield return $"{Name(e)}[{i++}]{(list.SelectedItems.Contains(item) ? " (selected)" : "")}: {string.Join(" | ", Lines(view, page))}";
                }
                yield break;
            }
            foreach (var kid in e.Kids) foreach (var line in Lines(kid, page)) yield return line;
        }
    }
}
