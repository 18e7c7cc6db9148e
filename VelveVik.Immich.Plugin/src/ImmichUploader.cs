/*
 * Uploads one file to an Immich server for the host's uploader interface and returns the URL to
 * show. Upload runs UploadAsync synchronously: it hashes the file, optionally checks for a
 * duplicate, uploads through ImmichHttpClient, optionally places the asset in an album and creates
 * a shared link, then builds either a share URL or an asset page URL. The configuration UI works
 * through one ImmichUploaderSettingsViewModel held in _configViewModel, built for either the
 * config window or the config view and copied into the shared _settings when saved. Settings JSON
 * is exported and imported through an envelope tagged with the snapshot type name.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using VelveVik.Immich.Plugin.Http;
using VelveVik.Immich.Plugin.Settings;
using VelveVik.Immich.Plugin.ViewModels;
using VelveVik.Immich.Plugin.Views;
using Avalonia.Controls;
using ZalviDex.Common;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Immich.Plugin;

[UploaderProvider(
    "Immich",
    UploaderCategory.Custom,
    FileFormats = new[] { FileFormat.Image, FileFormat.Text, FileFormat.Archive, FileFormat.Binary },
    PluginName = "Immich Uploader",
    AuthType = OAuthInfo.AuthTypeAPIKey,
    AuthInfoUrl = "https://api.immich.app/endpoints/search/uploadAsset",
    VersionInfoUrl = "https://api.immich.app/endpoints/server/getVersion",
    ImageResource = "avares://VelveVik.Immich.Plugin/Resources/immich.png")]
public sealed partial class ImmichUploader : ImmichUploaderBase, IUploaderConfigWindow, IUploaderConfigView, IUploaderConfigSettings
{
    // Has the same shape and tag as the view model's clipboard envelope, so JSON from
    // GetConfigSettingsJson and from the view model's copy command can be read by either side.
    private sealed class PluginClipboardEnvelope
    {
        public string SettingsType { get; set; } = string.Empty;
        public ImmichUploaderSettingsSnapshot? Snapshot { get; set; }
    }

    public ImmichUploader()
    {
        // Runs on construction so later code can rely on AlbumName, ExpireAfterDays, ServerUrl and
        // ApiKeyName having values whenever the settings object exists.
        FillMissingSettingsDefaults();
    }

    // The open config window, if any. It is reused while visible and cleared when it closes.
    private Window? _configWindow;
    // The view model of the most recently created config window or view. SaveConfigSnapshotAsync
    // and both JSON methods read it; when it is null they do nothing or act on _settings directly.
    private ImmichUploaderSettingsViewModel? _configViewModel;

    public Window CreateConfigWindow()
    {
        // A visible window is returned again, so repeated requests don't open a second window with
        // a separate view model.
        if (_configWindow != null && _configWindow.IsVisible)
        {
            return _configWindow;
        }

        _configWindow = new ImmichConfigWindow
        {
            DataContext = CreateConfigViewModel(),
            ConfigAction = ConfigActionType.OpenAndEdit,
        };
        // Closing drops both references, so the next request builds a fresh window and view model
        // from the current settings.
        _configWindow.Closed += (_, _) =>
        {
            _configWindow = null;
            _configViewModel = null;
        };

        return _configWindow;
    }

    // The settings view the host shows in its own window or pane; leaving it clears the view model
    // reference as closing the window does.
    public Control CreateConfigView()
    {
        var view = new ImmichConfigView { DataContext = CreateConfigViewModel() };
        // The view model is cleared only if it is still the current one. A view that detaches
        // after a newer window or view was created leaves the newer view model in place.
        view.DetachedFromLogicalTree += (_, _) =>
        {
            if (_configViewModel == view.DataContext)
            {
                _configViewModel = null;
            }
        };
        return view;
    }

    private ImmichUploaderSettingsViewModel CreateConfigViewModel()
    {
        // Copies _settings into a new view model and fills gaps with defaults; the
        // null-conditional reads let this run even when _settings is null.
        var settings = _settings;
        // AuthModeIndex 1 means API key and 0 means account login. ApiKey prefers a non-blank live
        // key, then PersistedApiKey, then "". ConnectionSummary is chosen from the saved status
        // and check method: a "connected" status in any letter case, checked via "login", gives
        // "Last connection OK: account login.".
        var viewModel = new ImmichUploaderSettingsViewModel
        {
            ServerUrl = settings?.ServerUrl ?? ImmichUploaderSettingsDefaults.DefaultServerUrl,
            AuthModeIndex = (settings?.AuthUsesApiKey == true) ? 1 : 0,
            ApiKeyName = settings?.ApiKeyName ?? Environment.MachineName,
            ApiKey = !string.IsNullOrWhiteSpace(settings?.ApiKey)
                ? settings.ApiKey
                : settings?.PersistedApiKey ?? string.Empty,
            BootstrapEmail = settings?.BootstrapEmail,
            BootstrapPassword = settings?.BootstrapPassword,
            UserId = settings?.UserId,
            UserName = settings?.UserName,
            UserEmail = settings?.UserEmail,
            ServerVersion = settings?.ServerVersion,
            ExternalDomain = settings?.ExternalDomain,
            PasswordLoginEnabled = settings?.PasswordLoginEnabled ?? false,
            OAuthEnabled = settings?.OAuthEnabled ?? false,
            SearchEnabled = settings?.SearchEnabled ?? false,
            DuplicateDetectionEnabled = settings?.DuplicateDetectionEnabled ?? false,
            SidecarSupported = settings?.SidecarSupported ?? false,
            AddToAlbum = settings?.AddToAlbum ?? false,
            AutoCreateAlbum = settings?.AutoCreateAlbum ?? false,
            UseDuplicateCheck = settings?.UseDuplicateCheck ?? false,
            AlbumName = settings?.AlbumName ?? "ZalviDex",
            ShareModeIndex = settings?.ShareModeIndex ?? 0,
            ShareSlug = settings?.ShareSlug,
            UseShareExpiry = settings?.UseShareExpiry ?? false,
            ExpireAfterDays = settings?.ExpireAfterDays ?? "30",
            AllowShareDownload = settings?.AllowShareDownload ?? true,
            AllowShareUpload = settings?.AllowShareUpload ?? false,
            ShowMetadata = settings?.ShowMetadata ?? true,
            ConnectionSummary = string.Equals(settings?.LastKnownConnectionStatus, "connected", StringComparison.OrdinalIgnoreCase)
                ? $"Last connection OK: {(string.Equals(settings?.LastConnectionCheckedVia, "login", StringComparison.OrdinalIgnoreCase) ? "account login" : "MAM-saved API key")}."
                : (string.Equals(settings?.LastConnectionCheckedVia, "login", StringComparison.OrdinalIgnoreCase)
                    ? "Last connection check used account login."
                    : "Last connection check used MAM-saved API key."),
            CapabilitiesSummary = settings?.LastServerCapabilitiesSummary ?? "Capabilities will be shown here after connecting.",
            SharePassword = settings?.SharePassword,
        };

        // In login mode with album adding on, the list starts with an "Auto create album"
        // placeholder that has no ID, and that placeholder is selected. Setting SelectedAlbum runs
        // the view model's change handler, which copies the placeholder's name into AlbumName.
        if (viewModel.AuthModeIndex == 0 && viewModel.AddToAlbum)
        {
            viewModel.AvailableAlbums.Add(new ImmichAlbumOptionViewModel(null, "Auto create album", true));
            viewModel.SelectedAlbum = viewModel.AvailableAlbums[0];
        }

        // Stored as the current view model only once fully built, replacing any earlier one.
        _configViewModel = viewModel;
        return viewModel;
    }

    // Copies the open view model back into _settings and saves it. It does nothing when no config
    // UI is open or the server URL fails to normalize. Any exception is logged rather than thrown,
    // so a save failure can't replace the result or exception of the upload whose finally block
    // calls this.
    private async Task SaveConfigSnapshotAsync()
    {
        try
        {
            if (_configViewModel == null)
            {
                return;
            }

            if (!ImmichServerUrlNormalizer.TryNormalize(_configViewModel.ServerUrl, out var normalizedUrl))
            {
                return;
            }

            _settings.ServerUrl = normalizedUrl;
            _settings.AuthUsesApiKey = _configViewModel.UsesApiKey;
            _settings.ApiKeyName = _configViewModel.ApiKeyName;
            _settings.ApiKey = _configViewModel.ApiKey;
            _settings.BootstrapEmail = _configViewModel.BootstrapEmail;
            _settings.BootstrapPassword = _configViewModel.BootstrapPassword;
            // The key is kept as PersistedApiKey only in API-key mode; in login mode that field is
            // cleared.
            _settings.PersistedApiKey = _configViewModel.UsesApiKey ? _configViewModel.ApiKey : null;
            _settings.UserId = _configViewModel.UserId;
            _settings.UserName = _configViewModel.UserName;
            _settings.UserEmail = _configViewModel.UserEmail;
            _settings.ServerVersion = _configViewModel.ServerVersion;
            _settings.ExternalDomain = _configViewModel.ExternalDomain;
            _settings.PasswordLoginEnabled = _configViewModel.PasswordLoginEnabled;
            _settings.OAuthEnabled = _configViewModel.OAuthEnabled;
            _settings.SearchEnabled = _configViewModel.SearchEnabled;
            _settings.DuplicateDetectionEnabled = _configViewModel.DuplicateDetectionEnabled;
            _settings.SidecarSupported = _configViewModel.SidecarSupported;
            _settings.AddToAlbum = _configViewModel.AddToAlbum;
            _settings.AutoCreateAlbum = _configViewModel.AutoCreateAlbum;
            _settings.UseDuplicateCheck = _configViewModel.UseDuplicateCheck;
            _settings.AlbumName = _configViewModel.AlbumName;
            _settings.ShareModeIndex = _configViewModel.ShareModeIndex;
            _settings.ShareSlug = _configViewModel.ShareSlug;
            _settings.UseShareExpiry = _configViewModel.UseShareExpiry;
            _settings.ExpireAfterDays = _configViewModel.ExpireAfterDays;
            _settings.AllowShareDownload = _configViewModel.AllowShareDownload;
            _settings.AllowShareUpload = _configViewModel.AllowShareUpload;
            _settings.ShowMetadata = _configViewModel.ShowMetadata;
            _settings.SharePassword = _configViewModel.SharePassword;
            // Connection state is derived rather than copied. The status is "connected" only when
            // the view model reports a connection, and the check method is "login" only when the
            // status message mentions account login; otherwise both are null.
            _settings.LastKnownConnectionStatus = _configViewModel.IsConnected ? "connected" : null;
            _settings.LastConnectionCheckedVia = _configViewModel.StatusMessage?.Contains("account login", StringComparison.OrdinalIgnoreCase) == true ? "login" : null;
            // The LastKnown fields mirror the values just saved, with the normalized URL as the
            // address.
            _settings.LastKnownServerAddress = normalizedUrl;
            _settings.LastKnownServerVersion = _configViewModel.ServerVersion;
            _settings.LastKnownUserId = _configViewModel.UserId;
            _settings.LastKnownUserName = _configViewModel.UserName;
            _settings.LastKnownUserEmail = _configViewModel.UserEmail;
            _settings.LastServerCapabilitiesSummary = _configViewModel.CapabilitiesSummary;

            await _settings.SaveAsync();
        }
        catch (Exception ex)
        {
            DebugHelper.WriteLine($"Immich: Failed to save config snapshot: {ex.Message}");
        }
    }

    // Exports the open view model as indented JSON inside the tagged envelope. With no config UI
    // open there is nothing to export, so null is returned.
    public string? GetConfigSettingsJson()
    {
        if (_configViewModel == null)
        {
            return null;
        }

        var envelope = new PluginClipboardEnvelope
        {
            SettingsType = nameof(ImmichUploaderSettingsSnapshot),
            Snapshot = _configViewModel.BuildSnapshot(),
        };

        return JsonConvert.SerializeObject(envelope, Formatting.Indented);
    }

    public void SetConfigSettingsJson(string? json)
    {
        // Blank input, JSON that fails to parse, a wrong SettingsType tag (compared
        // case-sensitively) and a missing snapshot are all ignored without any feedback.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        PluginClipboardEnvelope? envelope;
        try
        {
            envelope = JsonConvert.DeserializeObject<PluginClipboardEnvelope>(json);
        }
        catch
        {
            return;
        }

        if (envelope is null
            || !string.Equals(
                envelope.SettingsType,
                nameof(ImmichUploaderSettingsSnapshot),
                StringComparison.Ordinal)
            || envelope.Snapshot is null)
        {
            return;
        }

        // With no config UI open, the snapshot goes straight into _settings. Null capability flags
        // become false, the status is "connected" only when IsConnected is true, and the check
        // method is "login" when the summary mentions account login.
        if (_configViewModel is null)
        {
            _settings.ServerUrl = envelope.Snapshot.ServerUrl;
            _settings.AuthUsesApiKey = envelope.Snapshot.AuthUsesApiKey;
            _settings.ApiKeyName = envelope.Snapshot.ApiKeyName;
            _settings.ApiKey = envelope.Snapshot.ApiKey;
            _settings.BootstrapEmail = envelope.Snapshot.BootstrapEmail;
            _settings.BootstrapPassword = envelope.Snapshot.BootstrapPassword;
            _settings.UserId = envelope.Snapshot.UserId;
            _settings.UserName = envelope.Snapshot.UserName;
            _settings.UserEmail = envelope.Snapshot.UserEmail;
            _settings.ServerVersion = envelope.Snapshot.ServerVersion;
            _settings.ExternalDomain = envelope.Snapshot.ExternalDomain;
            _settings.PasswordLoginEnabled = envelope.Snapshot.PasswordLoginEnabled ?? false;
            _settings.OAuthEnabled = envelope.Snapshot.OAuthEnabled ?? false;
            _settings.SearchEnabled = envelope.Snapshot.SearchEnabled ?? false;
            _settings.DuplicateDetectionEnabled = envelope.Snapshot.DuplicateDetectionEnabled ?? false;
            _settings.SidecarSupported = envelope.Snapshot.SidecarSupported ?? false;
            _settings.AddToAlbum = envelope.Snapshot.AddToAlbum;
            _settings.AutoCreateAlbum = envelope.Snapshot.AutoCreateAlbum;
            _settings.UseDuplicateCheck = envelope.Snapshot.UseDuplicateCheck;
            _settings.AlbumName = envelope.Snapshot.AlbumName;
            _settings.ShareModeIndex = envelope.Snapshot.ShareModeIndex;
            _settings.ShareSlug = envelope.Snapshot.ShareSlug;
            _settings.UseShareExpiry = envelope.Snapshot.UseShareExpiry;
            _settings.ExpireAfterDays = envelope.Snapshot.ExpireAfterDays;
            _settings.AllowShareDownload = envelope.Snapshot.AllowShareDownload;
            _settings.AllowShareUpload = envelope.Snapshot.AllowShareUpload;
            _settings.ShowMetadata = envelope.Snapshot.ShowMetadata;
            _settings.SharePassword = envelope.Snapshot.SharePassword;
            _settings.LastKnownConnectionStatus = envelope.Snapshot.IsConnected == true ? "connected" : null;
            _settings.LastConnectionCheckedVia = envelope.Snapshot.ConnectionSummary is not null
                && envelope.Snapshot.ConnectionSummary.Contains("account login", StringComparison.OrdinalIgnoreCase)
                    ? "login"
                    : null;
            _settings.LastKnownServerAddress = envelope.Snapshot.ServerUrl;
            _settings.LastKnownServerVersion = envelope.Snapshot.ServerVersion;
            _settings.LastKnownUserId = envelope.Snapshot.UserId;
            _settings.LastKnownUserName = envelope.Snapshot.UserName;
            _settings.LastKnownUserEmail = envelope.Snapshot.UserEmail;
            _settings.LastServerCapabilitiesSummary = envelope.Snapshot.CapabilitiesSummary;
            // The save is started on the thread pool and not awaited, so the method returns before
            // the save finishes.
            _ = Task.Run(_settings.SaveAsync);
            return;
        }

        // With a config UI open, the snapshot only updates the view model; nothing is written to
        // _settings here.
        _configViewModel.ServerUrl = envelope.Snapshot.ServerUrl;
        _configViewModel.AuthModeIndex = envelope.Snapshot.AuthUsesApiKey ? 1 : 0;
        _configViewModel.ApiKeyName = envelope.Snapshot.ApiKeyName;
        _configViewModel.ApiKey = envelope.Snapshot.ApiKey;
        _configViewModel.BootstrapEmail = envelope.Snapshot.BootstrapEmail;
        _configViewModel.BootstrapPassword = envelope.Snapshot.BootstrapPassword;
        _configViewModel.UserId = envelope.Snapshot.UserId;
        _configViewModel.UserName = envelope.Snapshot.UserName;
        _configViewModel.UserEmail = envelope.Snapshot.UserEmail;
        _configViewModel.ServerVersion = envelope.Snapshot.ServerVersion;
        _configViewModel.ExternalDomain = envelope.Snapshot.ExternalDomain;
        _configViewModel.PasswordLoginEnabled = envelope.Snapshot.PasswordLoginEnabled ?? false;
        _configViewModel.OAuthEnabled = envelope.Snapshot.OAuthEnabled ?? false;
        _configViewModel.SearchEnabled = envelope.Snapshot.SearchEnabled ?? false;
        _configViewModel.DuplicateDetectionEnabled = envelope.Snapshot.DuplicateDetectionEnabled ?? false;
        _configViewModel.SidecarSupported = envelope.Snapshot.SidecarSupported ?? false;
        _configViewModel.AddToAlbum = envelope.Snapshot.AddToAlbum;
        _configViewModel.AutoCreateAlbum = envelope.Snapshot.AutoCreateAlbum;
        _configViewModel.UseDuplicateCheck = envelope.Snapshot.UseDuplicateCheck;
        _configViewModel.AlbumName = envelope.Snapshot.AlbumName;
        // The album is matched among the listed albums by saved ID first, otherwise by name
        // ignoring case; no match leaves SelectedAlbum null. A match also replaces AlbumName with
        // that album's name through the change handler.
        _configViewModel.SelectedAlbum = envelope.Snapshot.SelectedAlbumId.HasValue
            ? _configViewModel.AvailableAlbums.FirstOrDefault(item => item.Id == envelope.Snapshot.SelectedAlbumId.Value)
            : _configViewModel.AvailableAlbums.FirstOrDefault(item => string.Equals(item.Name, envelope.Snapshot.AlbumName, StringComparison.OrdinalIgnoreCase));
        _configViewModel.ShareModeIndex = envelope.Snapshot.ShareModeIndex;
        _configViewModel.ShareSlug = envelope.Snapshot.ShareSlug;
        _configViewModel.UseShareExpiry = envelope.Snapshot.UseShareExpiry;
        _configViewModel.ExpireAfterDays = envelope.Snapshot.ExpireAfterDays;
        _configViewModel.AllowShareDownload = envelope.Snapshot.AllowShareDownload;
        _configViewModel.AllowShareUpload = envelope.Snapshot.AllowShareUpload;
        _configViewModel.ShowMetadata = envelope.Snapshot.ShowMetadata;
        _configViewModel.SharePassword = envelope.Snapshot.SharePassword;
        _configViewModel.CapabilitiesSummary = envelope.Snapshot.CapabilitiesSummary ?? "Capabilities will be shown here after connecting.";
        // Only the IsConnected flag carries over, so the summary becomes a fixed text rather than
        // the copied one.
        _configViewModel.ConnectionSummary = envelope.Snapshot.IsConnected == true
            ? "Connection restored."
            : "Connectivity will be shown here.";
    }

    private void FillMissingSettingsDefaults()
    {
        var settings = _settings;
        if (settings != null)
        {
            // ??= fills only null values; blank strings are kept as they are.
            settings.AlbumName ??= "ZalviDex";
            settings.ExpireAfterDays ??= "30";
            settings.ServerUrl ??= ImmichUploaderSettingsDefaults.DefaultServerUrl;
            settings.ApiKeyName ??= Environment.MachineName;
        }
    }

    // Host entry point. It blocks on UploadAsync and turns any exception, such as an
    // ImmichApiException from the upload request, into a failed result whose Response holds the
    // message.
    public override UploadResult Upload(Stream stream, string fileName)
    {
        try
        {
            // Run async method synchronously
            return UploadAsync(stream, fileName).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DebugHelper.WriteLine($"Immich: Upload failed: {ex.Message}");
            return new UploadResult
            {
                IsSuccess = false,
                Response = $"Immich upload failed: {ex.Message}"
            };
        }
    }

    private async Task<UploadResult> UploadAsync(Stream stream, string fileName)
    {
        // A null _settings falls back to a new settings object, so the rest of the method needs no
        // null checks.
        var settings = _settings ?? new ImmichUploaderSettings();
        var serverUrl = ImmichServerUrlNormalizer.Normalize(settings.ServerUrl);

        // This early return happens before the try block, so no config snapshot is saved in this
        // case.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return new UploadResult { IsSuccess = false, Response = "Immich Server URL is not configured." };
        }

        if (string.IsNullOrWhiteSpace(settings.ApiKeyName))
        {
            settings.ApiKeyName = Environment.MachineName;
        }

        // Rewinds a seekable stream; a non-seekable stream is used from its current position.
        if (stream.CanSeek) stream.Position = 0;

        var client = new ImmichHttpClient(settings);
        var result = new UploadResult();

        try
        {
            // 1. Get MIME Type
            string mimeType = GetMimeType(fileName);

            // 2. Calculate SHA1 (Required for Deduplication/BulkCheck)
            // Note: Stream must be readable multiple times. For MemoryStream/FileStream it's fine.
            string sha1Hash = CalculateSha1(stream);

            // 3. Handle Album & Visibility logic
            HashSet<string> uploadedAssetIds = new HashSet<string>();

            // The album pre-check runs only when both album options are on and the duplicate check
            // is off.
            bool isVisibilityUpload = settings.AddToAlbum && settings.AutoCreateAlbum;

            if (isVisibilityUpload && settings.UseDuplicateCheck)
            {
                isVisibilityUpload = false;
                DebugHelper.WriteLine("Immich: Create album is disabled when duplicate check is enabled.");
            }

            if (isVisibilityUpload)
            {
                DebugHelper.WriteLine("Immich: Performing visibility upload");

                // Candidates come from the AlbumConfig setting, which holds one or more asset
                // GUIDs (see GetAlbumAssetIds).
                var candidateAssetIds = GetAlbumAssetIds(settings);
                if (candidateAssetIds.Count > 0)
                {
                    // Optimization: If only 1 candidate, just check that one.
                    if (candidateAssetIds.Count == 1)
                    {
                        // Check if this asset still exists on the server
                        var asset = await client.GetAssetAsync(candidateAssetIds.First().ToString());
                        // GetAssetAsync returns null on any error as well as for a missing asset,
                        // so both cases skip the ID.
                        if (asset != null)
                        {
                            uploadedAssetIds.Add(candidateAssetIds.First().ToString());
                        }
                        else
                        {
                            DebugHelper.WriteLine("Immich: Skipping missing asset: " + candidateAssetIds.First());
                        }
                    }
                    else
                    {
                        // Bulk Check
                        var keys = candidateAssetIds.Select(id => new ImmichBulkUploadCheck.ImmichBulkUploadCheckItem
                        {
                            assetId = id.ToString(),
                            checksum = string.Empty
                        }).ToArray();

                        // Each ID is sent with an empty checksum. Only results that name an asset
                        // and report a reject with the duplicate reason are kept, and the kept set
                        // replaces uploadedAssetIds; a null reply leaves it empty. Unlike the
                        // single-ID path, an error reply throws and fails the whole upload.
                        var bulkResult = await client.BulkUploadCheckAsync(keys);
                        var validIds = new HashSet<string>();

                        if (bulkResult?.Results != null)
                        {
                            foreach (var item in bulkResult.Results)
                            {
                                if (!string.IsNullOrEmpty(item.AssetId) &&
                                    item.Action == ImmichBulkUploadCheck.ASSET_ACTION_REJECT &&
                                    item.Reason == ImmichBulkUploadCheck.ASSET_REASON_DUPLICATE)
                                {
                                    validIds.Add(item.AssetId);
                                }
                            }
                        }
                        uploadedAssetIds = validIds;
                    }
                }
            }

            if (settings.AddToAlbum)
            {
                var albumName = settings.GetSanitizedAlbumName();

                // When nothing was collected above, every asset currently in the named album is
                // collected instead, paged through search/metadata. These IDs feed the album log
                // in step 6.
                if (uploadedAssetIds.Count == 0)
                {
                    // Album Auto-Create Logic
                    var assetCandidates = await client.GetAllAlbumAssetsAsync(albumName);
                    if (assetCandidates.Length > 0)
                    {
                        uploadedAssetIds = new HashSet<string>(assetCandidates.Select(c => c.Id));
                        foreach (var id in assetCandidates.Select(c => c.Id))
                        {
                            DebugHelper.WriteLine($"Immich: Found asset in album '{albumName}': {id}");
                        }
                    }
                }
            }

            // 4. Duplicate Check
            string? assetId = null;

            // The file name is sent as the item ID and the SHA-1 as the checksum.
            if (settings.UseDuplicateCheck)
            {
                var key = new ImmichBulkUploadCheck.ImmichBulkUploadCheckItem
                {
                    assetId = fileName,
                    checksum = sha1Hash
                };

                // A non-null AssetId in the result is taken as the existing copy, and the upload
                // is skipped. A failed check returns null, so the file is then uploaded as usual.
                var resultItem = await client.CheckBulkUploadAsync(key);
                var duplicateId = resultItem?.AssetId;
                DebugHelper.WriteLine($"Immich Result: {duplicateId}");

                if (duplicateId is not null)
                {
                    assetId = duplicateId;
                }
            }

            // 5. Upload if not duplicate
            if (assetId == null)
            {
                // Uploads with default timestamps and no sidecar. An error reply throws, and
                // Upload turns that into a failed result.
                var uploadResponse = await client.UploadAssetAsync(stream, fileName, mimeType, sha1Hash);
                assetId = uploadResponse.Id;

                DebugHelper.WriteLine($"Immich upload result: {uploadResponse.Status}");
                DebugHelper.WriteLine($"Immich file ID: {uploadResponse.Id}");
            }

            // 6. Add asset to album if needed
            if (settings.AddToAlbum && assetId != null)
            {
                var albumName = settings.GetSanitizedAlbumName();
                // The album is found by name through GetAlbumAsync, which takes the first album of
                // the filtered list.
                var album = await client.GetAlbumAsync(albumName);

                // Check if asset is missing from album (Sync)
                if (album != null && (album.AssetCount ?? 0) > 0)
                {
                    // The details fetched here are used only for logging: each member not in
                    // uploadedAssetIds is written to the debug log.
                    var albumDetails = await client.GetAlbumInfoAsync(album.Id);
                    // Clean assets: remove null assets (deleted/trashed)
                    var albumAssets = albumDetails.Assets?.Where(x => x != null).Select(x => x.Id).ToList() ?? new List<string>();

                    foreach (var albumAssetId in albumAssets)
                    {
                        DebugHelper.WriteLine("Immich Album Asset ID: " + albumAssetId);

                        if (!uploadedAssetIds.Contains(albumAssetId))
                        {
                            DebugHelper.WriteLine($"Immich Album has other asset: {albumAssetId}");
                        }
                    }
                }

                // A missing album is created with the asset already in it, and that asset becomes
                // its thumbnail. If the create call returns null, the thumbnail request is sent
                // with Guid.Empty.
                if (album == null)
                {
                    DebugHelper.WriteLine("Immich Album not found, creating album: " + albumName);
                    var newAlbum = await client.CreateAlbumAsync(albumName, new[] { assetId });
                    DebugHelper.WriteLine("Immich Album created: " + newAlbum?.Id);
                    await client.SetAlbumThumbnailAsync(newAlbum?.Id ?? Guid.Empty, assetId);
                    DebugHelper.WriteLine("Immich Album thumbnail set: " + assetId);
                }
                else
                {
                    // Membership is checked on a fresh detail fetch only when the album reports
                    // assets. An empty album or a null AssetCount counts as not containing the
                    // asset, so the asset is added.
                    bool isAssetInAlbum = (album.AssetCount ?? 0) > 0 &&
                                          (await client.GetAlbumInfoAsync(album.Id)).Assets?.Any(x => x?.Id == assetId) == true;

                    if (!isAssetInAlbum)
                    {
                        DebugHelper.WriteLine($"Immich: Asset {assetId} not found in '{albumName}', adding.");
                        await client.AddAssetsToAlbumAsync(album.Id, new[] { assetId });
                        DebugHelper.WriteLine("Immich Asset added to Album: " + assetId);
                    }
                }
            }

            // 7. Optional: Create Shared Link
            ImmichSharedLinkResponse? sharedLink = null;
            if (settings.ShareModeIndex > 0 && assetId != null)
            {
                DebugHelper.WriteLine("Immich: Creating shared link");

                // ShareModeIndex 0 means no link, 1 an INDIVIDUAL link and any other value an
                // ALBUM link; mode 3 also sends ShareSlug.
                var type = settings.ShareModeIndex == 1 ? "INDIVIDUAL" : "ALBUM";
                Guid? albumId = null;

                // For an album link the album is looked up again by name. If none is found,
                // albumId stays null and CreateSharedLinkAsync sends Guid.Empty.
                if (type == "ALBUM")
                {
                    var albumName = settings.GetSanitizedAlbumName();
                    var album = await client.GetAlbumAsync(albumName);
                    albumId = album?.Id;
                }

                DateTimeOffset? expiresAt = null;
                // Expiry needs both the flag and a whole-number day count: "30" gives now plus 30
                // days in UTC, while a value such as "abc" or "2.5" means no expiry.
                if (settings.UseShareExpiry && int.TryParse(settings.ExpireAfterDays, out int days))
                {
                    expiresAt = DateTimeOffset.UtcNow.AddDays(days);
                }

                // The asset ID is sent for both link types. The password and slug are trimmed, and
                // blank values dropped, by CreateSharedLinkAsync.
                sharedLink = await client.CreateSharedLinkAsync(
                    type: type,
                    description: $"Shared by ZalviDex at {DateTime.Now}",
                    password: settings.SharePassword,
                    exposeMetadata: settings.ShowMetadata,
                    slug: settings.ShareModeIndex == 3 ? settings.ShareSlug : null,
                    expiresAt: expiresAt,
                    assetIds: assetId != null ? new[] { assetId } : null,
                    albumId: albumId,
                    allowDownload: settings.AllowShareDownload,
                    allowUpload: settings.AllowShareUpload);
            }

            string url;
            // A link with a key gives "<server>/share/<key>". Otherwise, including when no link
            // was requested, "photos/<assetId>" is appended directly to the normalized server URL.
            if (sharedLink != null && !string.IsNullOrWhiteSpace(sharedLink.Key))
            {
                url = $"{serverUrl.TrimEnd('/')}/share/{sharedLink.Key}";
            }
            else
            {
                url = $"{serverUrl}photos/{assetId}";
            }

            result.URL = url;
            result.IsSuccess = true;
            DebugHelper.WriteLine($"Immich: Upload successful, set result URL: {url}");
        }
        finally
        {
            // Runs on success and on exceptions, so the open config UI's current state is saved
            // after every upload attempt that reached the try block.
            await SaveConfigSnapshotAsync();
        }

        return result;
    }

    // Hashes from the start when the stream can seek, then rewinds so the upload can read it
    // again. The result is 40 lowercase hex characters.
    private string CalculateSha1(Stream stream)
    {
        if (stream.CanSeek) stream.Position = 0;
        using var sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(stream);
        if (stream.CanSeek) stream.Position = 0;
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private string GetMimeType(string fileName)
    {
        // Simple extension based mapping
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Matching uses the lowercased extension, so "photo.JPG" gives image/jpeg. Any extension
        // not listed, and a name with no extension, gives application/octet-stream.
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            _ => "application/octet-stream",
        };
    }

    // Parses AlbumConfig, which is either a JSON array of GUID strings or a single GUID; an empty
    // config gives an empty list.
    private List<Guid> GetAlbumAssetIds(ImmichUploaderSettings settings)
    {
        var ids = new List<Guid>();
        var config = settings.AlbumConfig;

        if (string.IsNullOrEmpty(config)) return ids;

        if (config.StartsWith("["))
        {
            try
            {
                // A null array element becomes Guid.Empty. An element that is not a GUID, or JSON
                // that fails to parse, throws into the empty catch, and the whole list is dropped.
                var list = JsonConvert.DeserializeObject<List<string>>(config);
                ids = list?.Select(e => Guid.Parse(e ?? Guid.Empty.ToString())).ToList() ?? ids;
            }
            catch { }
        }
        else
        {
            // A single value that is not a GUID yields an empty list rather than an error.
            if (Guid.TryParse(config, out var guid))
            {
                ids.Add(guid);
            }
        }

        return ids;
    }
}
