using Avalonia.Input;
using ZalviDex.Common;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core
{
    /// <summary>
    /// The workflow list (Workflows.json in the personal folder) and the registration of its hotkeys.
    /// </summary>
    public sealed class HotkeyManager
    {
        private X11HotkeyService? _x11;
        private bool _x11Tried;

        public static HotkeyManager Instance { get; } = new();

        public static string FilePath => Path.Combine(SettingsManager.PersonalFolder, "Workflows.json");

        public List<HotkeySettings> Workflows { get; set; } = CreateDefaults();

        /// <summary>
        /// Raised on the hotkey thread when a registered hotkey is pressed.
        /// </summary>
        public event Action<HotkeySettings>? HotkeyTriggered;

        public event Action? HotkeysRegistered;

        public static List<HotkeySettings> CreateDefaults() =>
        [
            new() { Job = "Capture full screen", Hotkey = new() { Key = Key.PrintScreen } },
            new() { Job = "Capture region", Hotkey = new() { Key = Key.PrintScreen, Modifiers = KeyModifiers.Control } },
            new() { Job = "Capture window", Hotkey = new() { Key = Key.PrintScreen, Modifiers = KeyModifiers.Alt } },
            new() { Job = "Recording", Hotkey = new() { Key = Key.PrintScreen, Modifiers = KeyModifiers.Shift } },
        ];

        public void Load() => Workflows = SettingsManager.ReadJson<List<HotkeySettings>>(FilePath) ?? CreateDefaults();

        public void Save() => SettingsManager.WriteJson(FilePath, Workflows);

        /// <summary>
        /// Grabs every workflow's hotkey again. A hotkey that an earlier workflow already uses, or that another
        /// program holds, fails.
        /// </summary>
        public void RegisterHotkeys()
        {
            if (!_x11Tried)
            {
                _x11Tried = true;
                _x11 = X11HotkeyService.TryCreate();
                if (_x11 != null) _x11.Pressed += OnPressed;
            }
            var grab = new List<HotkeyInfo>();
            foreach (var workflow in Workflows)
            {
                var hotkey = workflow.Hotkey;
                if (hotkey.IsEmpty)
                {
                    hotkey.Status = HotkeyStatus.NotConfigured;
                }
                else if (grab.Any(hotkey.Matches))
                {
                    hotkey.Status = HotkeyStatus.Failed;
                    DebugHelper.WriteLine($"Hotkey {hotkey} of \"{workflow.Job}\" is already used by another workflow.");
                }
                else
                {
                    hotkey.Status = HotkeyStatus.UnsupportedPlatform;
                    grab.Add(hotkey);
                }
            }
            _x11?.Register(grab);
            foreach (var hotkey in grab.Where(h => h.Status == HotkeyStatus.Failed))
            {
                DebugHelper.WriteLine($"Hotkey {hotkey} is held by another program.");
            }
            HotkeysRegistered?.Invoke();
        }

        /// <summary>
        /// Releases every grab, so a hotkey recorder receives the keys; RegisterHotkeys grabs them again.
        /// </summary>
        public void Suspend() => _x11?.Register([]);

        /// <summary>
        /// Whether no other workflow uses the hotkey and no other program holds it; registers nothing.
        /// </summary>
        public bool IsHotkeyFree(HotkeyInfo hotkey, HotkeySettings? except = null) =>
            !Workflows.Any(w => w != except && w.Hotkey.Matches(hotkey)) && (_x11?.IsFree(hotkey) ?? true);

        private void OnPressed(HotkeyInfo hotkey)
        {
            var workflow = Workflows.FirstOrDefault(w => w.Hotkey == hotkey);
            if (workflow != null)
            {
                DebugHelper.WriteLine($"Hotkey {hotkey} pressed: {workflow.Job}");
                HotkeyTriggered?.Invoke(workflow);
            }
        }
    }
}
