// Stand-in of NExtensions' navigation wrapper: navigates the frame's NavigationService, keeps the unmapped address.
using System;
using System.Windows.Navigation;

namespace NExtensions.Navigation
{
    public class CustomNavigationService
    {
        private readonly NavigationService navigationService;

        public CustomNavigationService(NavigationService navigationService, Uri initialSource)
        {
            this.navigationService = navigationService;
            CurrentUri = initialSource;
        }

        public Uri CurrentUri { get; private set; }

        public void Navigate(Uri uri, object navigationContext, object extraData)
        {
            CurrentUri = uri;
            navigationService.Navigate(uri);
        }
    }
}
