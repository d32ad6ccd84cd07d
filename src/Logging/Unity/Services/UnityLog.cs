using Assets.Core.Logging.Services;
using UnityEngine;

namespace Assets.Core.Logging.Unity.Services
{
    /// <summary>
    /// Writes through Unity's console.
    /// </summary>
    public class UnityLog : ILog
    {
        /// <inheritdoc />
        public void Info(string message) => Debug.Log(message);

        /// <inheritdoc />
        public void Error(string message) => Debug.LogError(message);
    }
}
