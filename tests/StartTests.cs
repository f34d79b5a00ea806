using System.Windows;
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
        public void StartReachesTheNotSignedInPlaceholder()
        {
            WaitUntil(() => RootViewModel.Instance.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState);
            Assert.True(app.WasPrinted("navigate: /PlaceHolder/PlaceHolderPage"));
            Assert.Equal(PlaceHolderStates.MessageState, Ui(() => RootViewModel.Instance.PlaceHolderState));
            Assert.Equal("You are not signed in", Ui(() => RootViewModel.Instance.PlaceHolderMessageTitle));
            Assert.Same(RootViewModel.Instance.LoginCommand, Ui(() => RootViewModel.Instance.PlaceHolderRetryCommand));
        }
    }
}
