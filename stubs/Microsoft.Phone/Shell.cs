// Stand-in for Microsoft.Phone.Shell (application service, app bar, tiles), Microsoft.Phone.Tasks
// (launchers print what the phone would open) and the Marketplace licence (a billing stand-in).
using System.Collections;
using System.Windows;
using PhoneHost;

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    public enum IdleDetectionMode { Enabled, Disabled }

    /// <summary>
    /// Only Launching and Closing are raised here, when the host starts and closes the app;
    /// Activated and Deactivated are never raised.
    /// </summary>
    public class PhoneApplicationService : IApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        void IApplicationService.StartService(ApplicationServiceContext context) => Launching?.Invoke(this, new LaunchingEventArgs());
        void IApplicationService.StopService() => Closing?.Invoke(this, new ClosingEventArgs());
    }

    public class ApplicationBar
    {
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem { }

    public class StandardTileData
    {
        public Uri BackgroundImage { get; set; }
        public string Title { get; set; }
    }

    public class ShellTile
    {
        static readonly List<ShellTile> tiles = [new ShellTile { NavigationUri = new Uri("/", UriKind.Relative) }];
        public Uri NavigationUri { get; private set; }
        public static IEnumerable<ShellTile> ActiveTiles => tiles;

        /// <summary>
        /// Pinning a tile here only records its URI and prints a line, whereas on the phone Create
        /// takes the user out of the app to the Start screen.
        /// </summary>
        public static void Create(Uri navigationUri, StandardTileData initialData)
        {
            if (tiles.Any(t => t.NavigationUri.Equals(navigationUri))) throw new InvalidOperationException("Tiles can only be created once for each unique Uri.");
            tiles.Add(new ShellTile { NavigationUri = navigationUri });
            Host.Print($"Tile pinned: \"{initialData.Title}\" {navigationUri}");
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class MarketplaceDetailTask
    {
        public void Show() => Host.Print("Marketplace: this app's details");
    }

    public class MarketplaceReviewTask
    {
        public void Show() => Host.Print("Marketplace: review this app");
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show() => Host.Print("Browser: " + Uri);
    }
}

namespace Microsoft.Phone.Marketplace
{
    // Billing stand-in: the app is always a trial; only a test's own call sets Trial to false.
    public class LicenseInformation
    {
        internal static bool Trial = true;
        public bool IsTrial() => Trial;
    }
}
