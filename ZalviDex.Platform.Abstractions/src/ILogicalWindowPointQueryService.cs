/*
 * Declares a query that reports its own capability and finds the window at a logical point.
 */
using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    public interface ILogicalWindowPointQueryService
    {
        WindowPointQueryCapability GetLogicalWindowPointQueryCapability();

        WindowInfo GetWindowAtLogicalPoint(Point logicalPoint);
    }
}
