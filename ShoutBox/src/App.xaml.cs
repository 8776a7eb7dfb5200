/*
 * Builds the view model, a main window bound to it and a tray icon in OnStartup, then drives the
 * window from their events. The tray's toggle shows or hides the window. The tray's Exit and the
 * proxy's shut-down request both end the application. A shouter being added brings the window up
 * when the tray's popup setting is on. OnExit disposes the tray icon before the view model.
 */
using System;
using System.Collections.Specialized;
using System.Windows;

using ShoutBox.Core.Resources;

namespace ShoutBox
{
    /// <summary>
    /// Starts the view model, its main window and its tray icon, and ends with the tray's Exit or
    /// when the service shuts down.
    /// </summary>
    public partial class App : Application
    {
        private WpfViewModel viewModel;

        private SystemTrayIcon systemTrayIcon;

        private MainWindow mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            this.viewModel = new WpfViewModel();
            this.mainWindow = new MainWindow();
            this.mainWindow.DataContext = this.viewModel;

            this.systemTrayIcon = new SystemTrayIcon(this.viewModel);
            this.systemTrayIcon.ToggleVisibility += this.systemTrayIcon_ToggleVisibility;
            this.systemTrayIcon.ExitClicked += this.systemTrayIcon_ExitClicked;
            this.viewModel.ShoutBoxProxy.ShutDownRequestReceived += this.shoutBoxProxy_ShutDownRequestReceived;
            this.viewModel.CurrentShouters.CollectionChanged += this.CurrentShouters_CollectionChanged;

            // ShowMainWindow also sets the tray's toggle text, so the tray starts in step with the
            // visible window.
            this.ShowMainWindow();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs after Shutdown, whether it came from the tray's Exit or from the service's
            // request.
            this.systemTrayIcon.Dispose();
            this.viewModel.Dispose();
            base.OnExit(e);
        }

        private void ShowMainWindow()
        {
            this.mainWindow.Show();
            this.mainWindow.Activate();
            this.systemTrayIcon.SetToggleInfo(Strings.Minimize);
        }

        private void systemTrayIcon_ToggleVisibility(object sender, EventArgs e)
        {
            // IsVisible picks the branch, so each toggle flips the window: hiding sets the tray
            // text to Open, and showing sets it to Minimize.
            if (this.mainWindow.IsVisible)
            {
                this.mainWindow.Hide();
                this.systemTrayIcon.SetToggleInfo(Strings.Open);
                this.systemTrayIcon.ShowHideInformation();
            }
            else
            {
                this.ShowMainWindow();
            }
        }

        private void systemTrayIcon_ExitClicked(object sender, EventArgs e)
        {
            this.Shutdown();
        }

        private void shoutBoxProxy_ShutDownRequestReceived(object sender, EventArgs e)
        {
            // The service calls back on one of its own threads.
            this.Dispatcher.BeginInvoke(new Action(this.Shutdown));
        }

        private void CurrentShouters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add actions count, so removals and resets leave the window as it is, and
            // nothing pops up while the tray setting is off.
            if (e.Action == NotifyCollectionChangedAction.Add && this.systemTrayIcon.PopupOnReceivedShout)
            {
                this.ShowMainWindow();
            }
        }
    }
}
