/*
 * Defines the two digital filter modes, each with a display description, for use from scripts.
 */
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    public enum DigitalFilterType
    {
        [Description("Moving")]
        Moving,

        [Description("Repeating")]
        Repeating
    }
}
