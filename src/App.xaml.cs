using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CameraBurst
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }
        private bool phoneApplicationInitialized = false;
    
        public App()
        {
            UnhandledException += Application_UnhandledException;
    
            InitializeComponent();
    
            InitializePhoneApplication();
    
            // Pumps the XNA framework dispatcher every 50 ms so that the XNA types used by the
            // pages (SoundEffect, MediaLibrary) work inside a Silverlight app.
            ApplicationLifetimeObjects.Add(new XNAAsyncDispatcher(TimeSpan.FromMilliseconds(50)));
    
            // Idle detection is turned off only under the debugger, so the phone does not lock
            // during a debug session.
            if (Debugger.IsAttached)
            {
                // Keep the app running while the debugger is attached.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }
    
        // Code to execute when the application is launching (e.g., from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }
    
        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }
    
        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }
    
        // Code to execute when the application is closing (e.g., user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }
    
        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }
    
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }
    
        #region Phone application initialization
    
        // Avoid double-initialization
        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // The flag makes this method run only once, even if it is called again.
            if (phoneApplicationInitialized)
                return;
    
            // TransitionFrame comes from the Windows Phone Toolkit and lets pages use toolkit page
            // transitions.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
    
            phoneApplicationInitialized = true;
        }
    
        /// <summary>
        /// The frame becomes the root visual only after the first navigation finishes, so a blank
        /// frame is never shown.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (base.RootVisual != RootFrame)
                base.RootVisual = RootFrame;
    
            // The handler detaches itself, so this step runs only for the first navigation.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
        #endregion   
    }
}
