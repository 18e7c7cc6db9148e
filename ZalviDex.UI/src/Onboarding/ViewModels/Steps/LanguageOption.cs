namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// Record equality compares Code, DisplayName, NativeName and Category together, not Code alone.
/// </summary>
public record LanguageOption(string Code, string DisplayName, string NativeName, string Category = "");
