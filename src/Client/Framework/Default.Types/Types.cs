/*
 * Connection states for status events, and keys of login context values.
 */
namespace PELDEBEX.Client.Framework.Default.Types
{
    public enum ConnectionStatus
    {
        Connected,
        Disconnected
    }

    public enum ContextStringKey
    {
        WorkingUrl,
        UserId
    }
}
