/*
 * Lists the three triax inner-shield settings, whose display texts are Disabled, Output Low and
 * Guard.
 */
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    public enum TriaxInnerShield
    {
        [Description("Disabled")]
        Disabled,

        [Description("Output Low")]
        Olow,

        [Description("Guard")]
        Guarded
    }
}
