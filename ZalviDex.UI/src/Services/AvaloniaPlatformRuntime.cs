using Avalonia.Threading;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// Answers the host logic's runtime questions from Avalonia's UI dispatcher.
    /// </summary>
    public sealed class AvaloniaPlatformRuntime : IPlatformRuntime
    {
        public bool IsUIThread => Dispatcher.UIThread.CheckAccess();
    }
}
