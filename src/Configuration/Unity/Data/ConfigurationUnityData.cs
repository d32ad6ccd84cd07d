namespace Assets.Core.Configuration.Unity.Data
{
    public class ConfigurationUnityData
    {
        public static ConfigurationUnityData Instance { get; } = new ConfigurationUnityData();

        /// <summary>
        /// Time of the last analytics send, in round-trip ("O") format.
        /// </summary>
        public string AnalyticsLastFlush;
    }
}
