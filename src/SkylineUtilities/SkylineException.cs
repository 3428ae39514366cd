using System;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// An error raised by Skyline code itself, as opposed to one from the framework.
    /// </summary>
    public class SkylineException : Exception
    {
        public SkylineException(string message) : base(message)
        {
        }
    }
}
