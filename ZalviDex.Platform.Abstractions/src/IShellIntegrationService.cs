/*
 * Pairs each shell integration with a Supports flag, a state query and a setter; the context-menu
 * and send-to setters return a bool, while the plugin setter returns nothing.
 */
namespace ZalviDex.Platform.Abstractions
{
    public interface IShellIntegrationService
    {
        bool SupportsPluginExtensionRegistration { get; }

        bool SupportsContextMenuIntegration { get; }

        bool SupportsSendToIntegration { get; }

        bool IsPluginExtensionRegistered();

        void SetPluginExtensionRegistration(bool register);

        bool IsContextMenuIntegrationEnabled();

        bool SetContextMenuIntegration(bool enable);

        bool IsSendToIntegrationEnabled();

        bool SetSendToIntegration(bool enable);
    }
}
