using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Managers;
using ZalviDex.Indexer;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Controls;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace ZalviDex.UI.ViewModels
{
    public sealed partial class SettingsViewModel
    {
    }
}
