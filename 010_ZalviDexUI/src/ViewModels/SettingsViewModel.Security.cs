using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.ActionsRunner;
using ZalviDex.Core.CLI;
using ZalviDex.Core.Tasks;
using ZalviDex.History;
using ZalviDex.Indexer;
using ZalviDex.Indexer.Mcp;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Controls;
using ZalviDex.UI.Controls.SettingsSections.Advanced;
using ZalviDex.UI.Controls.SettingsSections.AfterUpload;
using ZalviDex.UI.Controls.SettingsSections.PerUploaderConfiguration;
using ZalviDex.UI.Dialogs;
using ZalviDex.UI.Services;
using ZalviDex.UpdateLocker;
using AvaloniaColorHelpers = ZalviDex.UI.Helpers.AvaloniaColorHelpers;

namespace ZalviDex.UI.ViewModels
{
    // Security settings (MCP) in a dedicated partial.
    public sealed partial class SettingsViewModel
    {
        /// <summary>Security page: show generated MCP API key until dismissed.</summary>
        [ObservableProperty] private bool _mcpKeyGenerated;

    }
}
