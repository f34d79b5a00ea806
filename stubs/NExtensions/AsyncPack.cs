// Stand-in of the Silverlight async pack's names the app uses; the work is net48's own Task.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Delay(int millisecondsDelay) => Task.Delay(millisecondsDelay);
    }
}

namespace Microsoft.Runtime.CompilerServices
{
    public static class AsyncCompatLibExtensions
    {
    }
}
