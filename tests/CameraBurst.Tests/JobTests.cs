// Each job as a user runs it: App on the host, driven by the host's commands.
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using CameraBurst;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PhoneHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the App on the host for every Run call, feeding steps as input lines and
/// capturing the screen text; the constructor resets storage, environment and licence before each
/// test, and parallel runs are disabled because these are process-wide.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The VIEWFINDER variable points the camera at these frames, and the burst test reads 01.jpg
    /// from here to predict the first shot.
    /// </summary>
    static readonly string Frames = Path.Combine(AppContext.BaseDirectory, "viewfinder");
    /// <summary>
    /// A new temporary folder for each test, given to the app as CAMERA_ROLL, so saved pictures
    /// from one test never show in another.
    /// </summary>
    readonly string roll = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Reopened after the Remove in the constructor; the tests check stored burst files through it.
    /// </summary>
    readonly IsolatedStorageFile store;
    /// <summary>
    /// Set by RunAt to the App of the latest run; Page reads its frame after that run has ended.
    /// </summary>
    App app;

    public JobTests()
    {
        IsolatedStorageFile.GetUserStoreForApplication().Remove();
        store = IsolatedStorageFile.GetUserStoreForApplication();
        Environment.SetEnvironmentVariable("VIEWFINDER", Frames);
        Environment.SetEnvironmentVariable("CAMERA_ROLL", roll);
        // Every test begins in the trial, and only tests that clear this flag see the paid
        // behaviour.
        LicenseInformation.Trial = true;
        // Drops the cached Settings so the first run reads the emptied store.
        Restart();
    }

    // A new process: Settings.Current is read from storage again.
    static void Restart() => typeof(Settings).GetField("singleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    /// <summary>
    /// After a run, this is the page the run ended on.
    /// </summary>
    object Page => app.RootFrame.Content;
    /// <summary>
    /// Lets a script wait for navigation or a burst to finish before sending the next command.
    /// </summary>
    Func<bool> On<T>() => () => Page is T;

    // Commands are strings (message boxes take the next one); a Func<bool> step waits until it holds.
    string Run(params object[] steps) => RunAt(null, steps);

    /// <summary>
    /// Each call makes a new App and runs it to the end of the script; a given uri is passed as the
    /// launch argument, the way a tile's URI is, and a nonzero exit code fails the test.
    /// </summary>
    string RunAt(string uri, params object[] steps)
    {
        var screen = new StringWriter();
        app = new App();
        Assert.Equal(0, Host.Run(app, uri == null ? [] : [uri], new Script(steps), screen));
        return screen.ToString();
    }

    /// <summary>
    /// Hands the host one step per ReadLine and returns null after the last step, the TextReader
    /// sign that input has ended.
    /// </summary>
    class Script(object[] steps) : TextReader
    {
        /// <summary>
        /// Index of the next step not yet used.
        /// </summary>
        int next;

        public override string ReadLine()
        {
            // Func steps run in place before the next string is returned, each polled for up to 20
            // s; for example, in Run("tap capture", On<Review>()), a Review that never appears
            // throws "step 1".
            for (; next < steps.Length && steps[next] is Func<bool> until; next++)
                if (!SpinWait.SpinUntil(until, 20000)) throw new TimeoutException("step " + next);
            // Func steps at the very end still run before null is returned, so a trailing
            // On<Review>() keeps input open until Review shows.
            return next < steps.Length ? (string)steps[next++] : null;
        }
    }

    /// <summary>
    /// Decodes the JPEG into a bitmap whose Pixels are packed ARGB ints, and disposes the stream.
    /// </summary>
    static WriteableBitmap Jpeg(Stream stream)
    {
        using (stream)
        {
            var bitmap = new WriteableBitmap(0, 0);
            bitmap.LoadJpeg(stream);
            return bitmap;
        }
    }

    /// <summary>
    /// Stored paths are folder and shot number joined by a backslash, such as 01\00.jpg.
    /// </summary>
    bool Stored(string name) => store.FileExists(name);

    [Fact]
    public void StartLandsOnMainPage()
    {
        // With no steps, input ends right after start, so this checks only the first screen.
        var screen = Run();
        Assert.IsType<MainPage>(Page);
        Assert.Same(app.RootFrame, Application.Current.RootVisual);
        Assert.Contains("== MainPage", screen);
        Assert.Contains("app bar: [capture] [history] [settings] [pin]", screen);
    }

    [Fact]
    public void BurstFromAppBarAndShutterKeyIsStoredAndReviewed()
    {
        var clock = Stopwatch.StartNew();
        long first = 0;
        // The third step records when Review first showed and returns true; "back" then returns to
        // MainPage, and the shutter key takes a second burst into folder 02.
        var screen = Run("tap capture", On<Review>(), () => (first = clock.ElapsedMilliseconds) > 0, "back", "shutter full", On<Review>());

        // Five shots have four gaps, so Review cannot appear before 4 × 333 = 1332 ms.
        Assert.True(first >= 4 * 333, $"5 shots 333 ms apart took {first} ms");
        Assert.Contains("[capture (disabled)]", screen);
        foreach (var folder in new[] { "01", "02" })
        {
            // Shots 00 to 04 must exist and 05 must not, so each burst holds exactly five.
            Assert.All(Enumerable.Range(0, 5), i => Assert.True(Stored($"{folder}\\{i:00}.jpg")));
            Assert.False(Stored(folder + "\\05.jpg"));
        }
        var saved = Settings.LoadFromStorage();
        Assert.Equal(["01", "02"], saved.BurstSets.Select(s => s.FolderName));
        Assert.All(saved.BurstSets, s => Assert.Equal(5, s.Images.Count));

        // Shot 0 is the first frame stretched about mid-grey by 1.2.
        int input = Jpeg(File.OpenRead(Path.Combine(Frames, "01.jpg"))).Pixels[60 * 160 + 40];
        // Index 60 * 160 + 40 is row 60, column 40 of a 160-wide image, taken from both the shot
        // and its source frame.
        int shot = Jpeg(store.OpenFile("01\\00.jpg", FileMode.Open)).Pixels[60 * 160 + 40];
        // The shifts 16, 8 and 0 pick red, green and blue out of the ARGB int.
        foreach (var shift in new[] { 16, 8, 0 })
        {
            // For example, a channel value of 200 gives (200 - 128) × 1.2 + 128 = 214.4, which
            // truncates to 214; the result is then clamped to 0..255.
            int expected = Math.Clamp((int)(((input >> shift & 0xFF) - 128) * 1.2 + 128), 0, 255);
            // The ±6 range allows for the loss from JPEG encoding.
            Assert.InRange(shot >> shift & 0xFF, expected - 6, expected + 6);
        }
    }

    [Fact]
    public void FocusShootsWhenCompleteAndReleaseCancels()
    {
        // A full press during the burst that the focus started shoots no second burst.
        var screen = Run("tap viewfinderCanvas 100 200", On<Review>(), "back", "shutter half", "wait 0.6", "shutter full", On<Review>(), "back",
            "shutter half", "shutter release", "wait 1");

        Assert.Contains("focusRect: margin 25,125,175,275", screen);
        Assert.IsType<MainPage>(Page);
        // One burst comes from the tap and one from the half press held 0.6 s; the released half
        // press adds none.
        Assert.Equal(2, Settings.Current.BurstSets.Count);
    }

    [Fact]
    public void QuickStartTileIsPinnedOnceAndShootsAtLaunch()
    {
        var screen = Run("tap pin", "tap pin");
        // Tapping pin a second time must not add a second tile with the same URI.
        Assert.Single(ShellTile.ActiveTiles, t => t.NavigationUri.ToString() == "/MainPage.xaml?StartCapture=true");
        Assert.Single(screen.Split('\n'), l => l.StartsWith("Tile pinned: \"Start Capture\" /MainPage.xaml?StartCapture=true"));

        // Launching with the tile's URI must start a burst without any command.
        RunAt("/MainPage.xaml?StartCapture=true", On<Review>());
        Assert.Single(Settings.Current.BurstSets);
    }

    [Fact]
    public void RotationTurnsTheViewfinder()
    {
        var screen = Run("turn landscapeleft", "turn landscaperight", "turn portrait");
        int left = screen.IndexOf("viewfinderBrush: rotation 180, scale 1 x 1");
        int right = screen.IndexOf("viewfinderBrush: rotation 0, scale 1 x 1");
        // Each turn prints the brush state, and the checks below require the three lines in the
        // order the turns were made.
        int portrait = screen.IndexOf("viewfinderBrush: rotation 90, scale 1 x 2");
        Assert.True(left >= 0 && left < right && right < portrait, screen);
    }

    [Fact]
    public void ReviewMarksDeletesAndFinishes()
    {
        var screen = Run("tap capture", On<Review>(), "select list 1", "select list 3", "select list 3", "tap delete",
            "tap delete", "cancel", "select list 0", "tap done", On<MainPage>(),
            "tap capture", On<Review>(), "select list 0", "select list 1", "select list 2", "select list 3", "select list 4", "tap done", On<MainPage>(),
            "tap history", "select list 0", On<Review>(), "tap delete", "ok", On<History>());

        // Screens are split at their "== " headers; the first three screens showing item 1 marked
        // come after the selections of 1, 3 and 3 again, and the last of these has item 3
        // unmarked.
        var marked = screen.Split("== ").Where(b => b.Contains("list[1] (selected)")).ToArray();
        Assert.Contains("list[1] (selected): 160x120 | discard", marked[0]);
        Assert.Contains("list[3] (selected): 160x120 | discard", marked[1]);
        Assert.DoesNotContain("list[3] (selected)", marked[2]);
        Assert.Contains("[Delete] Delete all pictures in this burst?", screen);
        Assert.False(Stored("01\\00.jpg") || Stored("01\\01.jpg") || Stored("02\\00.jpg") || Stored("01\\02.jpg"));
        Assert.Empty(Settings.Current.BurstSets);
        // Both the settings in memory and the ones saved in storage must have no bursts.
        Assert.Empty(Settings.LoadFromStorage().BurstSets);
    }

    [Fact]
    public void ReviewOpensNeighbouringBurstsWithOneReviewOnTheBackStack()
    {
        // Kept before the runs; bursts[0] is only read at the assert, after the bursts exist.
        var bursts = Settings.Current.BurstSets;
        object shown = null;
        string[] back = null;
        // From the second burst, "tap prev" opens the first; this step records what that Review
        // shows and its back stack, then returns true so the script goes on.
        Run("tap capture", On<Review>(), "back", "tap capture", On<Review>(), "tap prev", On<Review>(), () =>
        {
            var review = (Review)Page;
            (shown, back) = (review.list.ItemsSource, review.NavigationService.BackStack.Select(e => e.Source.ToString()).ToArray());
            return true;
        }, "tap prev", On<MainPage>(), "tap history", "select list 0", On<Review>(), "tap next", "tap next", On<History>());

        Assert.Same(bursts[0].Images, shown);
        // Moving to a neighbouring burst replaced the Review on the back stack instead of stacking
        // a second one, so only MainPage lies under it.
        Assert.Equal(["/MainPage.xaml"], back);
    }

    [Fact]
    public void SaveIsOfferedAsPurchaseInTheTrial()
    {
        var screen = Run("tap capture", On<Review>(), "tap save", "ok", On<MainPage>(), "tap history", "tap save all", "ok");

        // The split count minus one is the number of occurrences, so both save and save all
        // offered the purchase.
        Assert.Equal(2, screen.Split("[Buy] Buy Camera Burst").Length - 1);
        Assert.Equal(2, screen.Split("Marketplace: this app's details").Length - 1);
        Assert.Empty(Directory.GetFiles(roll));
        Assert.Single(Settings.Current.BurstSets);
    }

    [Fact]
    public void PaidVersionSavesBurstsToTheCameraRoll()
    {
        LicenseInformation.Trial = false;
        Run("tap capture", On<Review>(), "back", "tap capture", On<Review>(), "select list 0", "tap save", On<MainPage>(),
            "tap history", "tap save all", "ok", On<MainPage>());

        var names = Directory.GetFiles(roll).Select(Path.GetFileName).Order();
        // Burst 02 was saved from Review with item 0 marked, so there is no 02-00; save all then
        // saved all of 01.
        Assert.Equal(["01-00.jpg", "01-01.jpg", "01-02.jpg", "01-03.jpg", "01-04.jpg", "02-01.jpg", "02-02.jpg", "02-03.jpg", "02-04.jpg"], names);
        Assert.Empty(Settings.Current.BurstSets);
        Assert.False(Stored("01\\00.jpg") || Stored("02\\01.jpg"));

        // With the library unavailable the burst stays in history, and the app goes on.
        Environment.SetEnvironmentVariable("CAMERA_ROLL", Path.Combine(roll, "01-00.jpg"));
        // The 20 s limit fails the test if the failed save keeps the run from ending.
        Assert.True(Task.Run(() => Run("tap capture", On<Review>(), "back", "tap history", "tap save all", "ok", On<MainPage>())).Wait(20000));
        // The new burst is numbered 03 even though 01 and 02 have been removed.
        Assert.Equal(["03"], Settings.Current.BurstSets.Select(s => s.FolderName));
    }

    [Fact]
    public void HistoryListsBurstsAfterRestartAndDeletesAll()
    {
        var empty = Run("tap history");
        Assert.Contains("No bursts taken yet.", empty);

        Run("tap capture", On<Review>());
        // Makes the next run read the burst back from storage.
        Restart();
        var screen = Run("tap history", "select list 0", On<Review>(), "back", "tap delete all", "ok", On<MainPage>());

        // Each history item shows a thumbnail size and the burst's folder name.
        Assert.Contains("list[0]: 160x120 | 01", screen);
        Assert.DoesNotContain("No bursts taken yet.", screen);
        Assert.Contains("[Delete] Delete all history?", screen);
        Assert.Empty(Settings.LoadFromStorage().BurstSets);
        Assert.False(Stored("01\\00.jpg"));
    }

    [Fact]
    public void SettingsShapeTheNextBurstAndOpenTheOptions()
    {
        var screen = Run("tap settings", "set shotCount 3", "set shotsPerSecond 2", "select optionsList 0", "select optionsList 1",
            "select optionsList 2", "back", "tap capture", On<Review>());

        // Two shots per second gives 1000 / 2 = 500 ms between shots.
        Assert.Equal(500, Settings.Current.DurationBetweenShots);
        // A count of 3 gives shots 00 to 02 only.
        Assert.True(Stored("01\\02.jpg") && !Stored("01\\03.jpg"));
        Assert.Contains("Browser: http://www.appmaker.example/games?ref=CameraBurst", screen);
        Assert.Contains("Marketplace: this app's details", screen);
        Assert.Contains("Marketplace: review this app", screen);

        LicenseInformation.Trial = false;
        // Once the licence is paid, the options list no longer offers buying at index 1.
        Assert.DoesNotContain("optionsList[1]: buy", Run("tap settings"));
    }

    [Fact]
    public void SettingsAreReadBackOrDefaulted()
    {
        Run("tap settings", "set shotCount 7", "back", "tap capture", On<Review>());
        Restart();
        Assert.Contains("shotCount: 7", Run("tap settings"));
        Assert.Single(Settings.Current.BurstSets);

        // First a truncated Settings.xml and then no file at all; both must yield the defaults of
        // 5 shots, 333 ms apart, and no bursts.
        foreach (var broken in new[] { true, false })
        {
            store.DeleteFile("Settings.xml");
            // The u8 literal writes UTF-8 bytes, and the unclosed XML makes reading fail.
            if (broken) using (var file = store.CreateFile("Settings.xml")) file.Write("<Settings><ShotCount>x"u8);
            Restart();
            Assert.Contains("shotCount: 5", Run("tap settings"));
            Assert.Equal(333, Settings.Current.DurationBetweenShots);
            Assert.Empty(Settings.Current.BurstSets);
        }
    }

    [Fact]
    public void CaptureThreadErrorShowsOnThePage()
    {
        var frames = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Frames, "01.jpg"), Path.Combine(frames, "01.jpg"));
        // The second frame is 80x60 while the first is 160x120, so capturing it fails on the
        // capture thread.
        using (var file = File.Create(Path.Combine(frames, "02.jpg"))) new WriteableBitmap(80, 60).SaveJpeg(file, 80, 60, 0, 90);
        Environment.SetEnvironmentVariable("VIEWFINDER", frames);

        // With no On<Review>() step, waiting 1.5 s lets the error reach the page before input
        // ends.
        var screen = Run("tap capture", "wait 1.5");
        // The message shows and the app bar offers capture again, while no burst is kept.
        Assert.Contains("The frame is 80x60, not the preview's 160x120.\n  app bar: [capture] [history]", screen);
        Assert.Empty(Settings.Current.BurstSets);
    }
}
