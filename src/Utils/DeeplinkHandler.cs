/*
 * Turns deep-link text picked up by a folder-polling checker into app navigation, playback,
 * downloads and list refreshes. Initialize reads the configured protocol and folder and starts an
 * InputParameterChecker that polls every two seconds. The checker's detection event passes the
 * text to ApplyDeepLinks, which handles it one line at a time. For each line it strips the scheme,
 * splits out the action, launch type and content id, and applies any token from the query to the
 * user info manager. It then dispatches on the action. Both static fields are set only in
 * Initialize, so no link is handled until it has run with a configuration available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.ViewModels;
using TELRENO.Common;

namespace Silverlight_renroto.Utils
{
	public static class DeeplinkHandler
	{
		#region enums

		public enum DeeplinkActions
		{
			Unknown,
			MyMovies,
			MyPlaylists,
			Play,
			Start,
			Download,
			Refresh,
		}

		public enum LaunchType
		{
			Unknown,
			Movie,
			Playlist,
			In,
			Out
		}

		#endregion

		#region private members

		private const string EmailQueryKey = "email";

		private const uint InputParameterCheckerTimerSeconds = 2;

		private const string TokenQueryKey = "token";

		private static string appScheme;

		private static InputParameterChecker inputParameterChecker;

		#endregion

		#region public properties

		public static bool AuthenticationInProgress { get; set; }

		#endregion

		#region public methods

		public static void Initialize()
		{
			IConfiguration configuration = IoC.Get<IConfiguration>();

			if (configuration != null)
			{
				appScheme = string.Format("{0}://", configuration.AppProtocol);
				inputParameterChecker = new InputParameterChecker(configuration.AppFolder, TimeSpan.FromSeconds(InputParameterCheckerTimerSeconds));
				// Subscribing before Start attaches the handler before the first poll can raise
				// the event.
				inputParameterChecker.InputParameterDetected += InputParameterCheckerInputParameterDetected;
				inputParameterChecker.Start();
			}

		}

		#endregion

		#region private methods


		/// <summary>
		/// Lines are handled in order, each awaited before the next. A "return" inside the switch
		/// abandons all remaining lines, and the failed-authentication "break" also leaves the
		/// loop. Because the method is async void, exceptions are not observed by the caller.
		/// </summary>
		private async static void ApplyDeepLinks(string deepLinks)
		{
			using (var sr = new StringReader(deepLinks))
			{

				string s;

				while ((s = sr.ReadLine()) != null)
				{

					string content = s.Replace(appScheme, string.Empty);
					content = content.Trim(new[] { ' ', '/' });
					if (string.IsNullOrEmpty(content)) continue;

					string queryStr;
					DeeplinkActions action;
					LaunchType launchType;
					string contentId;
					ExtractParams(content, out action, out launchType, out contentId, out queryStr);

                    var queryDic = HandleQueryString(content);
                    // The token is applied before the authentication check, so a link that carries
                    // a token can authenticate the user for itself and for later lines.
                    await SetUserInfo(queryDic);

					if (!IoC.Get<IUserInfoManager>().IsUserAuthenticated)
					{
						HandleDeeplinkErrors("=>>>>> Error: no token");
						break;
					}

					switch (action)
					{
						case DeeplinkActions.MyMovies:
							// If too many devices are registered, the whole batch stops here, not
							// just this line.
							if (RootViewModel.Instance.HasTooMuchDevices) return;
							await RootViewModel.Instance.InitTask;
							Messenger.Default.Send(new ClosePlayerMessage());
							RootViewModel.Instance.CurrentPage = RootViewModel.NavigationPage.MyVideos;
							break;
						case DeeplinkActions.MyPlaylists:
							// A null playlist task also stops the batch, because there would be
							// nothing to await.
							if (RootViewModel.Instance.HasTooMuchDevices || RootViewModel.Instance.GetPlaylistTask == null) return;
							await RootViewModel.Instance.GetPlaylistTask;
							Messenger.Default.Send(new ClosePlayerMessage());
							RootViewModel.Instance.CurrentPage = RootViewModel.NavigationPage.MyPlaylists;
							break;
						case DeeplinkActions.Play:
							if (RootViewModel.Instance.HasTooMuchDevices) return;

							string forceresumeString = "";
							queryDic.TryGetValue("forceresume", out forceresumeString);
							// Only a "forceresume" value equal to "true", in any case, forces
							// resume; a missing key leaves the string null, which gives false.
							bool forceResume = forceresumeString?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

							await RootViewModel.Instance.InitTask;
							HandlePlayAction(launchType, contentId, forceResume);
							break;
					    case DeeplinkActions.Download:
					        if(RootViewModel.Instance.HasTooMuchDevices) return;
					        await RootViewModel.Instance.InitTask;
					        HandleDownloadAction(launchType, contentId);
					        break;
                        case DeeplinkActions.Refresh:
                            Messenger.Default.Send(new UpdateListMessage());
				            break;
					}
				}
			}
		}


		/// <summary>
		/// "play/movie/42?forceresume=true" yields Play, Movie, "42" and "forceresume=true". A
		/// failed Enum.TryParse leaves the zero member, Unknown. A "start" action skips the launch
		/// type and id entirely.
		/// </summary>
		private static void ExtractParams(string actionParams, out DeeplinkActions deeplinkAction, out LaunchType launchType, out string contentId, out string queryString)
		{
			launchType = LaunchType.Unknown;
			contentId = string.Empty;
			queryString = string.Empty;

			deeplinkAction = DeeplinkActions.Unknown;

			string[] queryStrings = actionParams.Split(new[] { '?' });

			if (!queryStrings.Any()) return;

			string[] firstPart = queryStrings[0].Split(new[] { '/' });

			if (!firstPart.Any())
			{
				HandleDeeplinkErrors("=>>>>> Error: empty params");
				return;
			}

			Enum.TryParse(firstPart[0], true, out deeplinkAction);

			if (deeplinkAction != DeeplinkActions.Start)
			{
				Enum.TryParse(firstPart.Skip(1).FirstOrDefault(), true, out launchType);
				// With an unrecognised launch type, contentId and queryString keep their empty
				// defaults.
				if (launchType == LaunchType.Unknown) return;

				contentId = firstPart.Skip(2).FirstOrDefault();
			}

			// Without a '?', this is the whole path, not an empty string.
			queryString = queryStrings.LastOrDefault();

		}

		private async static Task<Playlist> GetPlaylist(string playlistId)
		{
			try
			{
				var service = IoC.Get<IVideoWebService>();
				IList<Playlist> playlists = await service.GetUserPlaylistsAsync();
				// Playlists are matched by comparing the id's string form with the requested id.
				return playlists.FirstOrDefault(p => playlistId == p.Id.ToString());
			}
			catch (Exception)
			{
				HandleDeeplinkErrors("=>>>>> Error: cannot get video detail contentId:" + playlistId);
				return null;
			}
		}

		/// <summary>
		/// Any service failure becomes null, so callers only need a null check.
		/// </summary>
		private async static Task<VideoItem> GetUserVideo(string contentId)
		{
			try
			{
				var service = IoC.Get<IVideoWebService>();
				return await service.GetUserVideoAsync(contentId);
			}
			catch (Exception)
			{
				HandleDeeplinkErrors("=>>>>> Error: cannot get video detail contentId:" + contentId);
				return null;
			}
		}

		private static void HandleDeeplinkErrors(string message)
		{
		}

        private async static void HandleDownloadAction(LaunchType launchType, string contentId)
        {
            // Only a Movie with a non-empty id can be downloaded.
            if (launchType != LaunchType.Movie || string.IsNullOrEmpty(contentId))
            {
                HandleDeeplinkErrors("=>>>>> Error: Bad parameters for Download action, launchType: " + launchType +", contentId: "+contentId);
                return;
            }

            VideoItem video = await GetUserVideo(contentId);

            if(video == null)return;
            // A temporary view model is built so its existing DownloadCommand performs the
            // download.
            var videoViewModel = new VideoViewModel{Video = video};
            videoViewModel.DownloadCommand.Execute(null);
        }

		private static void HandlePlayAction(LaunchType launchType, string contentId, bool? forceResume = null)
		{
			if (string.IsNullOrEmpty(contentId))
			{
				HandleDeeplinkErrors("=>>>>> Error: null contentId");
				return;
			}
			switch (launchType)
			{
				case LaunchType.Movie:
					PlayVideo(contentId, forceResume);
					break;
				case LaunchType.Playlist:
					PlayPlaylist(contentId);
					break;
				default:
					HandleDeeplinkErrors("=>>>>> Error : Unknown LaunchType:" + launchType);
					break;
			}

		}

		/// <summary>
		/// "play/movie/42?Token=abc&amp;x" gives {"token":"abc"}. Pairs without '=' are dropped,
		/// keys are lowercased, the first of any duplicate key wins, and "a=b=c" keeps "b". Blank
		/// input returns null.
		/// </summary>
		private static Dictionary<string, string> HandleQueryString(string queryStr)
		{
            if (string.IsNullOrWhiteSpace(queryStr))
            {
                return null;
            }

			string s = queryStr.Split(new[] { '?' }).LastOrDefault();
			if (s == null) return null;


			return
			s
			.Split(new[] { '&' })
			.Select(pair => pair.Split(new[] { '=' }))
			.Where(a => a != null && a.Length > 1)
			.GroupBy(a => a[0].ToLower())
			.ToDictionary(g => g.Key, g => g.First()[1]);
        }
		
		private static void InputParameterCheckerInputParameterDetected(object sender, InputParameterEventArgs e)
		{
			if (e == null || string.IsNullOrWhiteSpace(e.Content)) return;
			ApplyDeepLinks(e.Content);
		}

		/// <summary>
		/// Waits for playlists to load, then matches by id. The last popup is closed even when no
		/// playlist matches, and every exception is swallowed.
		/// </summary>
		private async static void PlayPlaylist(string playlistId)
		{
			try
			{

				await RootViewModel.Instance.GetPlaylistTask;
				PlaylistViewModel playlist = RootViewModel.Instance.Playlists.FirstOrDefault(p => p.Id.ToString() == playlistId);
				IoC.Get<IPopupManager>().CloseLastDisplayedPopup();
				if (playlist == null) return;
				playlist.PlayCommand.Execute(null);
			}
			catch
			{
			}
		}

		private async static void PlayVideo(string contentId, bool? forceResume = null)
		{
			try
			{
				VideoItem video = await GetUserVideo(contentId);

				if (video == null) return;

				IPopupManager popupManager = IoC.Get<IPopupManager>();


				// A false result from the parental code dialog stops playback.
				if (!await popupManager.ShowDialogParentalCodeIfNeededAsync()) return;

				// The resume point is taken from the first version with a positive timecode.
				double? timecode = video.Versions.FirstOrDefault(v => v.Timecode > 0)?.Timecode;

				int timecodeInt = 0;

				// forceResume skips the continue prompt. A timecode of 125.7 starts at 125.
				// Declining the prompt, or forcing resume with no timecode, starts at 0.
				if (forceResume == true || (timecode.HasValue && await popupManager.ShowContinuePlaybackPopupAsync()))
				{
					timecodeInt = (int)(timecode ?? 0);
				}
				
				IoC.Get<IPopupManager>().CloseLastDisplayedPopup();
				IoC.Get<IMessenger>().Send(new VideoPlayMessage(video, timecode: timecodeInt));
				
			}
			catch
			{
			}
		}

        /// <summary>
        /// Only the token key is read. The token is marked valid even when it is unchanged, but the
        /// user-changed message is sent only when it differs from the current one.
        /// </summary>
        private async static Task SetUserInfo(IDictionary<string,string> queryDic)
		{
		    if (queryDic == null) return;


            string token;

		    var hasChanged = false;

		    if (queryDic.TryGetValue(TokenQueryKey, out token))
		    {
		        hasChanged |= IoC.Get<IUserInfoManager>().AuthenticationToken != token;
		        IoC.Get<IUserInfoManager>().AuthenticationToken = token;
                IoC.Get<IUserInfoManager>().IsAuthenticationValid = true;
		    }

            if (hasChanged)
            {
                IoC.Get<IMessenger>().Send(new AuthenticatedUserChangedMessage(true));
            }
		}

		#endregion

	}
}
