using System.Windows.Controls;

namespace Silverlight_renroto.Controls
{
    /// <summary>
    /// The list of a page (films or playlists): the page gives it its own size on every resize.
    /// </summary>
    public class ListGrid : ItemsControl
    {
    }
}
