using VelveVik.ImageEditor.Core.ImageEffects;

namespace ZalviDex.Core.Managers
{
    public static class ImageEffectPresetManager
    {
        /// <summary>
        /// A fresh list with one default preset per image editor mode.
        /// </summary>
        public static List<ImageEffectPreset> CreateDefaultPresets() =>
        [
            new ImageEffectPreset { Name = ImageEffectModeHelper.ModeNames.Annotate, IsDefault = true },
            new ImageEffectPreset { Name = ImageEffectModeHelper.ModeNames.Stickers, IsDefault = true },
            new ImageEffectPreset { Name = ImageEffectModeHelper.ModeNames.Watermark, IsDefault = true, Effects = [new TextWatermarkEffect()] },
        ];
    }
}
