/*
 * Shows the application in the Windows notification area and mirrors view-model state there. The
 * constructor subscribes to the view model's property changes and to its SessionMembers and
 * CurrentShouters collections. It then builds the icon and its context menu and sets the first
 * icon from the listener state. Those handlers swap the icon, put the shout target's name in the
 * tooltip, and show balloon tips when members come or go or the shouters change. A left click or
 * the first menu item raises ToggleVisibility, and the Exit item raises ExitClicked. Dispose
 * removes the three subscriptions and disposes the icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Specialized;

using NProtocol;

using ShoutBox.Core;
using ShoutBox.Core.Resources;
using ShoutBox.Properties;

namespace ShoutBox
{
    public class SystemTrayIcon : IDisposable
    {
        /// <summary>
        /// Initial checked state of the popup menu item. After construction, that item's Checked
        /// flag is the only place the setting is kept.
        /// </summary>
        private const bool POPUP_ON_RECEIVED_SHOUT_DEFAULT = true;

        /// <summary>
        /// Milliseconds passed to NotifyIcon.ShowBalloonTip for every tip.
        /// </summary>
        private const int BALLOON_TIP_TIMEOUT = 2000;

        private ViewModel viewModel;
        private NotifyIcon notifyIcon;
        private MenuItem popupOnReceivedShoutMenuItem;

        private bool disposed = false;

        public event EventHandler ToggleVisibility;

        public event EventHandler ExitClicked;

        public bool PopupOnReceivedShout
        {
            get
            {
                return this.popupOnReceivedShoutMenuItem.Checked;
            }
        }

        public SystemTrayIcon(ViewModel viewModel)
        {
            this.viewModel = viewModel;

            this.viewModel.PropertyChanged += wpfViewModel_PropertyChanged;
            this.viewModel.SessionMembers.CollectionChanged += shoutBoxes_CollectionChanged;
            this.viewModel.CurrentShouters.CollectionChanged += CurrentShouters_CollectionChanged;

            notifyIcon = new NotifyIcon();
            notifyIcon.Text = Strings.AppName;
            notifyIcon.Icon = ShoutBox.Resources.Icons.ShoutBoxIdle;

            notifyIcon.MouseClick += notifyIcon_MouseClick;

            notifyIcon.Visible = true;

            // Create the tray menu.
            ContextMenu menu = new ContextMenu();
            MenuItem menuItem;

            // The toggle item must stay first, because SetToggleInfo renames MenuItems[0].
            // Inserting an item ahead of it would rename the wrong entry.
            menuItem = new MenuItem(Strings.Minimize, ToggleMenuItem_Click);
            menu.MenuItems.Add(menuItem);

            // A "-" caption is drawn as a separator line rather than a clickable item.
            menu.MenuItems.Add("-");

            popupOnReceivedShoutMenuItem = new MenuItem(Strings.PopupOnReceivedShout);
            popupOnReceivedShoutMenuItem.Checked = POPUP_ON_RECEIVED_SHOUT_DEFAULT;
            // The click handler flips Checked itself, since a MenuItem does not toggle its check
            // mark on click.
            popupOnReceivedShoutMenuItem.Click += popupOnReceivedShoutMenuItem_Click;
            menu.MenuItems.Add(popupOnReceivedShoutMenuItem);

            menu.MenuItems.Add("-");

            menuItem = new MenuItem(Strings.Exit, ExitMenuItem_Click);
            menu.MenuItems.Add(menuItem);

            notifyIcon.ContextMenu = menu;

            // Set icon according to app state
            ShowListenerState(this.viewModel.ShoutBoxListenerState);
        }

        /// <summary>
        /// Builds the tip from an ellipsis, the localized isNowHiddenHere text and a full stop.
        /// </summary>
        public void ShowHideInformation()
        {
            ShowBalloonTip("... " + Strings.isNowHiddenHere + ".");
        }

        /// <summary>
        /// Only the first menu item, the visibility toggle, is renamed. Nothing happens if the icon
        /// has no context menu.
        /// </summary>
        public void SetToggleInfo(string menuItemText)
        {
            if (notifyIcon.ContextMenu != null)
            {
                notifyIcon.ContextMenu.MenuItems[0].Text = menuItemText;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnToggleVisibility()
        {
            // The delegate is copied into a local so that the null check and the call see the same
            // handler list.
            EventHandler handler = this.ToggleVisibility;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void OnExitClicked()
        {
            EventHandler handler = this.ExitClicked;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Unsubscribing stops the view model from keeping this object reachable
                    // through its handler lists. It also stops later changes from reaching the
                    // disposed icon.
                    this.viewModel.PropertyChanged -= wpfViewModel_PropertyChanged;
                    this.viewModel.SessionMembers.CollectionChanged -= shoutBoxes_CollectionChanged;
                    this.viewModel.CurrentShouters.CollectionChanged -= CurrentShouters_CollectionChanged;
                    notifyIcon.Dispose();
                }
            }
            disposed = true;
        }

        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the left button toggles. A right click is left to NotifyIcon, which opens the
            // context menu.
            if (e.Button == MouseButtons.Left)
            {
                OnToggleVisibility();
            }
        }

        private void ToggleMenuItem_Click(object sender, EventArgs e)
        {
            OnToggleVisibility();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            OnExitClicked();
        }

        private void popupOnReceivedShoutMenuItem_Click(object sender, EventArgs e)
        {
            this.popupOnReceivedShoutMenuItem.Checked = !this.popupOnReceivedShoutMenuItem.Checked;
        }

        private void wpfViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are matched as literal strings, so renaming the view-model property
            // would silently stop these updates.
            if (e.PropertyName.Equals("ShoutBoxListenerState"))
            {
                ShowListenerState(viewModel.ShoutBoxListenerState);
            }
            else if (e.PropertyName.Equals("ShoutTarget"))
            {
                // With a target named Alpha, the tooltip reads "AppName (Alpha)". With no target,
                // it reads just the application name.
                if (this.viewModel.ShoutTarget != null)
                {
                    notifyIcon.Text = Strings.AppName + " (" + viewModel.ShoutTarget.Name + ")";
                }
                else
                {
                    notifyIcon.Text = Strings.AppName;
                }
            }
        }

        private void shoutBoxes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the first entry of NewItems or OldItems is announced, so a change of several
            // items names one member. Reset, Replace and Move show no tip.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                string sessionMemberName = ((ISessionMember)e.NewItems[0]).Name;
                ShowBalloonTip(Strings.AnotherShoutBoxIsNowAvailable + ": " + sessionMemberName);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                string sessionMemberName = ((ISessionMember)e.OldItems[0]).Name;
                ShowBalloonTip(Strings.ShoutBoxHasGone + ": " + sessionMemberName);
            }
        }

        private void CurrentShouters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The tip lists the whole current collection, not just the changed items, so any
            // change shows everyone still shouting. For Alpha and Beta it shows "SpeakingIs:
            // Alpha, Beta". When the collection empties, names is "" and no tip appears.
            IEnumerable<string> shouters = viewModel.CurrentShouters.Select(s => s.Name);
            string names = string.Join(", ", shouters);
            if (names.Length > 0)
            {
                ShowBalloonTip(Strings.SpeakingIs + ": " + names);
            }
        }

        private void ShowBalloonTip(string tipText)
        {
            // Every tip uses the application name as its title and the Info icon.
            notifyIcon.ShowBalloonTip(BALLOON_TIP_TIMEOUT, Strings.AppName, tipText, ToolTipIcon.Info);
        }

        /// <summary>
        /// Any state other than Active or Waiting falls back to the idle icon.
        /// </summary>
        private void ShowListenerState(ListenerState listenerState)
        {
            if (listenerState == ListenerState.Active)
            {
                notifyIcon.Icon = ShoutBox.Resources.Icons.ShoutBoxActive;
            }
            else if (listenerState == ListenerState.Waiting)
            {
                notifyIcon.Icon = ShoutBox.Resources.Icons.ShoutBoxWaiting;
            }
            else
            {
                notifyIcon.Icon = ShoutBox.Resources.Icons.ShoutBoxIdle;
            }
        }
    }
}
