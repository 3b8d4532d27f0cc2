// Stand-in for the Jotunn library: its GUID, the config synchronization event, which the host raises
// once the server's values stand in the client's config, and the configuration manager's attributes.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Managers
{
    public static class SynchronizationManager
    {
        public static event EventHandler<Utils.ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void RaiseConfigurationSynchronized() =>
            OnConfigurationSynchronized?.Invoke(null, new Utils.ConfigurationSynchronizationEventArgs());
    }
}

public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? ReadOnly;
}
