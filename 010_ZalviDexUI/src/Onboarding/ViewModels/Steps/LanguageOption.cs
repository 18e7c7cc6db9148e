namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// Record equality compares Code, DisplayName and NativeName together, not Code alone.
/// </summary>
public record LanguageOption(string Code, string DisplayName, string NativeName);
