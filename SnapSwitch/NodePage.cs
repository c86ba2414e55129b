/*
 * A base Windows Phone page that shows one node from the app's shared controller and offers
 * commands to favorite it, pin it to Start and refresh it. The page reads the node's name and
 * address from the query string when it is navigated to. On Loaded it makes sure connection
 * settings exist, then either sends the user to the settings page or calls LoadNodeAsync.
 * LoadNodeAsync binds a cached node first if one exists, then asks the controller for an update.
 * Node property changes refresh any pinned tile, and the command states are re-raised whenever
 * Node or the favorites change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Threading.Tasks;
using SnapSwitch.Controls;

namespace SnapSwitch
{
   /// <summary>
   /// The page's own PropertyChanged carries Title and IsFavorite, which are page members rather
   /// than members of the bound node.
   /// </summary>
   public class NodePage : PhoneApplicationPage, INotifyPropertyChanged
   {
      private DelegateCommand setIsFavoriteCommand;
      private DelegateCommand pinCommand;
      private DelegateCommand refreshCommand;

      /// <summary>
      /// The constructor is protected, so only derived pages create instances.
      /// </summary>
      protected NodePage()
      {
         // Tilt effect.
         TiltEffect.SetIsTiltEnabled(this, true);

         // Each command pairs an action with a predicate that reads Node, so every place that
         // changes Node must call RaiseCanExecuteChanged again.
         setIsFavoriteCommand = new DelegateCommand(SetIsFavorite, CanSetIsFavorite);
         pinCommand = new DelegateCommand(PinToStart, CanPinToStart);
         refreshCommand = new DelegateCommand(Refresh, CanRefresh);

         // Load page with data
         Loaded += HandleLoaded;
      }

      /// <summary>
      /// Gets the current node.
      /// </summary>
      public IsyNode Node { get; private set; }

      /// <summary>
      /// This is set only from the query string and is the address LoadAsync passes to
      /// LoadNodeAsync.
      /// </summary>
      protected string NodeAddress { get; private set; }

      protected override void OnNavigatedTo(NavigationEventArgs e)
      {
         SystemTray.ProgressIndicator = App.Current.ProgressIndicator;

         // DataContext is assigned only once a node is bound, so the query string is read on the
         // first visit and skipped when the page is returned to.
         if (DataContext == null)
         {
            // Both "name" and "address" must be in the URI, because the dictionary indexer throws
            // when a key is absent.
            string name = NavigationContext.QueryString["name"];
            if (!string.IsNullOrEmpty(name))
            {
               Title = name;
               RaisePropertyChanged("Title");
            }

            string address = NavigationContext.QueryString["address"];
            if (!string.IsNullOrEmpty(address))
            {
               NodeAddress = address;
            }
         }
      }

      /// <summary>
      /// Only Back navigation removes the page for good; on forward navigation it stays on the back
      /// stack and keeps reacting to node changes.
      /// </summary>
      protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
      {
         if (e.NavigationMode == NavigationMode.Back && Node != null)
         {
            Node.PropertyChanged -= HandleNodePropertyChanged;
         }
      }

      private void HandleLoaded(object sender, RoutedEventArgs e)
      {
         // LoadAsync is queued on the page's dispatcher rather than run inside the Loaded handler.
         Dispatcher.InvokeAsync<Task>(LoadAsync);
      }

      private async Task LoadAsync()
      {
         Trial.UpdateLaunchCount();

         IsyController controller = App.Current.Controller;
         if (controller.ConnectionSettings == null)
         {
            controller.ConnectionSettings = await IsyConnectionSettings.LoadAsync();
         }

         // Missing settings or an empty host redirect to the settings page, and no node is loaded.
         if (controller.ConnectionSettings == null || controller.ConnectionSettings.Host == string.Empty)
         {
            this.NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
         }
         else
         {
            await LoadNodeAsync(NodeAddress, false);
         }
      }

      protected virtual async Task LoadNodeAsync(string address, bool refresh)
      {
         IsyController controller = App.Current.Controller;
         bool isCachedNode = false;

         // SingleOrDefault throws if one collection holds two nodes with the same address. Devices
         // are searched first, then scenes, then programs, and the first collection with a match
         // wins.
         this.Node = controller.Devices.SingleOrDefault(d => d.Address == address);
         if (Node == null)
         {
            this.Node = controller.Scenes.SingleOrDefault(s => s.Address == address);
         }
         if (Node == null)
         {
            this.Node = controller.Programs.SingleOrDefault(p => p.Address == address);
         }

         if (Node != null)
         {
            isCachedNode = true;
            // This check avoids a second handler subscription when a refresh reloads the node that
            // is already bound.
            if (DataContext != Node)
            {
               Node.PropertyChanged += HandleNodePropertyChanged;
               this.DataContext = Node;

               setIsFavoriteCommand.RaiseCanExecuteChanged();
               refreshCommand.RaiseCanExecuteChanged();
               RaisePropertyChanged("IsFavorite");
               // A null property name marks a general change, so the handler updates the pinned
               // tile.
               HandleNodePropertyChanged(Node, new PropertyChangedEventArgs(null));
            }
         }

         // The controller update runs even when a cached node was found, and it receives the
         // current Title as the node's name.
         IsyNode updatedNode = await controller.UpdateNodeAsync(address, Title, refresh);

         if (this.Node == null)
         {
            this.Node = updatedNode;
         }

         // The returned node is bound only when nothing was cached; otherwise the cached instance
         // stays bound and already has its handler.
         if (this.Node != null && !isCachedNode)
         {
            Node.PropertyChanged += HandleNodePropertyChanged;
            this.DataContext = Node;

            setIsFavoriteCommand.RaiseCanExecuteChanged();
            refreshCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("IsFavorite");
         }

         if (Node != null)
         {
            this.Title = Node.Name;
            RaisePropertyChanged("Title");
            HandleNodePropertyChanged(Node, new PropertyChangedEventArgs(null));

            // Linked nodes are updated only when there is a page to go back to. The call is not
            // awaited.
            if (this.NavigationService.CanGoBack)
            {
               this.UpdateLinkedNodesAsync(refresh);
            }
         }
      }

      /// <summary>
      /// This does nothing by default; derived pages override it.
      /// </summary>
      protected virtual async Task UpdateLinkedNodesAsync(bool queryDeviceFirst)
      {
      }

      protected virtual void HandleNodePropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // StatusText changes are ignored here, and every other change, including a null name,
         // rewrites the pinned tile.
         if (e.PropertyName != "StatusText")
         {
            ShellTile tile = PinnedTile;
            if (tile != null)
            {
               bool enableLiveTiles = App.Current.AreLiveTilesEnabled;
               SnapSwitchAgent.UpdateTileAsync(tile, Node, enableLiveTiles);
            }
         }
      }

      /// <summary>
      /// The command is sent without being awaited, and the current Node is passed as it is.
      /// </summary>
      protected void SendNodeCommand(params string[] command)
      {
         IsyController controller = App.Current.Controller;
         controller.SendNodeCommandAsync(Node, command);
      }

      #region Favorites
      /// <summary>
      /// The value is computed from the controller's favorites on every read, so each change to the
      /// favorites must raise "IsFavorite" itself.
      /// </summary>
      public bool IsFavorite
      {
         get
         {
            if (Node != null)
            {
               IsyController controller = App.Current.Controller;
               return controller.Favorites.Contains(Node);
            }
            return false;
         }
      }

      public ICommand SetIsFavoriteCommand
      {
         get { return setIsFavoriteCommand; }
      }

      private void SetIsFavorite(object parameter)
      {
         // The parameter may be a bool or a string such as "True"; a null parameter converts to
         // false.
         bool isFavorite = Convert.ToBoolean(parameter);
         IsyController controller = App.Current.Controller;
         // Asking for the state the node already has does nothing.
         if (Node != null && isFavorite != controller.Favorites.Contains(Node))
         {
            if (isFavorite)
            {
               controller.Favorites.Add(Node);
            }
            else
            {
               controller.Favorites.Remove(Node);
            }
            RaisePropertyChanged("IsFavorite");
            setIsFavoriteCommand.RaiseCanExecuteChanged();
         }
      }

      /// <summary>
      /// A button bound with true is enabled only while the node is not a favorite, and a button
      /// bound with false only while it is one.
      /// </summary>
      private bool CanSetIsFavorite(object parameter)
      {
         bool isFavorite = Convert.ToBoolean(parameter);
         return (Node != null && (isFavorite != this.IsFavorite));
      }
      #endregion

      #region Pin to start
      public ICommand PinCommand
      {
         get { return pinCommand; }
      }

      /// <summary>
      /// The pin is started but not awaited before the can-execute state is re-raised.
      /// </summary>
      private void PinToStart(object parameter)
      {
         if (CanPinToStart(parameter))
         {
            PinToStartAsync();
         }
         pinCommand.RaiseCanExecuteChanged();
      }

      private bool CanPinToStart(object parameter)
      {
         // The node counts as pinned when a tile's URI starts with this page's URI, cut as
         // PinnedTile describes.
         return PinnedTile == null;
      }

      private async Task PinToStartAsync()
      {
         IsyController controller = App.Current.Controller;

         if (controller.ConnectionSettings == null)
         {
            return;
         }

         // The "/" URI is the app's primary tile, so this condition means a first secondary pin
         // while background updates are off.
         if (!controller.ConnectionSettings.EnableBackgroundUpdates &&
            !ShellTile.ActiveTiles.Any(t => t.NavigationUri.ToString() != "/"))
         {
            DialogResult result = await TaskDialog.ShowDialogAsync("EnableLiveTilesOnFirstPin");
            if (result == DialogResult.Yes)
            {
               // Errors from enabling the periodic task are shown only after the settings are
               // saved, and the setting is saved as true even when enabling fails.
               Task<DialogResult> resultTask = null;
               try
               {
                  App.Current.EnablePeriodicTask(true);
               }
               catch (InvalidOperationException)
               {
                  resultTask = TaskDialog.ShowDialogAsync("BackgroundTaskDisabled");
               }
               catch (Microsoft.Phone.Scheduler.SchedulerServiceException)
               {
                  resultTask = TaskDialog.ShowDialogAsync("BackgroundTasksLimited");
               }

               controller.ConnectionSettings.EnableBackgroundUpdates = true;
               await IsyConnectionSettings.SaveAsync(controller.ConnectionSettings);

               if (resultTask != null)
               {
                  await resultTask;
               }
            }
            else if (result == DialogResult.Cancel)
            {
               return;
            }
         }

         bool enableLiveTiles = App.Current.AreLiveTilesEnabled;
         TileControl tile = TileControl.GetTileForNode(Node, enableLiveTiles);
         if (tile != null)
         {
            // The marker is added only once. For example, "/P.xaml?name=A&address=1" becomes
            // "/P.xaml?name=A&address=1&fromTile=1", and a URI that already ends with the marker
            // is left unchanged.
            string fromTileParameter = "&fromTile=1";
            string uri = this.NavigationService.CurrentSource.OriginalString;
            if (!uri.EndsWith(fromTileParameter))
            {
               uri += fromTileParameter;
            }
            // HACK: The URI is always magically escaped, and there's apparently no way to prevent it.
            // http://forums.create.msdn.com/forums/p/61726/391127.aspx
            ShellTile.Create(new Uri(uri, UriKind.Relative), tile);
         }
      }

      private ShellTile PinnedTile
      {
         get
         {
            ShellTile result = null;
            if (this.NavigationService != null)
            {
               Uri source = this.NavigationService.CurrentSource;
               // The URI is cut at the first '&' and "%20" is turned back into spaces so it can be
               // matched against escaped tile URIs. For example,
               // "/P.xaml?name=Porch%20Light&address=1" gives "/P.xaml?name=Porch Light".
               string uriWithoutName = source.ToString().Split('&')[0].Replace("%20", " ");
               result = ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.ToString().StartsWith(uriWithoutName));
            }
            return result; // for returns nulls on app exit, Single throws
         }
      }
      #endregion

      #region Refresh
      public ICommand RefreshCommand
      {
         get { return refreshCommand; }
      }

      /// <summary>
      /// This is async void because the command calls it directly, so exceptions from LoadNodeAsync
      /// are not returned to the command.
      /// </summary>
      private async void Refresh(object parameter)
      {
         if (Node != null)
         {
            await LoadNodeAsync(this.Node.Address, true);
         }
      }

      private bool CanRefresh(object parameter)
      {
         // Refresh becomes available only after a node is bound and RaiseCanExecuteChanged has
         // been called.
         return (Node != null);
      }
      #endregion

      #region INotifyPropertyChanged Members

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Raises the PropertyChange event for the property specified
      /// </summary>
      /// <param name="propertyName">Property name to update.</param>
      protected virtual void RaisePropertyChanged(string propertyName)
      {
         // Copying the handler to a local keeps it from becoming null if the last subscriber
         // leaves between the check and the call.
         PropertyChangedEventHandler handler = this.PropertyChanged;
         if (handler != null)
         {
            RaisePropertyChanged(handler, new PropertyChangedEventArgs(propertyName));
         }
      }

      /// <summary>
      /// Derived pages can override this to change how the event is delivered.
      /// </summary>
      protected virtual void RaisePropertyChanged(PropertyChangedEventHandler handler, PropertyChangedEventArgs e)
      {
         handler(this, e);
      }


      /// <summary>
      /// Warns the developer if this object does not have
      /// a public property with the specified name. This 
      /// method does not exist in a Release build.
      /// </summary>
      [Conditional("DEBUG")]
      private void VerifyPropertyName(string propertyName)
      {
         // Verify that the property name matches a real,  
         // public, instance property on this object.
         if (GetType().GetProperty(propertyName) == null)
         {
            throw new ArgumentOutOfRangeException("propertyName");
         }
      }
      #endregion
   }
}
