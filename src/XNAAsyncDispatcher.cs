/*
 * Calls the XNA FrameworkDispatcher.Update on a UI DispatcherTimer so that XNA types such as
 * MediaLibrary can work inside this app. The timer ticks at the interval given to the constructor,
 * and only between StartService and StopService.
 */
using System.Windows;
using System.Windows.Threading;
using System;
using Microsoft.Xna.Framework;

namespace CameraBurst
{
    public class XNAAsyncDispatcher : IApplicationService
    {
        DispatcherTimer frameworkDispatcherTimer;

        public XNAAsyncDispatcher(TimeSpan dispatchInterval)
        {
            frameworkDispatcherTimer = new DispatcherTimer();
            frameworkDispatcherTimer.Tick += new EventHandler(frameworkDispatcherTimer_Tick);
            frameworkDispatcherTimer.Interval = dispatchInterval;
        }

        #region IApplicationService Members

        void IApplicationService.StartService(ApplicationServiceContext context)
        {
            frameworkDispatcherTimer.Start();
        }

        void IApplicationService.StopService()
        {
            frameworkDispatcherTimer.Stop();
        }

        #endregion

        void frameworkDispatcherTimer_Tick(object sender, EventArgs e)
        {
            FrameworkDispatcher.Update();
        }
    }
}
