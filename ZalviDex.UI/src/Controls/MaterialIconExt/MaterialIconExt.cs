using Material.Icons.Avalonia;

namespace ZalviDex.UI.Controls.MaterialIconExt
{
    /// <summary>
    /// The Material icon control under the name the views use; it takes MaterialIcon's theme.
    /// </summary>
    public class MaterialIconExt : MaterialIcon
    {
        protected override Type StyleKeyOverride => typeof(MaterialIcon);
    }
}
