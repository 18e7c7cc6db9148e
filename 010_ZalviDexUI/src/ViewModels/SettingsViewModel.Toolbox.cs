using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.ActionsRunner;
using ZalviDex.Core.CLI;
using ZalviDex.Core.Diagnostics;
using ZalviDex.Core.Helpers;
using ZalviDex.Core.Managers;
using ZalviDex.Core.Services;
using ZalviDex.Indexer;
using ZalviDex.Indexer.Mcp;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Controls;
using ZalviDex.UI.Controls.SettingsSections.Advanced;
using ZalviDex.UpdateLocker;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using AvaloniaColorHelpers = ZalviDex.UI.Helpers.AvaloniaColorHelpers;

namespace ZalviDex.UI.ViewModels
{
    public sealed partial class SettingsViewModel
    {
    }
}
