// Test-only stand-in for the two WPF members that FolderViewModel.cs names:
// System.Windows.Application.Current and its dispatcher. Current is always null here, as in a
// process with no WPF Application, so the view model drops its dispatcher updates.
namespace System.Windows
{
    public sealed class Application
    {
        public static Application? Current => null;

        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Background
    }

    public sealed class Dispatcher
    {
        public void BeginInvoke(DispatcherPriority priority, Action method) => method();
    }
}
