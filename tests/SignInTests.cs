using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using NExtensions.Navigation;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    [Collection("App")]
    public class SignInTests
    {
        const string NotSignedIn = "You are not signed in";
        readonly AppFixture app;

        public SignInTests(AppFixture app)
        {
            this.app = app;
        }

        static RootViewModel Root => RootViewModel.Instance;
        static IUserInfoManager Users => IoC.Get<IUserInfoManager>();

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignedOutTheUserInfoButtonOrThePlaceholderActionOpensTheLoginWindow(bool userInfoButton)
        {
            SignOut();
            Ui(() => (userInfoButton ? Root.UserInfoClickedCommand : Root.PlaceHolderRetryCommand).Execute(null));
            var window = Open<LoginChildWindow>();
            Assert.Same(Root, Ui(() => window.DataContext));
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
                Ui(() => Find<PasswordBox>(window, "PasswordBox").Focus());
                Launcher.Press(Key.Enter);
            }
            else
            {
                Click(Find<Button>(window, "LoginButton"));
            }
            WaitUntil(() => !IsOpen(window) && !Root.IsLoading && Root.Videos.Count == 4);
            Assert.Equal(UserAuthenticatedStates.AuthenticatedState, Ui(() => Root.UserAuthenticated));
            Assert.Equal("Alice Martin", Ui(() => Root.AccountName));
            Assert.Equal("/Movies/MoviesPage", Ui(() => IoC.Get<CustomNavigationService>().CurrentUri.ToString()));
        }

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
            Assert.Equal(0, Ui(() => error.Opacity));
            Click(Find<Button>(window, "LoginButton"));
            WaitUntil(() => error.Opacity == 1 && Find<Button>(window, "LoginButton").IsEnabled);
            Assert.True(Ui(() => IsOpen(window)));
            Assert.Equal(UserAuthenticatedStates.NotAuthenticatedState, Ui(() => Root.UserAuthenticated));
            Ui(() => window.Close());
        }

        [Fact]
        public void TheWatermarksFollowTheText()
        {
            SignOut();
            var window = OpenLogin();
            var email = Find<TextBox>(window, "EmailTextBox");
            var password = Find<PasswordBox>(window, "PasswordBox");
            Func<string, Visibility> mark = name => Ui(() => Find<TextBlock>(window, name).Visibility);
            Assert.Equal(Visibility.Visible, mark("EmailWatermark"));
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
            var link = Ui(() => Descendants(window).OfType<TextBlock>().Single(t => t.Text == "Mot de passe oublié ?"));
            AssertOpens("/my/password", () => Launcher.Click(link, new Point(5, 5)));
            Ui(() => window.Close());
        }

        [Fact]
        public void SignedInTheMenuOpensTheAccountLinkAndTheSettings()
        {
            SignIn("alice@example.com", "alice123");
            var menu = OpenMenu();
            AssertOpens("/my/profile", () => Click(MenuButton(menu, "Mon compte")));
            Launcher.Click(Ui(() => Application.Current.RootVisual), new Point(5000, 5000));
            WaitUntil(() => !IsOpen(menu));
            Click(MenuButton(OpenMenu(), "Paramètres"));
            var settings = Open<SettingsUserControl>();
            Ui(() => VisualTreeHelper.GetOpenPopups().First(p => p.Child == settings).IsOpen = false);
        }

        [Fact]
        public void LogOutFromTheMenuClearsTheListsAndShowsTheNotSignedInPlaceholder()
        {
            SignIn("alice@example.com", "alice123");
            WaitUntil(() => Root.Playlists.Count > 0);
            var menu = OpenMenu();
            Click(MenuButton(menu, "Déconnexion"));
            WaitUntil(() => Root.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState && !Root.IsLoading);
            Assert.False(Ui(() => IsOpen(menu)));
            Assert.Empty(Ui(() => Root.Videos));
            Assert.Empty(Ui(() => Root.Playlists));
            Assert.Equal(NotSignedIn, Ui(() => Root.PlaceHolderMessageTitle));
            Assert.Equal("/PlaceHolder/PlaceHolderPage", Ui(() => IoC.Get<CustomNavigationService>().CurrentUri.ToString()));
            Assert.Null(Ui(() => Users.AuthenticationToken));
        }

        [Fact]
        public async Task AStoredSignInSurvivesARestart()
        {
            SignIn("bob@example.com", "bob123");
            var restarted = Ui(() => (IUserInfoManager)Activator.CreateInstance(Users.GetType()));
            await Ui(() => restarted.Initialize());
            Assert.True(restarted.IsUserAuthenticated && restarted.IsAuthenticationValid);
            Assert.Equal(Users.AuthenticationToken, restarted.AuthenticationToken);
            Assert.Equal("Bob Stone", restarted.Username);
        }

        [Fact]
        public void ATokenTheApiRefusesGivesTheExpiredStateAndTheUserInfoButtonSignsInAgain()
        {
            SignIn("alice@example.com", "alice123");
            Ui(() => Users.AuthenticationToken = "revoked");
            Ui(() => Messenger.Default.Send(new AuthenticatedUserChangedMessage(true)));
            WaitUntil(() => Root.UserAuthenticated == UserAuthenticatedStates.AuthenticatedButExpiredState && !Root.IsLoading);
            Assert.False(Ui(() => Users.IsAuthenticationValid));
            Ui(() => Root.UserInfoClickedCommand.Execute(null));
            var window = Open<LoginChildWindow>();
            Type(window, "alice@example.com", "alice123");
            Click(Find<Button>(window, "LoginButton"));
            WaitUntil(() => !IsOpen(window) && !Root.IsLoading && Root.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState);
        }

        [Fact]
        public void TheDeviceLimitMessageComesBackWithItsLinkUntilAFilmsRefreshSucceeds()
        {
            SignIn("carol@example.com", "carol123", UserAuthenticatedStates.AuthenticatedButExpiredState);
            var message = Open<MessageWindow>();
            Assert.StartsWith("You have reached the maximum number of devices", Ui(() => (string)message.Title));
            AssertOpens("/my/devices", () => Click(Find<Button>(message, "OKButton")));
            WaitUntil(() => OpenChildren().OfType<MessageWindow>().Any(m => m != message && (string)m.Title == (string)message.Title));
            SetDeviceLimit(2);
            try
            {
                Ui(() => Messenger.Default.Send(new UpdateListMessage()));
                WaitUntil(() => Root.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState && !Root.IsLoading && !OpenChildren().OfType<MessageWindow>().Any());
                Assert.Single(Ui(() => Root.Videos));
            }
            finally
            {
                SetDeviceLimit(1);
            }
        }

        [Fact]
        public void OfflineTheUserInfoButtonDoesNothingAndSignInShowsTheOfflinePopup()
        {
            SignOut();
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "0");
            try
            {
                WaitUntil(() => Root.IsOffline);
                var open = Ui(() => OpenChildren().Count);
                Ui(() => Root.UserInfoClickedCommand.Execute(null));
                Assert.Equal(open, Ui(() => OpenChildren().Count));
                Ui(() => Root.LoginCommand.Execute(null));
                var popup = Open<MessageWindow>();
                Assert.Equal("You are offline", Ui(() => (string)popup.Title));
                Assert.Empty(Ui(() => OpenChildren().OfType<LoginChildWindow>()));
                Click(Find<Button>(popup, "OKButton"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            }
            WaitUntil(() => !Root.IsOffline);
        }

        void AssertOpens(string path, Action act)
        {
            Func<int> count = () => { lock (app.Printed) return app.Printed.Count(l => l == "browser: http://127.0.0.1:8778" + path); };
            var before = count();
            act();
            WaitUntil(() => count() > before);
            Assert.Equal(before + 1, count());
        }

        static void SignOut()
        {
            Ui(() =>
            {
                OpenChildren().OfType<ChildWindow>().ToList().ForEach(w => w.Close());
                if (Users.AuthenticationToken != null)
                {
                    Users.Logout();
                }
            });
            WaitUntil(() => Root.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState && !Root.IsLoading);
        }

        static void SignIn(string email, string password, UserAuthenticatedStates state = UserAuthenticatedStates.AuthenticatedState)
        {
            SignOut();
            var window = OpenLogin();
            Type(window, email, password);
            Click(Find<Button>(window, "LoginButton"));
            WaitUntil(() => !IsOpen(window) && !Root.IsLoading && Root.UserAuthenticated == state);
        }

        static LoginChildWindow OpenLogin()
        {
            Ui(() => Root.LoginCommand.Execute(null));
            return Open<LoginChildWindow>();
        }

        static MenuUserControl OpenMenu()
        {
            Ui(() => Root.UserInfoClickedCommand.Execute(null));
            return Open<MenuUserControl>();
        }

        static void Type(FrameworkElement window, string email, string password)
        {
            Ui(() =>
            {
                Find<TextBox>(window, "EmailTextBox").Text = email;
                Find<PasswordBox>(window, "PasswordBox").Password = password;
            });
        }

        static T Open<T>() where T : UIElement
        {
            WaitUntil(() => OpenChildren().OfType<T>().Any());
            return Ui(() => OpenChildren().OfType<T>().Last());
        }

        static List<UIElement> OpenChildren() => VisualTreeHelper.GetOpenPopups().Select(p => p.Child).ToList();

        static bool IsOpen(UIElement element) => OpenChildren().Contains(element);

        static T Find<T>(FrameworkElement root, string name) => Ui(() => (T)root.FindName(name));

        static Button MenuButton(MenuUserControl menu, string text) => Ui(() => Descendants(menu).OfType<Button>().Single(b => (string)b.Content == text));

        static IEnumerable<DependencyObject> Descendants(DependencyObject element)
        {
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element)).Select(i => VisualTreeHelper.GetChild(element, i)).SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        static void Click(ButtonBase button)
        {
            Ui(() => typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, null));
        }

        static void SetDeviceLimit(int limit)
        {
            using (var web = new WebClient())
            {
                web.UploadString("http://127.0.0.1:8778/debug/devices?email=carol@example.com&limit=" + limit, "");
            }
        }
    }
}
