using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Silverlight_renroto.Views.Player
{
    public partial class Player : UserControl
    {
        public Player()
        {
            InitializeComponent();
            // Each Player gets its own view model.
            this.DataContext = new PlayerViewModel();
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private PlayerViewModel ViewModel => (PlayerViewModel)DataContext;

        // What the view's bindings and event triggers do: the view model's playlist and autoplay go
        // to the PlayerControl, the control's and the preroll's events to the view model's commands.
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MediaPlaylist")
                playerControl.Playlist = ViewModel.MediaPlaylist;
            else if (e.PropertyName == "CanStartVideo")
                playerControl.AutoPlay = ViewModel.CanStartVideo;
        }

        private void OnPlayerLoaded(object sender, RoutedEventArgs e) => ViewModel.PlayerLoadedCommand.Execute(playerControl);

        private void OnMediaOpened(object sender, EventArgs e) => ViewModel.MediaOpenedCommand.Execute(null);

        private void OnPrerollMediaElementLoaded(object sender, RoutedEventArgs e) => ViewModel.PrerollMediaElementLoadedCommand.Execute((MediaElement)sender);
    }
}
