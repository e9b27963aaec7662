namespace ZalnoTia.CardReport
{
    /// <summary>
    /// A Hauppauge device that Windows knows, as its key under the registry's
    /// Enum key describes it, numbered in the order the report lists it.
    /// </summary>
    internal sealed class DeviceRecord
    {
        public string InstanceId = "";
        public string Description = "";
        public string[] HardwareIds = new string[0];
        public string[] CompatibleIds = new string[0];
        public string Service;
        public string Maker;
        /// <summary>The device's key under the Class key, or null.</summary>
        public string DriverKey;
        /// <summary>Whether the configuration manager finds the device now.</summary>
        public bool Present;
        public int Number;
    }
}
