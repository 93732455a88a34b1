// Stand-in for the host MCSPlatform (PrisaDex), PrisaDex.MLInfrastructure.*: the shared helpers, enums, logger,
// validator base and Prism extensions, with only the members the modules call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FluentValidation;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.MLInfrastructure
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ScriptableAttribute : Attribute { }

    public abstract class FluentValidator<T> : AbstractValidator<T> { }

    public static class MathHelper
    {
        /// <summary> Tolerant comparison; NaN (auto range) equals NaN. </summary>
        public static bool AreEqual(this double a, double b)
        {
            if (double.IsNaN(a) || double.IsNaN(b)) return double.IsNaN(a) && double.IsNaN(b);
            return a == b || Math.Abs(a - b) <= 1e-9 * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        public static double FromRms(double rms) => rms * Math.Sqrt(2);
    }

    public static class Utilities
    {
        /// <summary> Subscribes the handler to PropertyChanged without keeping the handler's owner alive. </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, EventHandler<PropertyChangedEventArgs> handler)
        {
            var target = new WeakReference(handler.Target);
            var method = handler.Method;
            PropertyChangedEventHandler forwarder = null;
            forwarder = (sender, e) =>
            {
                var owner = target.Target;
                if (owner == null && !method.IsStatic)
                {
                    source.PropertyChanged -= forwarder;
                    return;
                }
                try
                {
                    method.Invoke(owner, new[] { sender, e });
                }
                catch (TargetInvocationException exception)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            };
            source.PropertyChanged += forwarder;
        }
    }

    public static class EngineeringNotationWithUnitPrefix
    {
        [Flags]
        public enum OptionFlags
        {
            RoundedToRequestedDigitsMask = 1,
            AddPrefixSpace = 2,
            UseSiPrefixes = 4,
            PrefixWithoutSpace = 8,
            AddSpaceBeforeUnit = 16
        }

        private const string Prefixes = "yzafpnµm kMGTPEZY";

        /// <summary> Formats the value to the significant digits, scaled to an SI prefix (e.g. 0.00123 → "1.23 m"). </summary>
        public static string ToEngineeringNotationWithUnitPrefix(this double value, int significantDigits, OptionFlags options)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return value.ToString(CultureInfo.InvariantCulture);
            var exponent = value == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
            exponent = Math.Max(-24, Math.Min(24, exponent));
            var mantissa = value / Math.Pow(10, exponent);
            var integerDigits = Math.Abs(mantissa) < 1 ? 1 : (int)Math.Floor(Math.Log10(Math.Abs(mantissa))) + 1;
            var decimals = Math.Max(0, significantDigits - integerDigits);
            mantissa = Math.Round(mantissa, decimals);
            if (Math.Abs(mantissa) >= 1000 && exponent < 24)
            {
                exponent += 3;
                mantissa /= 1000;
                decimals = Math.Max(0, significantDigits - 1);
            }
            var prefix = Prefixes[exponent / 3 + 8].ToString().Trim();
            var space = options.HasFlag(OptionFlags.PrefixWithoutSpace) ? string.Empty : " ";
            return mantissa.ToString("F" + decimals, CultureInfo.InvariantCulture) + space + prefix;
        }
    }

    public static class EnumExtensions
    {
        /// <summary> The value's [Description] text, else its name. </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary> (description, value) for each value of the enum type, less the excluded ones. </summary>
        public static List<KeyValuePair<string, Enum>> ToKeyValueList(this Type enumType, params Enum[] excluded) =>
            Enum.GetValues(enumType).Cast<Enum>().Where(v => !excluded.Contains(v))
                .Select(v => new KeyValuePair<string, Enum>(v.GetDescription(), v)).ToList();

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
    }

    public static class ImageResourceLoader
    {
        /// <summary> The named image as a WPF Image control. </summary>
        public static Image LoadImageFromAssembly(string assemblyName, string resourceName)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(LoadBitmapFromAssembly(assemblyName, resourceName));
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return new Image { Source = bitmap };
        }

        /// <summary> The bytes of the named WPF Resource (in the assembly's .g.resources). </summary>
        public static byte[] LoadBitmapFromAssembly(string assemblyName, string resourceName)
        {
            var assembly = Assembly.Load(assemblyName);
            using (var resources = new ResourceReader(assembly.GetManifestResourceStream(assemblyName + ".g.resources")))
            {
                resources.GetResourceData(Uri.EscapeUriString(resourceName).ToLowerInvariant(), out _, out var data);
                var length = BitConverter.ToInt32(data, 0);
                return data.Skip(4).Take(length).ToArray();
            }
        }
    }

    public static class SerializerKnownTypes
    {
        private static readonly Dictionary<Type, List<Type>> KnownTypes = new Dictionary<Type, List<Type>>();

        public static void RegisterType(Type containerType, Type knownType)
        {
            if (!KnownTypes.TryGetValue(containerType, out var types)) KnownTypes[containerType] = types = new List<Type>();
            if (!types.Contains(knownType)) types.Add(knownType);
        }

        /// <summary> The DataContract known types of the container type. </summary>
        public static IEnumerable<Type> GetKnownTypes(Type containerType) =>
            KnownTypes.TryGetValue(containerType, out var types) ? types : Enumerable.Empty<Type>();
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum Category { Debug, Exception, Info, Notice }

    public enum Priority { None }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority = Priority.None);
    }

    /// <summary> The host's logger: writes each entry to the console. </summary>
    public class ConsoleLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority = Priority.None) => Console.WriteLine($"{category}: {message}");
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public enum DataType { Double, NumericalDouble, Numerical, Numeric, Text }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message) { }

        public OperationFailedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    public static class ModelsNamespace { }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    public static class ContainerProviderExtensions
    {
        /// <summary> Registers what the factory makes, so that constructors asking for a T get it. </summary>
        public static void RegisterCustomFactory<T>(this IContainerProvider container, Func<T> factory) =>
            ((IContainerExtension)container).RegisterInstance(typeof(T), factory());
    }

    public static class NavigationUtility
    {
        public static void Callback(NavigationResult result)
        {
            if (result.Result != true) Console.Error.WriteLine("Navigation failed.");
        }
    }

    public class NavigationReturnParameter
    {
        public object ReturnValue { get; set; }
    }
}
