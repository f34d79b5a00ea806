/*
 * Drives the sign-in flow of the running app end to end, through the static helpers of AppFixture.
 * Each test runs commands on the root view model and sets controls in the login window on the UI
 * thread via Ui, then polls with WaitUntil until the model settles. SignOut brings the app back to
 * a not-authenticated, non-loading state, and SignIn builds on it by opening the login window,
 * typing and clicking. Browser launches are checked against the fixture's printed output, counted
 * from a mark taken before the action. All tests share one app, so a test that changes the device
 * limit or the internet variable restores it in a finally block.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NExtensions;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    /// <summary>
    /// Puts these tests in the App collection, so xUnit runs them one at a time with StartTests
    /// rather than in parallel.
    /// </summary>
    [Collection("App")]
    public class SignInTests
    {
        /// <summary>
        /// Placeholder title the root model is expected to show after a logout.
        /// </summary>
        const string NotSignedIn = "You are not signed in";
        readonly AppFixture app;

        public SignInTests(AppFixture app)
        {
            this.app = app;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignedOutTheUserInfoButtonOrThePlaceholderActionOpensTheLoginWindow(bool userInfoButton)
        {
            SignOut();
            // Signed out, either command should lead to the same login window, and the flag picks
            // which one is run.
            Ui(() => (userInfoButton ? RootModel.UserInfoClickedCommand : RootModel.PlaceHolderRetryCommand).Execute(null));
            var window = WaitForPopup<LoginChildWindow>();
            // The login window binds to the root model itself, not to a view model of its own.
            Assert.Same(RootModel, Ui(() => window.DataContext));
            // Closed here so that the next test does not find a login window left over from this
            // one.
            Ui(() => window.Close());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignInWithTheButtonOrEnterShowsTheAccountNameAndTheFilms(bool enter)
        {
            SignOut();
            var window = OpenLogin();
            Type(window, "alice@example.com", "alice123");
            if (enter)
            {
                // Enter goes to the focused control, so the password box is focused first.
                Ui(() => Find<PasswordBox>(window, "PasswordBox").Focus());
                Launcher.Press(Key.Enter);
            }
            else
            {
                Click(window, "LoginButton");
            }
            // All three conditions are needed: the window is closed, loading is over, and the
            // films of this test account (four in the test data) are loaded.
            WaitUntil(() => !IsOpen(window) && !RootModel.IsLoading && RootModel.Videos.Count == 4);
            Assert.Equal(UserAuthenticatedStates.AuthenticatedState, Ui(() => RootModel.UserAuthenticated));
            Assert.Equal("Alice Martin", Ui(() => RootModel.AccountName));
            Assert.Equal("/Movies/MoviesPage", PageUri);
        }

        /// <summary>
        /// Three cases: a wrong password, both fields empty, and only the password empty.
        /// </summary>
        [Theory]
        [InlineData("alice@example.com", "wrong")]
        [InlineData("", "")]
        [InlineData("alice@example.com", "")]
        public void AWrongPasswordOrEmptyFieldsShowTheErrorAndKeepTheWindow(string email, string password)
        {
            SignOut();
            var window = OpenLogin();
            Type(window, email, password);
            var error = Find<TextBlock>(window, "ErrorMessage");
            // The error text is hidden by its opacity, not by its visibility, so opacity is what
            // is checked.
            Assert.Equal(0, Ui(() => error.Opacity));
            Click(window, "LoginButton");
            // An opaque error and a login button that is enabled again together show that the
            // attempt has finished.
            WaitUntil(() => error.Opacity == 1 && Find<Button>(window, "LoginButton").IsEnabled);
            Assert.True(Ui(() => IsOpen(window)));
            Assert.Equal(UserAuthenticatedStates.NotAuthenticatedState, Ui(() => RootModel.UserAuthenticated));
            Ui(() => window.Close());
        }

        [Fact]
        public void TheWatermarksFollowTheText()
        {
            SignOut();
            var window = OpenLogin();
            var email = Find<TextBox>(window, "EmailTextBox");
            var password = Find<PasswordBox>(window, "PasswordBox");
            // Reads a watermark's visibility on the UI thread, looked up by name each time.
            Func<string, Visibility> mark = name => Ui(() => Find<TextBlock>(window, name).Visibility);
            Assert.Equal(Visibility.Visible, mark("EmailWatermark"));
            // Focus hides a field's watermark. Leaving an empty field shows it again, and so does
            // clearing the text, even while that field still has focus.
            Ui(() => email.Focus());
            Assert.Equal(Visibility.Collapsed, mark("EmailWatermark"));
            Ui(() => password.Focus());
            Assert.Equal(Visibility.Visible, mark("EmailWatermark"));
            Assert.Equal(Visibility.Collapsed, mark("PasswordWatermark"));
            Ui(() => email.Text = "a");
            Ui(() => email.Focus());
            Assert.Equal(Visibility.Visible, mark("PasswordWatermark"));
            Assert.Equal(Visibility.Collapsed, mark("EmailWatermark"));
            Ui(() => password.Password = "p");
            Ui(() => email.Text = "");
            Assert.Equal(Visibility.Collapsed, mark("PasswordWatermark"));
            Assert.Equal(Visibility.Visible, mark("EmailWatermark"));
            Ui(() => password.Password = "");
            Assert.Equal(Visibility.Visible, mark("PasswordWatermark"));
            Ui(() => window.Close());
        }

        [Fact]
        public void LostPasswordHandsItsLinkToTheBrowser()
        {
            SignOut();
            var window = OpenLogin();
            // Single throws unless exactly one text block carries this text.
            var link = Ui(() => window.Descendants<TextBlock>().Single(t => t.Text == "Forgot your password?"));
            // The click lands 5 units inside the link's own area.
            AssertOpens("my/password", () => Launcher.Click(link, new Point(5, 5)));
            Ui(() => window.Close());
        }

        [Fact]
        public void SignedInTheMenuOpensTheAccountLinkAndTheSettings()
        {
            SignIn("alice@example.com", "alice123");
            var menu = OpenMenu();
            AssertOpens("my/profile", () => Click(menu, "My account"));
            // A click far outside any control dismisses the open menu.
            Launcher.Click(Ui(() => Application.Current.RootVisual), new Point(5000, 5000));
            WaitUntil(() => !IsOpen(menu));
            Click(OpenMenu(), "Settings");
            var settings = WaitForPopup<SettingsUserControl>();
            // The settings control is not a ChildWindow, so it is closed by switching off the
            // popup that hosts it.
            Ui(() => VisualTreeHelper.GetOpenPopups().First(p => p.Child == settings).IsOpen = false);
        }

        [Fact]
        public void LogOutFromTheMenuClearsTheListsAndShowsTheNotSignedInPlaceholder()
        {
            SignIn("alice@example.com", "alice123");
            // Waits for the playlists first, so that the test can see the logout clear them.
            WaitUntil(() => RootModel.Playlists.Count > 0);
            var menu = OpenMenu();
            Click(menu, "Log out");
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState && !RootModel.IsLoading);
            Assert.False(Ui(() => IsOpen(menu)));
            Assert.Empty(Ui(() => RootModel.Videos));
            Assert.Empty(Ui(() => RootModel.Playlists));
            Assert.Equal(NotSignedIn, Ui(() => RootModel.PlaceHolderMessageTitle));
            Assert.Equal("/PlaceHolder/PlaceHolderPage", PageUri);
            Assert.Null(Ui(() => User.AuthenticationToken));
        }

        [Fact]
        public async Task AStoredSignInSurvivesARestart()
        {
            SignIn("bob@example.com", "bob123");
            // Builds a new instance of the same concrete manager type through its parameterless
            // constructor, which stands for a restart. It can only know the user by reading the
            // stored sign-in in Initialize.
            var restarted = Ui(() => (IUserInfoManager)Activator.CreateInstance(User.GetType()));
            await Ui(() => restarted.Initialize());
            Assert.True(restarted.IsUserAuthenticated && restarted.IsAuthenticationValid);
            Assert.Equal(User.AuthenticationToken, restarted.AuthenticationToken);
            Assert.Equal("Bob Stone", restarted.Username);
        }

        [Fact]
        public void ATokenTheApiRefusesGivesTheExpiredStateAndTheUserInfoButtonSignsInAgain()
        {
            SignIn("alice@example.com", "alice123");
            // The API refuses this token, and the message that follows makes the app check the
            // user again.
            Ui(() => User.AuthenticationToken = "revoked");
            Ui(() => Messenger.Default.Send(new AuthenticatedUserChangedMessage(true)));
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedButExpiredState && !RootModel.IsLoading);
            Assert.False(Ui(() => User.IsAuthenticationValid));
            // In the expired state, this button opens the login window instead of the menu.
            Ui(() => RootModel.UserInfoClickedCommand.Execute(null));
            var window = WaitForPopup<LoginChildWindow>();
            Type(window, "alice@example.com", "alice123");
            Click(window, "LoginButton");
            WaitUntil(() => !IsOpen(window) && !RootModel.IsLoading && RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState);
        }

        [Fact]
        public void TheDeviceLimitMessageComesBackWithItsLinkUntilAFilmsRefreshSucceeds()
        {
            // This account reaches the expired state, because the test server's device limit is
            // already reached at sign-in.
            SignIn("carol@example.com", "carol123", UserAuthenticatedStates.AuthenticatedButExpiredState);
            var message = WaitForPopup<MessageWindow>();
            Assert.StartsWith("You have reached the maximum number of devices", Ui(() => (string)message.Title));
            AssertOpens("my/devices", () => Click(message, "OKButton"));
            // After OK, a second message window with the same title has to appear, showing that
            // the message returns.
            WaitUntil(() => OpenPopups().OfType<MessageWindow>().Any(m => m != message && (string)m.Title == (string)message.Title));
            // Raises the limit on the test server, so the next refresh of the list can succeed.
            SetDeviceLimit(2);
            try
            {
                Ui(() => Messenger.Default.Send(new UpdateListMessage()));
                WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState && !RootModel.IsLoading && !OpenPopups().OfType<MessageWindow>().Any());
                Assert.Single(Ui(() => RootModel.Videos));
            }
            finally
            {
                // Puts back a limit of 1 even if an assertion fails, so that later sign-ins of
                // this account see the limit again.
                SetDeviceLimit(1);
            }
        }

        [Fact]
        public void OfflineTheUserInfoButtonDoesNothingAndSignInShowsTheOfflinePopup()
        {
            SignOut();
            // With the variable at 0, the app reports that it is offline, which the wait below
            // confirms.
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "0");
            try
            {
                WaitUntil(() => RootModel.IsOffline);
                // The popup count from before the click proves that the user info button opened
                // nothing.
                var open = Ui(() => OpenPopups().Count);
                Ui(() => RootModel.UserInfoClickedCommand.Execute(null));
                Assert.Equal(open, Ui(() => OpenPopups().Count));
                Ui(() => RootModel.LoginCommand.Execute(null));
                var popup = WaitForPopup<MessageWindow>();
                Assert.Equal("You are offline", Ui(() => (string)popup.Title));
                Assert.Empty(Ui(() => OpenPopups().OfType<LoginChildWindow>()));
                Click(popup, "OKButton");
            }
            finally
            {
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            }
            // Waits until the app is back online before the next test runs.
            WaitUntil(() => !RootModel.IsOffline);
        }

        /// <summary>
        /// Takes a mark in the printed output, runs the action, then waits for a line of the form
        /// "browser: " + Host + path. Single then fails if the link was opened twice. For example,
        /// path "my/password" expects "browser: " + Host + "my/password".
        /// </summary>
        void AssertOpens(string path, Action act)
        {
            var mark = app.PrintedCount;
            act();
            WaitUntil(() => app.PrintedSince(mark).Contains("browser: " + Host + path));
            Assert.Single(app.PrintedSince(mark), "browser: " + Host + path);
        }

        /// <summary>
        /// Closes every open ChildWindow and logs out only when a token exists, so running it again
        /// when signed out just waits for the state to settle.
        /// </summary>
        static void SignOut()
        {
            Ui(() =>
            {
                OpenPopups().OfType<ChildWindow>().ToList().ForEach(w => w.Close());
                if (User.AuthenticationToken != null)
                {
                    User.Logout();
                }
            });
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState && !RootModel.IsLoading);
        }

        /// <summary>
        /// The expected state defaults to authenticated. The device-limit account passes the
        /// expired state instead.
        /// </summary>
        static void SignIn(string email, string password, UserAuthenticatedStates state = UserAuthenticatedStates.AuthenticatedState)
        {
            SignOut();
            var window = OpenLogin();
            Type(window, email, password);
            Click(window, "LoginButton");
            WaitUntil(() => !IsOpen(window) && !RootModel.IsLoading && RootModel.UserAuthenticated == state);
        }

        static LoginChildWindow OpenLogin()
        {
            Ui(() => RootModel.LoginCommand.Execute(null));
            return WaitForPopup<LoginChildWindow>();
        }

        static MenuUserControl OpenMenu()
        {
            Ui(() => RootModel.UserInfoClickedCommand.Execute(null));
            return WaitForPopup<MenuUserControl>();
        }

        /// <summary>
        /// Both fields are set in one call on the UI thread, and empty strings are typed as they
        /// are.
        /// </summary>
        static void Type(FrameworkElement window, string email, string password)
        {
            Ui(() =>
            {
                Find<TextBox>(window, "EmailTextBox").Text = email;
                Find<PasswordBox>(window, "PasswordBox").Password = password;
            });
        }

        static bool IsOpen(UIElement element) => OpenPopups().Contains(element);

        /// <summary>
        /// Posts an empty body to the test API's debug endpoint, which sets the device limit of the
        /// device-limit test account. The call blocks the test thread until the server answers.
        /// </summary>
        static void SetDeviceLimit(int limit)
        {
            using (var web = new WebClient())
            {
                web.UploadString(Host + "debug/devices?email=carol@example.com&limit=" + limit, "");
            }
        }
    }
}
