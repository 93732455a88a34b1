// Stand-in for SciChart (not served by any registry here): only the members that the Keithley modules call.
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}

namespace SciChart.Data.Model
{
    public class LambdaDataChannel<TX, TY>
    {
        public TY Value { get; set; }
    }
}
