/*
 * Runs the application's top-level shell as one shared view model. At start-up it loads the user,
 * the remote configuration, the recorded videos and the user's video list, then decides whether
 * the main area shows a placeholder message or the video pages. Messenger registrations route
 * authentication, connectivity, download, player and device-limit messages into handlers that
 * update bindable properties or rerun parts of that start-up. Videos and Playlists are filled from
 * the web service and from recorded videos, and playlists are rebuilt after each film refresh.
 * RefreshPlaceHolderStates reads the loading flag, the configuration result and the authentication
 * state, so those must be current before it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NExtensions;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Messaging;
using NExtensions.Navigation;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.Utils;

namespace Silverlight_renroto.ViewModels
{
    /// <summary>
    /// Reached only through the static Instance because the constructor is private, so every page
    /// and handler shares the same collections and state.
    /// </summary>
    public class RootViewModel : CoreViewModel
    {
        #region FIELDS

        /// <summary>
        /// Completed with TrySetResult, so only the first completion counts and later playlist
        /// passes do not reset it; awaiting GetPlaylistTask therefore waits for the first finished
        /// sync only.
        /// </summary>
        readonly TaskCompletionSource<bool> playlistSyncTcs = new TaskCompletionSource<bool>();
        readonly ConfigurationHelper configurationHelper;
        readonly IConfigurationManager configurationManager;
        readonly INetworkConnectivity networkConnectivity;
        readonly IRecordedVideosManager recordedVideoManager;
        readonly IUserInfoManager userInfoManager;
        readonly IVideoWebService videoWebService;

        string accountName;
        bool canDisplayLastPlayedVideo;
        bool canDisplayPlaylistsPage;
        RelayCommand closeLastPlayedVideoPanelCommand;
        RelayCommand continuePlaybackCommand;
        NavigationPage currentPage;
        /// <summary>
        /// Kept while the login window is open so that RefreshUserAuthenticatedState can close it
        /// as soon as the state leaves NotAuthenticatedState; set back to null once it has closed.
        /// </summary>
        LoginChildWindow loginWindow;
        CustomNavigationService navigationService;
        int downloadsCount;
        bool hasUserVideos;
        bool isLoadingConfiguration;
        bool isOffline;
        bool isShowPlayer;
        VideoViewModel lastPlayedVideo;
        /// <summary>
        /// Null until the first configuration load finishes; RefreshPlaceHolderStates compares it
        /// with Failed_InternetAccessError to pick the no-internet wording.
        /// </summary>
        LoadConfigurationResult? loadConfigurationResult;
        RelayCommand loginCommand;
        string placeHolderMessageContent;
        string placeHolderMessageTitle;
        Style placeHolderRetryButtonStyle;
        ICommand placeHolderRetryCommand;
        string placeHolderRetryText;
        PlaceHolderStates placeHolderState;
        UserAuthenticatedStates userAuthenticated;
        RelayCommand userInfoClickedCommand;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Services are resolved first because RefreshUserAuthenticatedState reads the
        /// configuration and user managers. The first authentication state is computed before
        /// Initialize starts, and the user-change handler is registered before it too. Initialize
        /// runs synchronously up to its first await, so the loading flag is already set when
        /// InitTask is assigned.
        /// </summary>
        RootViewModel()
        {
            userInfoManager = IoC.Get<IUserInfoManager>();
            configurationManager = IoC.Get<IConfigurationManager>();
            configurationHelper = IoC.Get<ConfigurationHelper>();
            recordedVideoManager = IoC.Get<IRecordedVideosManager>();
            networkConnectivity = IoC.Get<INetworkConnectivity>();
            videoWebService = IoC.Get<IVideoWebService>();

            RefreshUserAuthenticatedState();

            IoC.Get<IMessenger>().Register<AuthenticatedUserChangedMessage>(this, OnAuthenticatedUserChangedMessage);
            InitTask = Initialize();

            IoC.Get<IMessenger>().Register<InternetConnectivityChanged>(this, OnInternetConnectivityChanged);
            IoC.Get<IMessenger>().Register<RecordsChangedMessage>(this, OnDownloadsChanged);
            IoC.Get<IMessenger>().Register<DownloadStateChangedMessage>(this, OnDownloadsChanged);
            IoC.Get<IMessenger>().Register<VideoPlayMessage>(this, OnVideoPlayMessage);
            IoC.Get<IMessenger>().Register<ExitPlayerMessage>(this, OnExitPlayerMessage);
            IoC.Get<IMessenger>().Register<UpdateListMessage>(this, OnUpdateListMessage);
            IoC.Get<IMessenger>().Register<TooMuchDevicesMessage>(this, OnTooMuchDevicesMessage);
            IoC.Get<IMessenger>().Register<CloseContinuePlaybackPanelMessage>(this, OnCloseContinuePlaybackPanelMessage);

            // Subscribed for the lifetime of the instance; the handler removes itself only when
            // the user confirms closing during a download.
            Application.Current.MainWindow.Closing += MainWindowClosing;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Both collections are created by field initializers, which run before the constructor
        /// body, so Initialize and the handlers registered there can always use them.
        /// </summary>
        public ObservableCollection<PlaylistViewModel> Playlists { get; } = new ObservableCollection<PlaylistViewModel>();
        public ObservableCollection<VideoViewModel> Videos { get; } = new ObservableCollection<VideoViewModel>();
        /// <summary>
        /// Built by the static initializer on first use of the type. The constructor subscribes to
        /// Application.Current.MainWindow.Closing, so a main window has to exist by then.
        /// </summary>
        public static RootViewModel Instance { get; } = new RootViewModel();
        public string AccountName { get { return accountName; } set { accountName = value; RaisePropertyChanged("AccountName"); } }
        public bool CanDisplayLastPlayedVideo { get { return canDisplayLastPlayedVideo; } set { canDisplayLastPlayedVideo = value; RaisePropertyChanged("CanDisplayLastPlayedVideo"); } }
        public bool CanDisplayPlaylistsPage { get { return canDisplayPlaylistsPage; } set { canDisplayPlaylistsPage = value; RaisePropertyChanged(() => CanDisplayPlaylistsPage); } }
        /// <summary>
        /// Commands are created on first read and then reused, so bindings always get the same
        /// instance.
        /// </summary>
        public RelayCommand CloseLastPlayedVideoPanelCommand => closeLastPlayedVideoPanelCommand ?? (closeLastPlayedVideoPanelCommand = new RelayCommand(() => CanDisplayLastPlayedVideo = false));
        public RelayCommand ContinuePlaybackCommand => continuePlaybackCommand ?? (continuePlaybackCommand = new RelayCommand(ContinuePlayback));

        /// <summary>
        /// Setting MyVideos, MyDownloads or MyPlaylists navigates to that page, and setting the
        /// same value again navigates again. PlaceHolder is only stored and raised, with no
        /// navigation.
        /// </summary>
        public NavigationPage CurrentPage
        {
            get
            {
                return currentPage;
            }
            set
            {
                currentPage = value;

                switch (value)
                {
                    case NavigationPage.MyVideos:
                        NavigateToPage("/Movies/MoviesPage");
                        break;
                    case NavigationPage.MyDownloads:
                        NavigateToPage("/Movies/MoviesPage/Downloads");
                        break;
                    case NavigationPage.MyPlaylists:
                        NavigateToPage("/Playlists/PlaylistsPage");
                        break;
                }

                RaisePropertyChanged(() => CurrentPage);
            }
        }

        public int DownloadsCount { get { return downloadsCount; } set { downloadsCount = value; RaisePropertyChanged("DownloadsCount"); } }
        /// <summary>
        /// Exposes the first playlist sync. It stays pending while no pass has completed, for
        /// example while the user is not authenticated and playlist filters are enabled.
        /// </summary>
        public Task GetPlaylistTask => playlistSyncTcs.Task;

        /// <summary>
        /// Raises no change notification. The device-limit handler sets it, and RefreshMovies
        /// clears it once the server returns a non-empty video list.
        /// </summary>
        public bool HasTooMuchDevices { get; set; }

        public bool HasUserVideos
        {
            get
            {
                return hasUserVideos;
            }

            set
            {
                hasUserVideos = value;
                RaisePropertyChanged(() => HasUserVideos);
            }
        }

        public Task InitTask { get; }

        public bool IsLoadingConfiguration
        {
            get
            {
                return isLoadingConfiguration;
            }

            // The placeholder is redrawn before the change is raised, so the placeholder state is
            // already current when the property change is seen.
            set
            {
                isLoadingConfiguration = value;
                RefreshPlaceHolderStates();
                RaisePropertyChanged(() => IsLoadingConfiguration);
            }
        }

        public bool IsOffline { get { return isOffline; } set { isOffline = value; RaisePropertyChanged("IsOffline"); } }
        public bool IsShowPlayer { get { return isShowPlayer; } set { isShowPlayer = value; RaisePropertyChanged("IsShowPlayer"); } }

        public VideoViewModel LastPlayedVideo
        {
            get
            {
                return lastPlayedVideo;
            }

            // The resume panel shows only when progress is above zero, and a null video counts as
            // 0. For example, progression 0.4 shows the panel, while 0 or null hides it.
            set
            {
                lastPlayedVideo = value;
                RaisePropertyChanged("LastPlayedVideo");
                CanDisplayLastPlayedVideo = (lastPlayedVideo?.PlaybackProgression ?? 0) > 0;
            }
        }

        public RelayCommand LoginCommand => loginCommand ?? (loginCommand = new RelayCommand(OpenLoginWindow));

        public string PlaceHolderMessageContent
        {
            get
            {
                return placeHolderMessageContent;
            }

            set
            {
                placeHolderMessageContent = value;
                RaisePropertyChanged(() => PlaceHolderMessageContent);
            }
        }

        public string PlaceHolderMessageTitle
        {
            get
            {
                return placeHolderMessageTitle;
            }

            set
            {
                placeHolderMessageTitle = value;
                RaisePropertyChanged(() => PlaceHolderMessageTitle);
            }
        }

        public Style PlaceHolderRetryButtonStyle
        {
            get
            {
                return placeHolderRetryButtonStyle;
            }

            set
            {
                placeHolderRetryButtonStyle = value;
                RaisePropertyChanged(() => PlaceHolderRetryButtonStyle);
            }
        }

        public ICommand PlaceHolderRetryCommand
        {
            get
            {
                return placeHolderRetryCommand;
            }

            set
            {
                placeHolderRetryCommand = value;
                RaisePropertyChanged(() => PlaceHolderRetryCommand);
            }
        }

        public string PlaceHolderRetryText
        {
            get
            {
                return placeHolderRetryText;
            }

            set
            {
                placeHolderRetryText = value;
                RaisePropertyChanged(() => PlaceHolderRetryText);
            }
        }

        public PlaceHolderStates PlaceHolderState
        {
            get
            {
                return placeHolderState;
            }

            set
            {
                placeHolderState = value;
                RaisePropertyChanged(() => PlaceHolderState);
            }
        }

        public UserAuthenticatedStates UserAuthenticated
        {
            get
            {
                return userAuthenticated;
            }

            // AccountName is empty only while the configuration is loading. In every other state
            // it takes the manager's Username, including when the user is not authenticated.
            set
            {
                userAuthenticated = value;
                RaisePropertyChanged("UserAuthenticated");

                AccountName = UserAuthenticated != UserAuthenticatedStates.LoadingState ? userInfoManager.Username : string.Empty;
            }
        }

        public RelayCommand UserInfoClickedCommand => userInfoClickedCommand ?? (userInfoClickedCommand = new RelayCommand(() => DoUserInfoClicked()));
        public IList<Playlist> UserPlaylists { get; set; }

        /// <summary>
        /// Resolved from the container on first use and cached; later calls go through the
        /// null-conditional operator.
        /// </summary>
        protected CustomNavigationService NavigationService => navigationService ?? (navigationService = IoC.Get<CustomNavigationService>());

        #endregion

        #region METHODS

        /// <summary>
        /// The loading flag is raised for the duration of the authentication call and cleared in
        /// finally, so it drops even if Authenticate throws. The manager's boolean result is
        /// returned unchanged to the caller.
        /// </summary>
        public async Task<bool> Login(string email, string password)
        {
            try
            {
                SetLoading(true);
                return await IoC.Get<IUserInfoManager>().Authenticate(email, password);
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Uses the configured text resources for both title and message, with an empty third
        /// argument.
        /// </summary>
        public void ShowOfflinePopup()
        {
            var resources = IoC.Get<ConfigurationHelper>().TextResources;
            IoC.Get<IPopupManager>().ShowMessage(resources["offline_warning_title"], resources["offline_warning_message"], "");
        }

        /// <summary>
        /// Keeps Videos ordered from newest to oldest acquisition date and skips any Id already
        /// present. The insert index is the number of items acquired strictly later. With dates 10,
        /// 8, 5 and a new 7, the index is 2, so it lands between 8 and 5. With existing 10, 7, 5
        /// and a new 7, the index is 1, so an equal date goes before the existing one. When every
        /// item is later, the index equals Count and the video is appended. The order holds as long
        /// as Videos grows only through this method.
        /// </summary>
        void AddVideosToLocalStore(IEnumerable<VideoItem> videos)
        {
            foreach (var video in videos)
            {
                if (!Videos.Any(v => v.Id == video.Id))
                {
                    var index = Videos.Count(v => v.Video.AcquisitionDate > video.AcquisitionDate);
                    if (index >= Videos.Count)
                    {
                        Videos.Add(new VideoViewModel(video));
                    }
                    else
                    {
                        Videos.Insert(index, new VideoViewModel(video));
                    }
                }
            }
        }

        /// <summary>
        /// True when either the recorded videos or the online Videos collection has an entry; a
        /// null RecordedVideos counts as none.
        /// </summary>
        bool CheckIfUserHasVideos()
        {
            return recordedVideoManager.RecordedVideos?.Any() == true || Videos.Any();
        }

        /// <summary>
        /// Resets only texts and command; the retry button style is left as it was.
        /// </summary>
        void ClearPlaceHolderMessage()
        {
            PlaceHolderMessageTitle = null;
            PlaceHolderMessageContent = null;
            PlaceHolderRetryText = null;
            PlaceHolderRetryCommand = null;
        }

        /// <summary>
        /// Checks run in priority order. Without an API configuration the state is LoadingState,
        /// whatever the token. A null or empty token gives NotAuthenticatedState. Otherwise both
        /// IsUserAuthenticated and IsAuthenticationValid must hold for AuthenticatedState, and if
        /// either fails the state is AuthenticatedButExpiredState.
        /// </summary>
        UserAuthenticatedStates ComputeUserAuthenticatedState()
        {
            if (configurationManager.ApiConfiguration == null)
            {
                return UserAuthenticatedStates.LoadingState;
            }

            if (string.IsNullOrEmpty(userInfoManager.AuthenticationToken))
            {
                return UserAuthenticatedStates.NotAuthenticatedState;
            }

            return userInfoManager.IsUserAuthenticated && userInfoManager.IsAuthenticationValid
                ? UserAuthenticatedStates.AuthenticatedState
                : UserAuthenticatedStates.AuthenticatedButExpiredState;
        }

        /// <summary>
        /// The panel is hidden before resuming. CanDisplayLastPlayedVideo only becomes true through
        /// the LastPlayedVideo setter with a non-null video, so the panel that triggers this has a
        /// video to resume.
        /// </summary>
        void ContinuePlayback()
        {
            CanDisplayLastPlayedVideo = false;
            LastPlayedVideo.ContinuePlaybackCommand.Execute(null);
        }

        /// <summary>
        /// Clicks are ignored while offline. A user who is not authenticated or whose session
        /// expired gets the login window; AuthenticatedState and LoadingState both open the menu
        /// popup.
        /// </summary>
        void DoUserInfoClicked()
        {
            if (IsOffline)
            {
                return;
            }
            if (UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState || UserAuthenticated == UserAuthenticatedStates.AuthenticatedButExpiredState)
            {
                LoginCommand.Execute(null);
            }
            else
            {
                OpenMenuPopup();
            }
        }

        /// <summary>
        /// Runs at construction, on every retry from the configuration placeholder and after each
        /// sign-in. User info is loaded first, then the configuration. The update check runs in
        /// parallel. Records are loaded before RefreshMovies so the offline merge below can see
        /// them. The finally block recomputes the authentication state and redraws the placeholder
        /// even when a step throws, so the screen never stays on the loading state.
        /// </summary>
        async Task Initialize()
        {
            SetLoading(true);
            await userInfoManager.Initialize();
            try
            {
                await TryLoadRequiredConfigurationsAsync();

                // Not awaited, so the update download does not hold up the video list.
                TryUpdateApplication().NotAwaited();

                await recordedVideoManager.LoadRecords();
                await RefreshMovies();

                var userMovies = IoC.Get<IUserInfoManager>().UserVideos;
                // Adds only the recorded videos whose Id is in the user's saved video list.
                // Entries already fetched online are skipped by the Id check in
                // AddVideosToLocalStore.
                AddVideosToLocalStore(recordedVideoManager.RecordedVideos.Where(v => userMovies.Any(uv => uv.Id == v.Id)));
            }
            finally
            {
                SetLoading(false);
                RefreshUserAuthenticatedState();
                RefreshPlaceHolderStates();
            }
        }

        /// <summary>
        /// Does nothing when the user is not authenticated. While a download runs, Cancel must be
        /// set before the first await, because the event handler returns to the caller at that
        /// point. If the user confirms, the handler unsubscribes itself so the second Close is not
        /// intercepted again, tells the player to close, and closes the window. If the user
        /// declines, the window stays open. Without a download the close proceeds after the player
        /// is told to close.
        /// </summary>
        async void MainWindowClosing(object sender, ClosingEventArgs e)
        {
            if (UserAuthenticated != UserAuthenticatedStates.NotAuthenticatedState)
            {
                if (IoC.Get<IDownloadService>().IsDownloading)
                {
                    e.Cancel = true;
                    var canClose = await new MessageWindow(TextResources.Instance["exit_warning_title"], TextResources.Instance["exit_warning_message"], TextResources.Instance["exit_warning_confirm"], true, TextResources.Instance["labels_cancel"]).ShowAsync();
                    if (canClose)
                    {
                        Application.Current.MainWindow.Closing -= MainWindowClosing;
                        IoC.Get<IMessenger>().Send(new ClosePlayerMessage());
                        ((Window)sender).Close();
                    }
                }
                else
                {
                    IoC.Get<IMessenger>().Send(new ClosePlayerMessage());
                }
            }
        }

        void NavigateToPage(string pagePath)
        {
            NavigationService.Navigate(new Uri(pagePath, UriKind.Relative), null, null);
        }

        /// <summary>
        /// Navigates only when the navigation service could be resolved.
        /// </summary>
        void NavigateToPlaceHolderPage()
        {
            NavigationService?.Navigate(new Uri("/PlaceHolder/PlaceHolderPage", UriKind.Relative), null, null);
        }

        /// <summary>
        /// Per-user data is wiped before anything else, so the previous user's videos, playlists
        /// and resume panel never show for the new one. A signed-in user gets a full Initialize;
        /// otherwise only the placeholder is redrawn, which then offers the login.
        /// </summary>
        void OnAuthenticatedUserChangedMessage(AuthenticatedUserChangedMessage msg)
        {
            SetLoading(true);
            RefreshUserAuthenticatedState();

            Videos.Clear();
            Playlists?.Clear();
            LastPlayedVideo = null;
            HasUserVideos = false;
            SetLoading(false);
            if (msg.IsUserAuthenticated)
            {
                Initialize().NotAwaited();
            }
            else
            {
                RefreshPlaceHolderStates();
            }
        }

        void OnCloseContinuePlaybackPanelMessage(CloseContinuePlaybackPanelMessage msg = null)
        {
            CanDisplayLastPlayedVideo = false;
        }

        /// <summary>
        /// The count is posted to the UI dispatcher, so DownloadsCount and its change notification
        /// are raised from there. Every state except Completed and unlisted ones is counted: for
        /// Downloading, Failed and Completed the badge shows 2.
        /// </summary>
        void OnDownloadsChanged(object obj)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                DownloadsCount = IoC.Get<IRecordedVideosManager>().RecordedVideos.Count(v =>
                {
                    switch (v.State)
                    {
                        case DownloadState.Pending:
                        case DownloadState.Downloading:
                        case DownloadState.Queued:
                        case DownloadState.Failed:
                        case DownloadState.Paused:
                            return true;
                        case DownloadState.Completed:
                        default:
                            return false;
                    }
                });
            });
        }

        /// <summary>
        /// Stores the end position on the matching video in Videos; an Id that is not in the list
        /// is ignored after the player is hidden.
        /// </summary>
        void OnExitPlayerMessage(ExitPlayerMessage msg)
        {
            IsShowPlayer = false;

            var movie = Videos.FirstOrDefault(v => v.Id == msg.ContentId);
            if (movie != null)
            {
                movie.PlaybackTimeCode = msg.EndPlaybackPositionInSeconds;
            }
        }

        /// <summary>
        /// Regaining access triggers a film refresh; losing it only sets IsOffline.
        /// </summary>
        void OnInternetConnectivityChanged(InternetConnectivityChanged msg)
        {
            IsOffline = !networkConnectivity.HasInternetAccess;
            if (!IsOffline)
            {
                RefreshMovies().NotAwaited();
            }
        }

        /// <summary>
        /// The do-while shows the device-limit message at least once, then opens the device
        /// management page each time it is dismissed. It repeats until UserAuthenticated is
        /// AuthenticatedState, which RefreshMovies sets when a non-empty video list arrives;
        /// RefreshMovies also closes the popup at that point.
        /// </summary>
        async void OnTooMuchDevicesMessage(TooMuchDevicesMessage mess)
        {
            HasTooMuchDevices = true;
            TextResources resources = IoC.Get<ConfigurationHelper>().TextResources;
            do
            {
                await IoC.Get<IPopupManager>().ShowMessageAsync(resources["error_device_not_allowed_message"], string.Empty, resources["error_device_not_allowed_button"]);
                var hyperlink = new HyperlinkButtonWrapper();
                hyperlink.OpenURL(IoC.Get<IConfigurationManager>()?.ApiConfiguration?.DeviceManagementUrl);
            } while (UserAuthenticated != UserAuthenticatedStates.AuthenticatedState);
        }

        /// <summary>
        /// The loading flag brackets the refresh. Playlist rebuilding is started inside
        /// RefreshMovies without awaiting, so it may still run after the flag drops.
        /// </summary>
        async void OnUpdateListMessage(UpdateListMessage obj)
        {
            SetLoading(true);
            await RefreshMovies();
            SetLoading(false);
        }

        void OnVideoPlayMessage(VideoPlayMessage msg)
        {
            IsShowPlayer = true;
        }

        /// <summary>
        /// Without internet access only the offline popup is shown. The window shares this view
        /// model as its DataContext. Awaiting the Closed event, whether the user closed it or
        /// RefreshUserAuthenticatedState did, lets the field be cleared and the placeholder redrawn
        /// afterwards. TrySetResult ignores any repeated Closed.
        /// </summary>
        async void OpenLoginWindow()
        {
            if (!IoC.Get<INetworkConnectivity>().HasInternetAccess)
            {
                ShowOfflinePopup();
                return;
            }

            var tcs = new TaskCompletionSource<bool>();
            loginWindow = new LoginChildWindow
            {
                DataContext = this
            };
            loginWindow.Closed += (object sender, EventArgs args) => tcs.TrySetResult(true);
            loginWindow.Show();
            await tcs.Task;
            loginWindow = null;
            RefreshPlaceHolderStates();
        }

        void OpenMenuPopup()
        {
            MenuUserControl.OpenPopup(this);
        }

        /// <summary>
        /// Runs only for AuthenticatedState or AuthenticatedButExpiredState. The method waits for
        /// the first connectivity check before calling the service. The fetched list is merged into
        /// Videos and saved through the user manager. Any exception from the web calls is caught
        /// here, so playlists are still refreshed afterwards. Without internet access, the fetch is
        /// skipped and only the playlist step runs.
        /// </summary>
        async Task RefreshMovies()
        {
            if (UserAuthenticated != UserAuthenticatedStates.AuthenticatedButExpiredState && UserAuthenticated != UserAuthenticatedStates.AuthenticatedState)
            {
                return;
            }

            var hasInternet = await networkConnectivity.WaitFirstInternetCheck();

            if (hasInternet)
            {
                try
                {
                    var movies = await videoWebService.GetUserVideosAsync();
                    AddVideosToLocalStore(movies);
                    IoC.Get<IUserInfoManager>().SaveUserVideosCollection(movies);

                    // During a device-limit block an empty video list from the server is taken to
                    // mean the server is still refusing, so the method returns before the last-played
                    // and playlist steps. A non-empty list lifts the block and closes the device popup.
                    if (HasTooMuchDevices)
                    {
                        var isFirstLogin = !movies.Any();
                        if (!isFirstLogin)
                        {
                            UserAuthenticated = UserAuthenticatedStates.AuthenticatedState;
                            HasTooMuchDevices = false;

                            IoC.Get<IPopupManager>().CloseLastDisplayedPopup();
                        }
                        else
                        {
                            return;
                        }
                    }

                    // The resume panel is replaced only when the service returns a video; a null
                    // result keeps whatever was shown before.
                    var lastPlayedVideo = await videoWebService.GetLastPlayedVideo();

                    if (lastPlayedVideo != null)
                    {
                        LastPlayedVideo = new VideoViewModel(lastPlayedVideo);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Not awaited, so RefreshMovies can finish before the playlists are rebuilt;
            // GetPlaylistTask covers the first pass.
            RefreshPlaylists().NotAwaited();
        }

        /// <summary>
        /// For each recorded video, stores one OfflinePlaylistData per playlist that contains its
        /// Id and saves the video, so playlists can be rebuilt while offline. A video in playlists
        /// A and C gets two entries, and a video in none gets an empty array. A null list leaves
        /// the saved data untouched.
        /// </summary>
        void RefreshOfflinePlaylistData(IList<Playlist> playlistData)
        {
            if (playlistData == null)
            {
                return;
            }

            foreach (var video in recordedVideoManager.RecordedVideos)
            {
                video.OfflinePlaylistDatas = playlistData.Where(p => p.Videos != null && p.Videos.Any(v => v.Id == video.Id)).Select(p => new OfflinePlaylistData(p, video.Id)).ToArray();

                recordedVideoManager.SaveVideo(video);
            }
        }

        /// <summary>
        /// The first matching case wins: loading, then a missing configuration, then a signed-out
        /// user, then a user without videos, and finally the content view.
        /// AuthenticatedButExpiredState is not handled separately and falls through to the video
        /// checks.
        /// </summary>
        void RefreshPlaceHolderStates()
        {
            if (IsLoading)
            {
                PlaceHolderState = PlaceHolderStates.LoadingState;

                ClearPlaceHolderMessage();
            }
            else if (configurationManager.ApiConfiguration == null)
            {
                NavigateToPlaceHolderPage();
                PlaceHolderRetryButtonStyle = (Style)Application.Current.Resources["DarkActionButtonStyle"];

                // Both branches retry the same start (configuration, then records and films) and
                // differ only in the wording of the message.
                if (loadConfigurationResult == LoadConfigurationResult.Failed_InternetAccessError)
                {
                    PlaceHolderMessageTitle = configurationHelper.TextResources["firstlaunch_error_no_internet_title"];
                    PlaceHolderMessageContent = configurationHelper.TextResources["firstlaunch_error_no_internet_message"];

                    PlaceHolderRetryText = configurationHelper.TextResources["firstlaunch_error_retry_text"];
                    PlaceHolderRetryCommand = new RelayCommand(() => Initialize().NotAwaited());
                }
                else
                {
                    PlaceHolderMessageTitle = configurationHelper.TextResources["firstlaunch_error_title"];
                    PlaceHolderMessageContent = configurationHelper.TextResources["firstlaunch_error_message"];

                    PlaceHolderRetryText = configurationHelper.TextResources["firstlaunch_error_retry_text"];
                    PlaceHolderRetryCommand = new RelayCommand(() => Initialize().NotAwaited());
                }
                PlaceHolderState = PlaceHolderStates.MessageState;
            }
            else if (UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState)
            {
                NavigateToPlaceHolderPage();

                PlaceHolderRetryButtonStyle = (Style)Application.Current.Resources["ActionButtonStyle"];
                PlaceHolderMessageTitle = configurationHelper.TextResources["firstlaunch_error_not_connected_title"];
                PlaceHolderMessageContent = configurationHelper.TextResources["firstlaunch_error_not_connected_message"];

                PlaceHolderRetryText = configurationHelper.TextResources["firstlaunch_error_not_connected_action_text"];
                PlaceHolderRetryCommand = LoginCommand;
                PlaceHolderState = PlaceHolderStates.MessageState;
            }
            else if (!CheckIfUserHasVideos())
            {
                NavigateToPlaceHolderPage();

                PlaceHolderRetryButtonStyle = (Style)Application.Current.Resources["ActionButtonStyle"];
                PlaceHolderMessageTitle = configurationHelper.TextResources["empty_movie_list_title"];
                PlaceHolderMessageContent = configurationHelper.TextResources["empty_movie_list_message"];

                PlaceHolderRetryText = configurationHelper.TextResources["empty_movie_list_link_text"];
                PlaceHolderRetryCommand = new RelayCommand(() => new HyperlinkButtonWrapper().OpenURL(configurationManager.ApiConfiguration.WebsiteUrl));
                PlaceHolderState = PlaceHolderStates.MessageState;
            }
            else
            {
                HasUserVideos = true;

                PlaceHolderState = PlaceHolderStates.NoMessageState;

                ClearPlaceHolderMessage();

                // Switches to the video page only when the placeholder page is current, so other
                // pages the user is on are kept.
                if (NavigationService?.CurrentUri.ToString() == "/PlaceHolder/PlaceHolderPage")
                {
                    CurrentPage = NavigationPage.MyVideos;
                }
            }
        }

        /// <summary>
        /// When playlist filters are disabled, the sync task is completed at once and nothing is
        /// loaded. For a user who is neither authenticated nor expired, the method returns without
        /// touching Playlists or completing the task.
        /// </summary>
        async Task RefreshPlaylists()
        {
            if (!configurationManager.ApiConfiguration.EnablePlaylistFilters)
            {
                playlistSyncTcs.TrySetResult(true);
                return;
            }

            if (UserAuthenticated == UserAuthenticatedStates.AuthenticatedButExpiredState || UserAuthenticated == UserAuthenticatedStates.AuthenticatedState)
            {
                Playlists.Clear();
                if (await networkConnectivity.WaitFirstInternetCheck())
                {
                    var response = await videoWebService.GetUserPlaylistsAsync();

                    // Playlists without a video list are dropped before the offline data is
                    // written and view models are built.
                    UserPlaylists = response.Where(p => p.Videos != null).ToList();
                    RefreshOfflinePlaylistData(UserPlaylists);

                    foreach (var playlist in UserPlaylists.Select(p => new PlaylistViewModel(p.Id, p.Name, p.Videos.Select(v => new VideoViewModel(v, p)))))
                    {
                        Playlists.Add(playlist);
                    }
                }

                // Adds the playlists known only from offline data on videos in Videos, grouped by
                // their OfflinePlaylistData so that entries comparing equal form one playlist. A
                // group is skipped when Playlists already holds its Id, so online data wins. When
                // there is no internet, Playlists holds only these, marked by the true argument.
                foreach (var opg in Videos.Where(v => v.Video.OfflinePlaylistDatas != null).SelectMany(v => v.Video.OfflinePlaylistDatas, (v, opd) => new { v, opd }).GroupBy(a => a.opd, a => a.v).Where(g => Playlists.All(p => p.Id != g.Key.Id)))
                {
                    Playlists.Add(new PlaylistViewModel(opg.Key.Id, opg.Key.Name, opg, true));
                }

                // The playlists page is offered only when at least one online or offline playlist
                // exists.
                CanDisplayPlaylistsPage = Playlists?.Count > 0;

                playlistSyncTcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// Any state other than NotAuthenticatedState closes an open login window, including
        /// LoadingState and expired sessions. A signed-out state hides the resume panel.
        /// </summary>
        void RefreshUserAuthenticatedState()
        {
            UserAuthenticated = ComputeUserAuthenticatedState();
            if (UserAuthenticated != UserAuthenticatedStates.NotAuthenticatedState)
            {
                if (loginWindow != null)
                {
                    loginWindow.Close();
                    loginWindow = null;
                }
            }
            else
            {
                CanDisplayLastPlayedVideo = false;
            }
        }

        /// <summary>
        /// A call made while a load is running returns at once without waiting for it. The
        /// configuration load is wrapped in the loading and configuration flags. Any exception
        /// still propagates to Initialize after the finally block has run.
        /// </summary>
        async Task TryLoadRequiredConfigurationsAsync()
        {
            if (IsLoadingConfiguration)
            {
                return;
            }
            SetLoading(true);
            IsLoadingConfiguration = true;

            try
            {
                loadConfigurationResult = await configurationManager.LoadRemoteConfiguration();
            }
            finally
            {
                // The auth state is recomputed first because it depends on whether a configuration
                // now exists, and the placeholder redrawn below reads it.
                RefreshUserAuthenticatedState();
                SetLoading(false);
                IsLoadingConfiguration = false;
            }
        }

        /// <summary>
        /// The check is skipped without an XapUri. When an update has been downloaded, the user is
        /// told and the main window is closed; that close raises MainWindowClosing, which can still
        /// ask about running downloads.
        /// </summary>
        async Task TryUpdateApplication()
        {
            var needUpdate = configurationManager?.ApiConfiguration?.XapUri != null && await UpdateModule.CheckUpdateAndDownload(configurationManager.ApiConfiguration.XapUri);
            if (needUpdate)
            {
                await new MessageWindow(TextResources.Instance["update_title"], TextResources.Instance["update_message"], TextResources.Instance["labels_ok"], false, string.Empty).ShowAsync();
                Application.Current.MainWindow.Close();
            }
        }

        /// <summary>
        /// Values handled by the CurrentPage setter; PlaceHolder is the only one that triggers no
        /// navigation.
        /// </summary>
        public enum NavigationPage
        {
            PlaceHolder,
            MyVideos,
            MyPlaylists,
            MyDownloads
        }

        #endregion
    }
}
