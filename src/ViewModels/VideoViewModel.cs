/*
 * Wraps one VideoItem for data binding. The constructor copies and formats the item's title,
 * genres, countries, duration and pitch, starts the license availability calculation, derives the
 * playback progression, and then reads the item's recorded-download entry. Lazily created commands
 * send user actions to Play, Download, Delete, PauseDownload and ResumeDownload, which get their
 * services through IoC and either send a VideoPlayMessage or change the recorded videos. The
 * nested Listener forwards download progress and state messages back into DownloadProgress and
 * DownloadState, whose setters also notify dependent flags such as IsStreamingEnabled. Dispose, or
 * the finalizer, disposes that listener.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Messaging;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.DALROVIO;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Silverlight_renroto.ViewModels
{
  public class VideoViewModel : ViewModelBase, IDisposable
  {
    #region Enumeration    

    /// <summary>
    /// License buckets chosen by GetLicenseTimeState: Infinite when more than 365 days remain,
    /// Normal above RemainingTimeThreshold or with no value, TwoDays above
    /// CriticalRemainingTimeThreshold, LastDay otherwise.
    /// </summary>
    public enum Availabilities
    {
      Normal,
      TwoDays,
      LastDay,
      Infinite
    }

    #endregion Enumeration    

    #region Constructors

    /// <summary>
    /// Resume point in seconds, taken from the first version with a positive Timecode. It raises no
    /// change notification.
    /// </summary>
    public int PlaybackTimeCode
    {
      get;
      set;
    }

    /// <summary>
    /// Set only by the playlist constructor and forwarded in VideoPlayMessage; null otherwise.
    /// </summary>
    public int? PlaylistId
    {
      get;
      set;
    }

    /// <summary>
    /// Initializes a new instance of the VideoViewModel class.
    /// </summary>
    public VideoViewModel()
    {
    }

    /// <summary>
    /// Initializes a new instance of the VideoViewModel class.
    /// </summary>
    public VideoViewModel(VideoItem video)
    {
      // With a null video every display property keeps its default value.
      if (video != null)
      {
        this.Title = video.Title;
        this.Category = BuildCategory(video);
        // A single Country wins; otherwise Countries are joined with ", ", giving an empty string
        // when both are null.
        this.Country = video.Country ?? string.Join(", ", video.Countries ?? new string[] { });
        this.Duration = ConvertDurationToString(video.Duration);
        // Newlines are removed before the run of spaces is collapsed; a null Pitch leaves
        // Description null.
        this.Description = video.Pitch?.Replace("\n", string.Empty)?.ReplaceFromPattern(" {2,}", " ");
        // Versions is never null past this point, so IsStreamingEnabled can index [0] once
        // FirstOrDefault finds an element.
        this.Versions = video.Versions ?? new VideoVersion[] { };
        this.Quality = video.Quality;
        // The call is async void, so Availability, License, IsEST and DisplayAvailability may be
        // set after the constructor has returned.
        this.ComputeLicenseTime(video);
        // Video must be assigned before ComputePlaybackProgression, which reads Video.Duration.
        this.Video = video;
        this.ComputePlaybackProgression();
      }
      this.messageListener = new Listener(this);
      // This runs even when video is null.
      this.SetVideoDownloadStateAndProgress();
    }

    /// <summary>
    /// Initializes a new instance of the VideoViewModel class.
    /// </summary>
    public VideoViewModel(VideoItem video, Playlist playlist) :
      this(video)
    {
      // Throws if playlist is null, because Id is read directly.
      this.PlaylistId = playlist.Id;
    }

    #endregion Constructors

    #region Fields

    private string availability;
    private string category;
    private RelayCommand continuePlaybackCommand;
    private string country;
    private RelayCommand deleteCommand;
    private string description;
    private bool displayAvailability;
    private RelayCommand downloadCommand;
    private double downloadProgress;
    private DownloadState downloadState;
    private string duration;
    private string license;
    /// <summary>
    /// Nulled in Dispose, so a second Dispose or the finalizer does nothing more.
    /// </summary>
    private Listener messageListener;
    private RelayCommand pauseDownloadCommand;
    private double playbackProgression;
    private RelayCommand playCommand;
    private VideoQuality quality;
    private RelayCommand resumeDownloadCommand;
    private string title;
    private VideoVersion[] versions;
    private VideoItem videoItem;

    #endregion Fields

    #region Properties

    public string Availability
    {
      get { return this.availability; }
      set
      {
        this.availability = value;
        RaisePropertyChanged("Availability");
      }
    }

    public string Category
    {
      get { return this.category; }
      set
      {
        this.category = value;
        this.RaisePropertyChanged("Category");
      }
    }

    public RelayCommand ContinuePlaybackCommand
    {
      get
      {
        return this.continuePlaybackCommand
            ?? (this.continuePlaybackCommand = new RelayCommand(this.ContinuePlayback));
      }
    }

    public string Country
    {
      get { return this.country; }
      set
      {
        this.country = value;
        this.RaisePropertyChanged("Country");
      }
    }

    public RelayCommand DeleteCommand
    {
      get { return this.deleteCommand ?? (this.deleteCommand = new RelayCommand(this.Delete)); }
    }

    public string Description
    {
      get { return this.description; }
      set
      {
        this.description = value;
        this.RaisePropertyChanged("Description");
      }
    }

    public bool DisplayAvailability
    {
      get { return this.displayAvailability; }
      set
      {
        this.displayAvailability = value;
        this.RaisePropertyChanged("DisplayAvailability");
      }
    }

    /// <summary>
    /// Permet de savoir si le contenu est visualisable en streaming.
    /// </summary>
    public bool IsStreamingEnabled
    {
      // True when there is no version data, when the first version's PlayRights include STREAMING,
      // or when the video is downloaded. For example, download-only rights give false while
      // DOWNLOADING and true once DOWNLOADED.
      get { return this.Versions?.FirstOrDefault() == null || (this.Versions[0].PlayRights & Consumption.STREAMING) != 0 || this.DownloadState == DownloadState.DOWNLOADED; }
    }

    /// <summary>
    /// Permet de savoir si le contenu est téléchargeable.
    /// </summary>
    public bool IsDownloadEnabled
    {
      // Only the first version's rights are consulted; no versions means downloading is allowed.
      get { return this.Versions?.FirstOrDefault() == null || (this.Versions[0].PlayRights & Consumption.DOWNLOAD) != 0; }
    }

    public RelayCommand DownloadCommand
    {
      get { return this.downloadCommand ?? (this.downloadCommand = new RelayCommand(this.Download)); }
    }

    public double DownloadProgress
    {
      get { return this.downloadProgress; }
      set
      {
        this.downloadProgress = value;
        this.RaisePropertyChanged("DownloadProgress");
      }
    }

    public DownloadState DownloadState
    {
      get { return this.downloadState; }
      set
      {
        this.downloadState = value;
        this.RaisePropertyChanged("DownloadState");
        // IsStreamingEnabled depends on the download state, so bindings must re-read it.
        this.RaisePropertyChanged("IsStreamingEnabled");
      }
    }

    public string Duration
    {
      get { return this.duration; }
      set
      {
        this.duration = value;
        this.RaisePropertyChanged("Duration");
      }
    }

    public string Id
    {
      get { return this.videoItem?.Id; }
    }

    public bool IsEST
    {
      get;
      set;
    }

    public string License
    {
      get { return this.license; }
      set
      {
        this.license = value;
        this.RaisePropertyChanged("License");
      }
    }

    public RelayCommand PauseDownloadCommand
    {
      get
      {
        return this.pauseDownloadCommand
            ?? (this.pauseDownloadCommand = new RelayCommand(this.PauseDownload));
      }
    }

    public double PlaybackProgression
    {
      get { return this.playbackProgression; }
      set
      {
        this.playbackProgression = value;
        this.RaisePropertyChanged("PlaybackProgression");
      }
    }

    public RelayCommand PlayCommand
    {
      // Passes false so Play may offer to continue; ContinuePlaybackCommand passes true and
      // resumes directly.
      get { return this.playCommand ?? (this.playCommand = new RelayCommand(() => this.Play(false))); }
    }

    public ImageSource Poster
    {
      get
      {
        // Evaluated on every read and never cached; each read does file and service lookups.
        if (this.Video == null)
          return null;
        IRecordedVideosManager recVideosManager = IoC.Get<IRecordedVideosManager>();
        string imageFilePath = recVideosManager.GetImageFilePath(this.Video);
        // The local thumbnail is used only when the file exists and the download service reports
        // the thumbnail key (video Id plus ThumbnailSuffix) as DOWNLOADED; otherwise the image
        // comes from PosterUrl.
        return File.Exists(imageFilePath) && IoC.Get<IDownloadService>().GetDownloadState(this.Video.Id + recVideosManager.ThumbnailSuffix, this.Video.PosterUrl) == DownloadState.DOWNLOADED ?
            IoC.Get<StorageManager>().OpenFileAndGet(imageFilePath, FileMode.Open, FileAccess.Read, (file) =>
           {
             // The file is copied into a MemoryStream, so the image is built from memory and not
             // from the file stream.
             byte[] bytes = new byte[file.Length];
             file.Read(bytes, 0, bytes.Length);
             BitmapImage image = new BitmapImage();
             image.SetSource(new MemoryStream(bytes));
             return image;
           }) : new BitmapImage(this.Video.PosterUrl);
      }
    }

    public VideoQuality Quality
    {
      get { return this.quality; }
      set
      {
        this.quality = value;
        this.RaisePropertyChanged("Quality");
      }
    }

    public RelayCommand ResumeDownloadCommand
    {
      get
      {
        return this.resumeDownloadCommand
            ?? (this.resumeDownloadCommand = new RelayCommand(this.ResumeDownload));
      }
    }

    public string Title
    {
      get { return this.title; }
      set
      {
        this.title = value;
        this.RaisePropertyChanged("Title");
      }
    }

    public VideoVersion[] Versions
    {
      get { return this.versions; }
      set
      {
        this.versions = value;
        this.RaisePropertyChanged("Versions");
        this.RaisePropertyChanged("IsDownloadEnabled");
        this.RaisePropertyChanged("IsStreamingEnabled");
      }
    }

    public VideoItem Video
    {
      get { return this.videoItem; }
      set
      {
        this.videoItem = value;
        this.RaisePropertyChanged("Video");
      }
    }

    #endregion Properties

    #region Methods

    public void Dispose()
    {
      this.Dispose(true);
    }

    /// <summary>
    /// Offline, playback needs a local download: a state other than NOT_AVAILABLE and progress
    /// above zero. For example, offline with PAUSED at 40 goes on to the parental check.
    /// </summary>
    internal async void Play(bool continuePlayback)
    {
      bool hasInternetAccess = IoC.Get<INetworkConnectivity>().HasInternetAccess;
      if (!hasInternetAccess && (this.DownloadState == DownloadState.NOT_AVAILABLE || this.DownloadProgress <= 0))
      {
        RootViewModel.Instance.ShowOfflinePopup();
        return;
      }

      IPopupManager popupManager = IoC.Get<IPopupManager>();

      // A false result from the parental code dialog cancels playback.
      if (!await popupManager.ShowDialogParentalCodeIfNeededAsync())
      {
        return;
      }

      // Show popup Your license will expire only for first playback.
      bool showConsumeLicencePopup = !continuePlayback && !IoC.Get<IUserInfoManager>().HasPlayedVideo(this.Id) && !this.IsEST && IoC.Get<IConfigurationManager>().ApiConfiguration.DisplayPlaybackLicenseWarning;

      // Ask popup continue playback.
      bool continuePlay = !continuePlayback && this.PlaybackTimeCode > 0 && (hasInternetAccess || this.DownloadState == DownloadState.DOWNLOADED);
      // When continuePlayback is true the stored time code is used with no prompt.
      int playbackTimeCode = continuePlayback ? this.PlaybackTimeCode : 0;
      if (continuePlay)
      {
        // Declining the prompt restarts at 0. Because of the else-if, the license warning is not
        // shown when this prompt appears.
        playbackTimeCode = await popupManager.ShowContinuePlaybackPopupAsync() ? this.PlaybackTimeCode : 0;
      }
      else if (showConsumeLicencePopup && !await popupManager.ShowConsumeLicencePopupAsync())
      {
        return;
      }
      // Playback itself is left to whoever receives this message.
      IoC.Get<IMessenger>().Send(new VideoPlayMessage(this.Video, this.PlaylistId, playbackTimeCode));
    }

    #region Converters

    /// <summary>
    /// Input is in minutes: 95 gives "1h35" and 45 gives "45 min"; null gives an empty string.
    /// </summary>
    private static string ConvertDurationToString(double? doubleDuration)
    {
      if (!doubleDuration.HasValue)
        return string.Empty;
      TimeSpan duration = TimeSpan.FromMinutes(doubleDuration.Value);
      return duration.Hours <= 0 ?
          string.Format("{0} min", duration.Minutes).Trim()
          : string.Format("{0:0}h{1:00}", duration.Hours, duration.Minutes).Trim();
    }

    /// <summary>
    /// Normal shows the end date and time, with "HH\\hmm" giving a form such as 14h05. TwoDays and
    /// LastDay show the time remaining instead.
    /// </summary>
    private static string ConvertLicenseTimeToString(double? seconds, DateTime endAvailability, Availabilities contentAvailability)
    {
      if (seconds == null || contentAvailability == Availabilities.Infinite)
        return string.Empty;
      if (contentAvailability == Availabilities.Normal)
        return string.Format(TextResources.Instance["labels_expire"], endAvailability.ToString("dd/MM/yyyy"), endAvailability.ToString("HH\\hmm"));
      TimeSpan time = TimeSpan.FromSeconds(seconds.Value);
      // 5 hours picks the critical label with 5, and 40 minutes picks the less-than-an-hour label.
      // 30 hours has Days 1, so labels_remaining gets 24 and the extra hours are dropped.
      return time.Days < 1 ?
          time.Hours > 0 ?
              string.Format(TextResources.Instance["labels_remaining_critical"], time.Hours)
              : TextResources.Instance["labels_remaining_less_than_hour"]
          : string.Format(TextResources.Instance["labels_remaining"], time.Days * 24);
    }

    /// <summary>
    /// The checks run in order, so Infinite wins first. A null value fails the first comparison and
    /// lands in Normal. A negative (expired) value falls through to LastDay.
    /// </summary>
    private static Availabilities GetLicenseTimeState(double? timeRemainingInSeconds)
    {
      Availabilities state = Availabilities.LastDay;
      IConfigurationManager configuration = IoC.Get<IConfigurationManager>();
      if (timeRemainingInSeconds > TimeSpan.FromDays(365).TotalSeconds)
        state = Availabilities.Infinite;
      else if (!timeRemainingInSeconds.HasValue || timeRemainingInSeconds > configuration.ApiConfiguration.RemainingTimeThreshold)
        state = Availabilities.Normal;
      else if (timeRemainingInSeconds > configuration.ApiConfiguration.CriticalRemainingTimeThreshold)
        state = Availabilities.TwoDays;
      return state;
    }

    #endregion Converters

    #region Initialization

    private void SetVideoDownloadStateAndProgress()
    {
      // The other constructor given a null video still reaches this call with Video unset; no
      // record matches it then.
      VideoItem recordedVideo = IoC.Get<IRecordedVideosManager>().RecordedVideos.FirstOrDefault(v => v.Id == this.Video?.Id);
      this.DownloadState = recordedVideo?.State ?? DownloadState.NOT_AVAILABLE;
      this.DownloadProgress = recordedVideo?.ProgressValue ?? 0;
    }

    private string BuildCategory(VideoItem videoItem)
    {
      string category = string.Empty;
      string[] genres = videoItem?.Genres?.Select(g => g.Label).ToArray();
      if (genres != null && genres.Length > 0)
      {
        category = string.Join(", ", genres);
      }
      return category;
    }

    /// <summary>
    /// With a KID, the latest expiry is used only when every license has one; otherwise the end
    /// stays at DateTime.MaxValue, which maps to Infinite and marks the video as EST.
    /// </summary>
    private async void ComputeLicenseTime(VideoItem video)
    {
      // Compute license time
      DateTime endLicenseTime = DateTime.MaxValue;
      if (video.KID != null)
      {
        MediaLicense[] licenses = await IoC.Get<ILicensesManager>().CheckLicense((Guid)video.KID);
        if (licenses != null && licenses.Any() && licenses.All(l => l.ExpirationDate != null))
        {
          endLicenseTime = licenses.Max(l => (DateTimeOffset)l.ExpirationDate).DateTime;
        }
      }
      else
      {
        // A missing ExpirationDate becomes default(DateTime), so the remaining time is hugely
        // negative. That gives LastDay, with the less-than-an-hour label because Hours is not
        // positive.
        endLicenseTime = video.ExpirationDate.GetValueOrDefault();
      }
      double licenseRemainingTimeInSeconds = (endLicenseTime - DateTime.Now).TotalSeconds;
      Availabilities availability = GetLicenseTimeState(licenseRemainingTimeInSeconds);
      this.Availability = availability.ToString();
      this.IsEST = availability == Availabilities.Infinite;
      this.License = ConvertLicenseTimeToString(licenseRemainingTimeInSeconds, endLicenseTime, availability);
      // Hidden for EST. In the Normal state it shows only when the configuration enables expiry
      // dates; other states always show it.
      this.DisplayAvailability = !this.IsEST && (availability != Availabilities.Normal || IoC.Get<IConfigurationManager>().ApiConfiguration.DisplayExpirationDate);
    }

    private void ComputePlaybackProgression()
    {
      double progression = 0.0;
      if (this.Video?.Duration != null && this.Versions != null)
      {
        // Only the first version with a positive time code counts. With 1800 s against a 90-minute
        // duration (5400 s), progression is 0.333.
        VideoVersion version = this.Versions.FirstOrDefault(v => v.Timecode > 0);
        if (version != null)
        {
          this.PlaybackTimeCode = (int)version.Timecode;
          progression = this.PlaybackTimeCode / TimeSpan.FromMinutes((double)this.Video.Duration).TotalSeconds;
        }
      }
      this.PlaybackProgression = progression;
    }

    #endregion Initialization

    private void ContinuePlayback()
    {
      this.Play(true);
    }

    /// <summary>
    /// Deleting needs an existing download entry and the user's confirmation. The item is reset
    /// before the record is removed, and re-reading then yields NOT_AVAILABLE.
    /// </summary>
    private async void Delete()
    {
      if (this.Video == null)
        return;
      TextResources textResources = IoC.Get<ConfigurationHelper>().TextResources;
      if (this.DownloadState != DownloadState.NOT_AVAILABLE &&
          await IoC.Get<IPopupManager>().ShowDialogMessageAsync(textResources["confirm_delete_title"],
                                                                      textResources["confirm_delete_message"]))
      {
        this.Video.State = DownloadState.NOT_AVAILABLE;
        this.Video.ProgressValue = 0;
        IoC.Get<IRecordedVideosManager>().RemoveRecord(this.Video);
        this.SetVideoDownloadStateAndProgress();
      }
    }

    #region Dispose

    ~VideoViewModel()
    {
      // Still disposes the listener, because Dispose only skips SuppressFinalize when isDisposing
      // is false.
      this.Dispose(false);
    }

    /// <summary>
    /// True means an explicit call, which makes the finalizer unnecessary. The listener is released
    /// on both paths.
    /// </summary>
    private void Dispose(bool isDisposing)
    {
      if (isDisposing)
        GC.SuppressFinalize(this);
      if (this.messageListener != null)
      {
        this.messageListener.Dispose();
        this.messageListener = null;
      }
    }

    #endregion Dispose

    /// <summary>
    /// Starts only from NOT_AVAILABLE. DownloadState is not set here; it changes later through
    /// DownloadStateChangedMessage.
    /// </summary>
    private void Download()
    {
      if (this.DownloadState != DownloadState.NOT_AVAILABLE)
        return;
      if (!IoC.Get<INetworkConnectivity>().HasInternetAccess)
      {
        RootViewModel.Instance.ShowOfflinePopup();
        return;
      }
      // The default subtitle comes from the first version that has a streaming URI.
      this.Video.SingleDefaultSubtitle = this.Video.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.DefaultSubtitleLang;
      if (RootViewModel.Instance.UserPlaylists != null)
      {
        // Stores one OfflinePlaylistData for each user playlist containing this video, so playlist
        // membership is recorded alongside the download.
        this.Video.OfflinePlaylistDatas = RootViewModel.Instance.UserPlaylists
            .Where(p => p.Videos != null && p.Videos.Any(v => v.Id == this.Video.Id))
            .Select(p => new OfflinePlaylistData(p, this.Video.Id)).ToArray();
      }
      IoC.Get<IRecordedVideosManager>().AddRecord(this.Video);
      IoC.Get<ITrackingWebService>().TraceDownloadActionAsync(this.Id);
    }

    private void OnDownloadStateChangedMessage(DownloadStateChangedMessage mess)
    {
      // The id must match. When versions exist, mess.DownloadUri must also equal one version's
      // StreamingUri. Null Versions gives null, which is not true, so the message is accepted.
      if (this.Video == null || this.Video.Id != mess.Id || this.Video.Versions?.All(v => v.StreamingUri != mess.DownloadUri) == true)
        return;
      // Command availability is refreshed even for a transition that is ignored below.
      this.DownloadCommand.RaiseCanExecuteChanged();
      this.DeleteCommand.RaiseCanExecuteChanged();

      //ignore DOWNLOADED->PAUSED
      if (this.DownloadState == DownloadState.DOWNLOADED && mess.State == DownloadState.PAUSED)
        return;

      this.DownloadState = mess.State;
    }

    /// <summary>
    /// Only the id is matched here, unlike the state handler.
    /// </summary>
    private void OnProgressChangedMessage(DownloadProgressChangedMessage mess)
    {
      if (this.Video == null || this.Video.Id != mess.Id)
        return;
      this.DownloadProgress = mess.ProgressValue;
    }

    /// <summary>
    /// Shows PAUSING at once; the final state arrives later by message. The first version's URI
    /// serves as the download key.
    /// </summary>
    private void PauseDownload()
    {
      if (this.Video == null)
        return;
      IoC.Get<IDownloadService>().PauseDownload(this.videoItem.Id, this.Video.Versions?.FirstOrDefault()?.StreamingUri);
      this.DownloadState = DownloadState.PAUSING;
    }

    /// <summary>
    /// Video must be non-null, since it is dereferenced. The state is not changed here and waits
    /// for the state message.
    /// </summary>
    private void ResumeDownload()
    {
      if (!IoC.Get<INetworkConnectivity>().HasInternetAccess)
      {
        RootViewModel.Instance.ShowOfflinePopup();
        return;
      }
      IoC.Get<IDownloadService>().ResumeDownload(this.Video.Id, this.Video.Versions?.FirstOrDefault()?.StreamingUri);
    }

    #endregion Methods

    #region Inner classes

    /// <summary>
    /// Registers for progress and state messages and passes each one to the owning view model
    /// through HandleMessage. It is disposed by the view model's Dispose.
    /// </summary>
    private class Listener : MessageListenerBase<VideoViewModel>
    {
      #region Constructors

      public Listener(VideoViewModel target) : base(target)
      {
        this.Messenger.Register<DownloadProgressChangedMessage>(this,
                                                                (mess) =>
                                                                    this.HandleMessage(o => o.OnProgressChangedMessage(mess)));
        this.Messenger.Register<DownloadStateChangedMessage>(this,
                                                             (mess) =>
                                                                 this.HandleMessage(o => o.OnDownloadStateChangedMessage(mess)));
      }

      #endregion Constructors
    }

    #endregion Inner classes
  }
}
