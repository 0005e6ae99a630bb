// Stand-in for the phone's UI thread (Dispatcher, DispatcherTimer), page navigation with its journal,
// and the page and frame types of Microsoft.Phone.Controls (with the toolkit's TransitionFrame).
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneHost;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher UI = new();
        readonly Queue<Action> queue = new();
        int busy;

        public void BeginInvoke(Action a)
        {
            lock (queue) { queue.Enqueue(a); Monitor.PulseAll(queue); }
        }

        // Idle: nothing queued, running, or held by a device operation that has yet to report.
        internal bool Idle { get { lock (queue) return queue.Count == 0 && busy == 0; } }

        internal void Hold(int milliseconds, Action a)
        {
            Interlocked.Increment(ref busy);
            Task.Delay(milliseconds).ContinueWith(_ => { try { a(); } finally { Interlocked.Decrement(ref busy); } });
        }

        internal void Run(Func<bool> running)
        {
            while (running())
            {
                Action a;
                lock (queue)
                {
                    if (queue.Count == 0) { Monitor.Wait(queue, 50); continue; }
                    a = queue.Dequeue();
                    Interlocked.Increment(ref busy);
                }
                try { a(); }
                catch (Exception e) { Host.Crash(e); }
                finally { Interlocked.Decrement(ref busy); }
            }
            lock (queue) queue.Clear();
        }
    }

    public class DispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        public void Start() => timer = new Timer(_ => Dispatcher.UI.BeginInvoke(() => Tick?.Invoke(this, EventArgs.Empty)), null, Interval, Interval);
        public void Stop() => timer?.Dispose();
    }
}

namespace System.Windows.Navigation
{
    /// <summary>
    /// These event args carry no Uri or NavigationMode, unlike Silverlight's, so a page cannot tell
    /// where it came from or how it arrived.
    /// </summary>
    public class NavigationEventArgs : EventArgs { }

    /// <summary>
    /// These args have no Cancel property, so a page cannot stop a navigation here, unlike on the
    /// phone.
    /// </summary>
    public class NavigatingCancelEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs { }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; internal set; }
    }

    public class JournalEntry
    {
        public Uri Source { get; internal set; }
        internal PhoneApplicationPage Page;
    }

    public class NavigationService
    {
        readonly PhoneApplicationFrame frame;
        readonly List<JournalEntry> back = new();
        Action pending;
        Uri current;

        internal NavigationService(PhoneApplicationFrame frame) { this.frame = frame; }

        public IEnumerable<JournalEntry> BackStack => back;
        public bool CanGoBack => back.Count > 0;
        public bool Navigate(Uri source) { Request(() => Go(source, null)); return true; }
        public void GoBack() => Request(() => { var entry = RemoveBackEntry(); Go(entry.Source, entry.Page); });

        public JournalEntry RemoveBackEntry()
        {
            var entry = back[0];
            back.RemoveAt(0);
            return entry;
        }

        // Takes effect on the dispatcher after the caller returns; a newer request replaces a pending one.
        void Request(Action a)
        {
            if (pending == null) Dispatcher.UI.BeginInvoke(() => { var p = pending; pending = null; p(); });
            pending = a;
        }

        void Go(Uri uri, PhoneApplicationPage page)
        {
            var parts = uri.OriginalString.Split('?', 2);
            var type = Xaml.ClassOf(parts[0]);
            if (type == null)
            {
                frame.Failed(new NavigationFailedEventArgs());
                return;
            }
            var old = frame.Content as PhoneApplicationPage;
            old?.OnNavigatingFrom(new NavigatingCancelEventArgs());
            if (page == null)
            {
                page = (PhoneApplicationPage)Activator.CreateInstance(type);
                if (old != null) back.Insert(0, new JournalEntry { Source = current, Page = old });
            }
            page.NavigationService = this;
            page.NavigationContext = new NavigationContext
            {
                QueryString = (parts.Length > 1 ? parts[1].Split('&') : []).Select(kv => kv.Split('=', 2))
                    .ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "")
            };
            frame.Content = page;
            current = uri;
            frame.Done(new NavigationEventArgs());
            page.OnNavigatedTo(new NavigationEventArgs());
            Host.Show();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { Portrait = 1, LandscapeLeft = 18, LandscapeRight = 34 }

    public enum SupportedPageOrientation { Portrait = 1, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs(PageOrientation orientation) : EventArgs
    {
        public PageOrientation Orientation { get; } = orientation;
    }

    public class PhoneApplicationFrame : FrameworkElement
    {
        internal static PhoneApplicationFrame Root;
        internal readonly NavigationService Service;

        public PhoneApplicationFrame()
        {
            Root = this;
            Service = new NavigationService(this);
        }

        public object Content { get; internal set; }
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
        internal void Done(NavigationEventArgs e) => Navigated?.Invoke(this, e);
        internal void Failed(NavigationFailedEventArgs e) => NavigationFailed?.Invoke(this, e);
    }

    public class TransitionFrame : PhoneApplicationFrame { }

    public class PhoneApplicationPage : FrameworkElement
    {
        public object Content { get; set; }
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected internal virtual void OnOrientationChanged(OrientationChangedEventArgs e) => Orientation = e.Orientation;
    }
}
