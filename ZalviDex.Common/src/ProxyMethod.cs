namespace ZalviDex.Common
{
    /// <summary>
    /// How uploads reach the network: directly, through the system proxy, or through the proxy set in the settings.
    /// </summary>
    public enum ProxyMethod
    {
        None,
        Automatic,
        Manual
    }
}
