/*
 * Defines the two digital filter types, each carrying a readable Description attribute.
 */
namespace PrisaDex.Enums
{
    using PrisaDex.MLInfrastructure;
    using System.ComponentModel;

    [Scriptable]
    public enum DigitalFilterType
    {
        [Description("Moving")]
        Moving,

        [Description("Repeating")]
        Repeating,
    }
}
