/*
 * Holds observable copies of the history and recent-task options so the settings view can bind to
 * them. LoadHistorySettings and LoadRecentTasksSettings each read the current values from Settings
 * into the generated properties. The generated setters only raise PropertyChanged when a value
 * differs, so reloading unchanged settings causes no notifications.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Managers;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Controls;

namespace ZalviDex.UI.ViewModels
{
    public sealed partial class SettingsViewModel
    {
        /// <summary>
        /// Observable copies of the history and recent-task settings, filled by the Load
        /// methods below.
        /// </summary>
        [ObservableProperty] private bool _historySaveTasks;

        [ObservableProperty] private bool _historyCheckURL;

        [ObservableProperty] private bool _recentTasksSave;

        /// <summary>
        /// Copied from Settings without any range check, so zero or a negative count passes through
        /// unchanged.
        /// </summary>
        [ObservableProperty] private int _recentTasksMaxCount;

        [ObservableProperty] private bool _recentTasksShowInMainWindow;

        [ObservableProperty] private bool _recentTasksShowInTrayMenu;

        [ObservableProperty] private bool _recentTasksTrayMenuMostRecentFirst;

        private void LoadHistorySettings()
        {
            HistorySaveTasks = Settings.HistorySaveTasks;
            HistoryCheckURL = Settings.HistoryCheckURL;
        }

        /// <summary>
        /// Covers all five recent-task options; the tray ordering flag is read even when showing
        /// tasks in the tray menu is turned off.
        /// </summary>
        private void LoadRecentTasksSettings()
        {
            RecentTasksSave = Settings.RecentTasksSave;
            RecentTasksMaxCount = Settings.RecentTasksMaxCount;
            RecentTasksShowInMainWindow = Settings.RecentTasksShowInMainWindow;
            RecentTasksShowInTrayMenu = Settings.RecentTasksShowInTrayMenu;
            RecentTasksTrayMenuMostRecentFirst = Settings.RecentTasksTrayMenuMostRecentFirst;
        }
    }
}
