using GalaSoft.MvvmLight;

namespace Silverlight_renroto.ViewModels
{
    public static class ObservableObjectExtensions
    {
        public static void RaisePropertyChanged(ObservableObject target, string propertyName)
        {
            target.RaisePropertyChanged(propertyName);
        }
    }
}
