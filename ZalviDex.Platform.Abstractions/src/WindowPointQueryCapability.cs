namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// How far the platform can find the window under a point, and why.
    /// </summary>
    public readonly record struct WindowPointQueryCapability(WindowPointQuerySupportLevel SupportLevel, string Reason);
}
