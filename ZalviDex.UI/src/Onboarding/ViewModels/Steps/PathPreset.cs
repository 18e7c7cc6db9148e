/*
 * Holds a named path with an icon, as an immutable record compared by value.
 */
namespace ZalviDex.UI.Onboarding.ViewModels.Steps
{
    public record PathPreset(string Name, string Path, string Icon);
}
