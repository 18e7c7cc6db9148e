namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Direction of a gradient fill.
    /// </summary>
    public enum GradientDirection
    {
        /// <summary>
        /// Directions the gradient runs along when a fill is drawn.
        /// </summary>
        Horizontal,
        Vertical,
        ForwardDiagonal,
        BackwardDiagonal
    }
}
