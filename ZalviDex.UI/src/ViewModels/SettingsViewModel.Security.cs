using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Indexer;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Controls;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    // Security settings (MCP) in a dedicated partial.
    public sealed partial class SettingsViewModel
    {
        /// <summary>Security page: show generated MCP API key until dismissed.</summary>
        [ObservableProperty] private bool _mcpKeyGenerated;

    }
}
