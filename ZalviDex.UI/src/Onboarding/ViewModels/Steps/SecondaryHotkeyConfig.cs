/*
 * Holds a name and description paired with a HotkeyInfo as one immutable positional record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Indexer;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// Record equality compares all three values, so two entries with identical fields count as equal.
/// </summary>
public record SecondaryHotkeyConfig(string Name, string Description, HotkeyInfo Hotkey);
