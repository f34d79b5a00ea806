/*
 * Checks how the app starts, using what the shared AppFixture recorded during its own launch. It
 * covers the first-start configuration error and its retry, the not-signed-in placeholder, a
 * signed-in user whose configuration is gone, and a second launch of the app.
 */
using System;
using System.Diagnostics;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl.Configuration;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.ViewModels;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    [Collection("App")]
    public class StartTests
    {
        readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void FirstStartWithoutTheApiShowsTheConfigurationErrorAndItsRetryLoadsIt()
        {
            // The first start found no API, so the error message and the placeholder navigation
            // were captured at launch. The configuration has been loaded since then.
            Assert.Equal("No internet connection", app.FirstStartMessage);
            Assert.True(app.WasPrinted("navigate: /PlaceHolder/PlaceHolderPage"));
            Assert.NotNull(Ui(() => IoC.Get<Core.Services.IConfigurationManager>().ApiConfiguration));
        }

        [Fact]
        public void StartReachesTheNotSignedInPlaceholder()
        {
            Assert.Equal("You are not signed in", app.RetryMessage);
            // On the not-signed-in placeholder, retry is the login command itself.
            Assert.Same(RootModel.LoginCommand, app.RetryAction);
        }

        [Fact]
        public void ASignedInUsersRetryAfterAStartWithoutConfigurationLoadsTheirFilms()
        {
            SignInAlice();
            app.Api.Stop();
            try
            {
                // A start that found no stored configuration and no API, the user signed in.
                Ui(() =>
                {
                    // Clears the loaded configuration on the concrete manager through reflection,
                    // then announces the signed-in user while the API is stopped.
                    typeof(ConfigurationManager).GetProperty("ApiConfiguration").SetValue(IoC.Get<IConfigurationManager>(), null);
                    Messenger.Default.Send(new AuthenticatedUserChangedMessage(true));
                });
                WaitUntil(() => !RootModel.IsLoading && RootModel.PlaceHolderRetryCommand != null);
            }
            finally
            {
                // Restarts the API with its data file in finally, so that later tests have it
                // whatever happens here.
                app.Api.Start(8778, DataFile());
            }
            Ui(() => RootModel.PlaceHolderRetryCommand.Execute(null));
            WaitUntil(() => !RootModel.IsLoading && RootModel.Videos.Count == 4 && RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState);
            Assert.Equal("/Movies/MoviesPage", PageUri);
        }

        [Fact]
        public void SecondLaunchBringsTheFirstToTheFrontAndCloses()
        {
            var launch = Process.Start(new ProcessStartInfo("mono", "Silverlight.Runtime.exe Silverlight_renroto.dll") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            // The second instance has to exit within 20 seconds and report closing its window,
            // while the first instance prints that it was brought to the front.
            Assert.True(launch.WaitForExit(20000));
            Assert.Contains("main window closed", launch.StandardOutput.ReadToEnd());
            WaitUntil(() => app.WasPrinted("bring to front"));
        }
    }
}
