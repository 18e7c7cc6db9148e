namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Platform-neutral font specification.
    /// </summary>
    public class FontSpec
    {
        /// <summary>
        /// Font family name (e.g., "Segoe UI", "Arial", "Helvetica").
        /// </summary>
        public string FamilyName { get; set; } = "Arial";

        /// <summary>
        /// Font size in points.
        /// </summary>
        public float Size { get; set; } = 12f;

        /// <summary>
        /// Font style.
        /// </summary>
        public FontStyleSpec Style { get; set; } = FontStyleSpec.Regular;
    }

    /// <summary>
    /// Platform-neutral font style specification.
    /// </summary>
    public enum FontStyleSpec
    {
        /// <summary>
        /// Regular (normal weight, upright).
        /// </summary>
        Regular,

        /// <summary>
        /// Bold weight.
        /// </summary>
        Bold,

        /// <summary>
        /// Italic style.
        /// </summary>
        Italic,

        /// <summary>
        /// Bold and italic.
        /// </summary>
        BoldItalic
    }
}
