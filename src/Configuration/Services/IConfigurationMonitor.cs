using System;

namespace Assets.Core.Configuration.Services
{
    public interface IConfigurationMonitor<out T>
    {
        T CurrentValue { get; }

        /// <summary>
        /// Raised after <see cref="CurrentValue" /> has changed.
        /// </summary>
        event Action Changed;
    }
}
