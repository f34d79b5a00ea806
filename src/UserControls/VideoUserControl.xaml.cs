using System.Windows;
using System.Windows.Controls;
using NExtensions;

namespace Silverlight_renroto.UserControls
{
    /// <summary>
    /// Video control shown in the videos lists.
    /// </summary>
    public partial class VideoUserControl : UserControl
    {
        public VideoUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the buttons state.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="VisualStateChangedEventArgs"/> instance containing the event data.</param>
        private void CommonStates_OnCurrentStateChanging(object sender, VisualStateChangedEventArgs e)
        {
            // When the grid returns to Normal, every descendant button is forced back to Normal
            // too. Without this, hover or pressed states stay on the tile's buttons.
            if (e.NewState.Name == "Normal")
            {
                foreach (Button button in (sender as Grid).Descendants<Button>())
                {
                    VisualStateManager.GoToState(button, "Normal", true);
                }
            }
        }
    }
}
