/*
 * Reads and sets run-at-startup; the setter returns a bool result.
 */
namespace ZalviDex.Platform.Abstractions
{
    public interface IStartupService
    {
        bool IsRunAtStartupEnabled();

        bool SetRunAtStartup(bool enable);
    }
}
