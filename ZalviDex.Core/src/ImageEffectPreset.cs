using VelveVik.ImageEditor.Core.ImageEffects;

namespace ZalviDex.Core
{
    /// <summary>
    /// A named set of image effects; the defaults are the ones ImageEffectPresetManager creates.
    /// </summary>
    public class ImageEffectPreset
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; } = string.Empty;

        public bool IsDefault { get; set; }

        public List<ImageEffect> Effects { get; set; } = new();
    }

    /// <summary>
    /// The image editor's modes, which name the default presets.
    /// </summary>
    public static class ImageEffectModeHelper
    {
        public static class ModeNames
        {
            public const string Annotate = "Annotate";
            public const string Stickers = "Stickers";
            public const string Watermark = "Watermark";
        }
    }
}
