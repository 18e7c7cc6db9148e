/*
 * Plugs into Avalonia's logging as a sink: IsEnabled filters by a minimum level given at
 * construction, and both Log overloads write one formatted line through DebugHelper.
 */
using Avalonia.Logging;
using ZalviDex.Common;

namespace ZalviDex.UI
{
    /// <summary>
    /// Sends Avalonia's own warnings and errors (binding and resource failures among them) to the program's log.
    /// </summary>
    public sealed class DebugHelperLogSink : ILogSink
    {
        /// <summary>
        /// Fixed at construction; events below this level are dropped.
        /// </summary>
        private readonly LogEventLevel _minimumLevel;

        public DebugHelperLogSink(LogEventLevel minimumLevel)
        {
            _minimumLevel = minimumLevel;
        }

        /// <summary>
        /// Compares by enum order and ignores the area, so every area is logged at or above the
        /// minimum.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= _minimumLevel;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        {
            // Forwards with an empty array, so the written line gets no bracketed values.
            Log(level, area, source, messageTemplate, Array.Empty<object?>());
        }

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // Log repeats the level check itself, so a direct call below the minimum still writes
            // nothing.
            if (!IsEnabled(level, area)) return;
            // The template's placeholders are not filled in; the values are appended instead, so
            // values 3 and "x" add " [3, x]".
            string values = propertyValues.Length == 0 ? string.Empty : " [" + string.Join(", ", propertyValues) + "]";
            DebugHelper.WriteLine($"Avalonia {level} ({area}) {source?.GetType().Name}: {messageTemplate}{values}");
        }
    }
}
