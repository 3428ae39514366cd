namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Values shared by every Skyline program.
    /// </summary>
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// The group of a service instance that was started without "name.group".
        /// </summary>
        public static readonly string DefaultServiceGroupName = "Default";
    }
}
