/*
 * Names the two terminal sets, Front and Rear, each with its display text.
 */
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    public enum Terminals
    {
        [Description("Front")]
        Front,

        [Description("Rear")]
        Rear
    }
}
