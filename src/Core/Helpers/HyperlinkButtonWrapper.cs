using System;
using System.Windows.Controls;

namespace Silverlight_renroto.Core.Helpers
{
    /// <summary>Opens an address in a new browser window, as a click on a hyperlink would.</summary>
    public class HyperlinkButtonWrapper : HyperlinkButton
    {
        public void OpenURL(Uri url)
        {
            if (url == null)
            {
                return;
            }
            NavigateUri = url;
            TargetName = "_blank";
            OnClick();
        }
    }
}
