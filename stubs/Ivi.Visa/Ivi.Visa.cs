// Stand-in for Ivi.Visa (IVI Foundation VISA.NET, not served by any registry here): the three serial enums the modules use.
using System;

namespace Ivi.Visa
{
    public enum SerialStopBitsMode
    {
        One = 10
    }

    /// <summary>
    /// Only None here; VISA.NET's SerialParity also has Odd, Even, Mark and Space.
    /// </summary>
    public enum SerialParity
    {
        None
    }

    [Flags]
    public enum SerialFlowControlModes
    {
        None = 0
    }
}
