using System;
using System.Diagnostics;
using System.Windows;
using NExtensions.InversionOfControl;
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
            Assert.Equal("No internet connection", app.FirstStartMessage);
            Assert.True(app.WasPrinted("navigate: /PlaceHolder/PlaceHolderPage"));
            Assert.NotNull(Ui(() => IoC.Get<Core.Services.IConfigurationManager>().ApiConfiguration));
        }

        [Fact]
        public void StartReachesTheNotSignedInPlaceholder()
        {
            Assert.Equal("You are not signed in", app.RetryMessage);
            Assert.Same(RootModel.LoginCommand, app.RetryAction);
        }

        [Fact]
        public void SecondLaunchBringsTheFirstToTheFrontAndCloses()
        {
            var launch = Process.Start(new ProcessStartInfo("mono", "Silverlight.Runtime.exe Silverlight_renroto.dll") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(launch.WaitForExit(20000));
            Assert.Contains("main window closed", launch.StandardOutput.ReadToEnd());
            WaitUntil(() => app.WasPrinted("bring to front"));
        }
    }
}
