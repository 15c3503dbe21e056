// Stand-in for the host's infrastructure library (PrisaDex.MLInfrastructure): the special number
// types with their JSON converters, the [Scriptable] marker, the JSON helper, the logger and the
// small extensions that the module calls. Only the members the module uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Marks what a user script may call.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    /// <summary>JSON text to and from objects, with the given converters.</summary>
    public static class JsonSerializer<T>
    {
        public static T CreateFromString(string json, params JsonConverter[] converters)
        {
            return JsonConvert.DeserializeObject<T>(json, converters);
        }

        public static string SaveToString(T value, params JsonConverter[] converters)
        {
            return JsonConvert.SerializeObject(value, converters);
        }
    }

    /// <summary>Floating point comparison within a relative tolerance.</summary>
    public static class MathHelper
    {
        /// <summary>Equal to the given number of significant digits.</summary>
        public static bool AreEqual(this double a, double b, int significantDigits = 12)
        {
            if (a.Equals(b)) return true;
            return Math.Abs(a - b) <= Math.Pow(10, -significantDigits) * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        public static bool AreEqual(this double? a, double? b, int significantDigits = 12)
        {
            return a.HasValue && b.HasValue ? a.Value.AreEqual(b.Value, significantDigits) : a.HasValue == b.HasValue;
        }
    }

    /// <summary>Event subscriptions that do not keep the subscriber alive (plain subscriptions here).</summary>
    public static class Utilities
    {
        /// <summary>
        /// In this stub the source holds an ordinary strong reference to the handler, so the
        /// subscriber stays reachable for as long as the source does, or until
        /// RemoveWeakPropertyChangedHandler is called with an equal delegate; the real helper, as
        /// the summary above says, does not keep the subscriber alive.
        /// </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (source != null) source.PropertyChanged += handler;
        }

        public static void RemoveWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (source != null) source.PropertyChanged -= handler;
        }

        public static void AddWeakCollectionChangedHandler(this INotifyCollectionChanged source, NotifyCollectionChangedEventHandler handler)
        {
            if (source != null) source.CollectionChanged += handler;
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items.ToList()) collection.Add(item);
        }
    }

    /// <summary>Images embedded in an assembly, found by file name.</summary>
    public static class ImageResourceLoader
    {
        /// <summary>The calling assembly's embedded image as its bytes (plain data, usable without WPF).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] LoadCallingAssemblyBitmap(string fileName) => Read(Assembly.GetCallingAssembly(), fileName);

        /// <summary>The calling assembly's embedded image as a WPF image.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Windows.Controls.Image LoadCallingAssemblyImage(string fileName) => ToImage(Read(Assembly.GetCallingAssembly(), fileName));

        /// <summary>An image embedded in a loaded assembly of that name, or null where the assembly is not loaded.</summary>
        public static System.Windows.Controls.Image LoadImageFromAssembly(string assemblyName, string fileName)
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            return assembly == null ? null : ToImage(Read(assembly, fileName));
        }

        private static byte[] Read(Assembly assembly, string fileName)
        {
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == fileName || n.EndsWith("." + fileName, StringComparison.Ordinal))
                ?? throw new ArgumentException($"{assembly.GetName().Name} has no image {fileName}");
            using Stream stream = assembly.GetManifestResourceStream(name);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static System.Windows.Controls.Image ToImage(byte[] bytes)
        {
            return new System.Windows.Controls.Image { Source = System.Windows.Media.Imaging.BitmapFrame.Create(new MemoryStream(bytes)) };
        }
    }

    public static class InfrastructureExtensions
    {
        /// <summary>The enum value's [Description] text, or its name.</summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        public static void SafeDispose(this IDisposable disposable)
        {
            try { disposable?.Dispose(); }
            catch (ObjectDisposedException) { }
        }

        public static void SafeCancel(this CancellationTokenSource source)
        {
            try { source?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum Category
    {
        Debug,
        Exception,
        Info,
        Warn
    }

    /// <summary>How the points of a sweep lie between its start and end.</summary>
    public enum LoopSpacing
    {
        Linear,
        Logarithmic
    }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace PrisaDex.MLInfrastructure.Services
{
    /// <summary>Numbers in engineering notation: an SI prefix, and as many digits as the relative error warrants.</summary>
    public static class FormatEngineeringHelper
    {
        private static readonly string[] Symbols = { "f", "p", "n", "µ", "m", "", "k", "M", "G", "T" };
        private static readonly string[] Words = { "femto", "pico", "nano", "micro", "milli", "", "kilo", "mega", "giga", "tera" };

        /// <summary>|standard error / value|, or 0 where that is not a number.</summary>
        public static double RelativeError(double value, double standardError)
        {
            double relativeError = Math.Abs(standardError / value);
            return double.IsNaN(relativeError) || double.IsInfinity(relativeError) ? 0 : relativeError;
        }

        /// <summary>For example 0.0012345 with relative error 0.001 gives "1.235 m".</summary>
        public static string FormatEngineering(double value, double relativeError) => Format(value, relativeError, Symbols, string.Empty);

        /// <summary>For example 0.0012345 with relative error 0.001 and units "volt" gives "1.235 millivolt".</summary>
        public static string FormatEngineeringWithFullUnits(double value, double relativeError, string units) => Format(value, relativeError, Words, units);

        private static string Format(double value, double relativeError, string[] prefixes, string units)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return $"{value.ToString(CultureInfo.InvariantCulture)} {units}".TrimEnd();
            int group = value == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
            group = Math.Clamp(group, -5, 4);
            double mantissa = value / Math.Pow(1000, group);
            int significant = relativeError > 0 ? Math.Clamp((int)Math.Ceiling(-Math.Log10(relativeError)) + 1, 2, 10) : 4;
            int integerDigits = mantissa == 0 ? 1 : (int)Math.Floor(Math.Log10(Math.Abs(mantissa))) + 1;
            int decimals = Math.Max(0, significant - integerDigits);
            return $"{mantissa.ToString("F" + decimals, CultureInfo.InvariantCulture)} {prefixes[group + 5]}{units}".TrimEnd();
        }
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    public interface ILoggerFacade
    {
        void Log(string message, Category category);
    }

    /// <summary>Writes the log to standard error.</summary>
    public sealed class ConsoleLogger : ILoggerFacade
    {
        public void Log(string message, Category category) => Console.Error.WriteLine($"[{category}] {message}");
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    /// <summary>Instrument keywords that stand where a number may.</summary>
    public enum SpecialValues
    {
        None,
        Default,
        Min,
        Max,
        Ignore,
        Auto
    }

    /// <summary>A number or a special keyword; <see cref="ToString"/> gives the number or the keyword's name.</summary>
    public abstract class SpecialNumber<T> : IEquatable<SpecialNumber<T>> where T : struct, IFormattable
    {
        protected SpecialNumber(T value)
        {
            Value = value;
            HasValue = true;
        }

        protected SpecialNumber(SpecialValues specialValue)
        {
            SpecialValue = specialValue;
        }

        public T Value { get; }

        public bool HasValue { get; }

        public SpecialValues SpecialValue { get; }

        /// <summary>The text of a SCPI parameter.</summary>
        public string ParameterValue => HasValue ? FormatScpi(Value) : SpecialValue switch
        {
            SpecialValues.Default => "DEF",
            SpecialValues.Min => "MIN",
            SpecialValues.Max => "MAX",
            SpecialValues.Auto => "AUTO",
            SpecialValues.Ignore => "IGN",
            _ => "NONE"
        };

        protected virtual string FormatScpi(T value) => value.ToString(null, CultureInfo.InvariantCulture);

        public bool Equals(SpecialNumber<T> other)
        {
            return other != null && other.HasValue == HasValue && (HasValue ? Value.Equals(other.Value) : SpecialValue == other.SpecialValue);
        }

        public override bool Equals(object obj) => Equals(obj as SpecialNumber<T>);

        public override int GetHashCode() => HasValue ? Value.GetHashCode() : SpecialValue.GetHashCode();

        public override string ToString() => HasValue ? Value.ToString(null, CultureInfo.InvariantCulture) : SpecialValue.ToString();
    }

    public sealed class SpecialDouble : SpecialNumber<double>
    {
        private SpecialDouble(double value) : base(value) { }

        private SpecialDouble(SpecialValues specialValue) : base(specialValue) { }

        public static SpecialDouble Auto => new SpecialDouble(SpecialValues.Auto);

        public static SpecialDouble Default => new SpecialDouble(SpecialValues.Default);

        public static SpecialDouble Infinity => new SpecialDouble(double.PositiveInfinity);

        public static SpecialDouble Create(double value) => new SpecialDouble(value);

        public static SpecialDouble Create(SpecialValues specialValue) => new SpecialDouble(specialValue);

        /// <summary>A copy; null stays null.</summary>
        public static SpecialDouble Create(SpecialDouble other)
        {
            if (other == null) return null;
            return other.HasValue ? new SpecialDouble(other.Value) : new SpecialDouble(other.SpecialValue);
        }

        protected override string FormatScpi(double value) => double.IsPositiveInfinity(value) ? "INF" : value.ToString("R", CultureInfo.InvariantCulture);
    }

    public sealed class SpecialInteger : SpecialNumber<int>
    {
        private SpecialInteger(int value) : base(value) { }

        private SpecialInteger(SpecialValues specialValue) : base(specialValue) { }

        public static SpecialInteger Default => new SpecialInteger(SpecialValues.Default);

        public static SpecialInteger Create(int value) => new SpecialInteger(value);

        public static SpecialInteger Create(SpecialValues specialValue) => new SpecialInteger(specialValue);

        /// <summary>A copy; null stays null.</summary>
        public static SpecialInteger Create(SpecialInteger other)
        {
            if (other == null) return null;
            return other.HasValue ? new SpecialInteger(other.Value) : new SpecialInteger(other.SpecialValue);
        }
    }

    /// <summary>Writes a number as a JSON number (infinity as "Infinity") and a keyword as its name.</summary>
    public sealed class SpecialDoubleJsonConverter : JsonConverter<SpecialDouble>
    {
        public override void WriteJson(JsonWriter writer, SpecialDouble value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else if (value.HasValue && !double.IsInfinity(value.Value)) writer.WriteValue(value.Value);
            else writer.WriteValue(value.ToString());
        }

        public override SpecialDouble ReadJson(JsonReader reader, Type objectType, SpecialDouble existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null: return null;
                case JsonToken.Integer:
                case JsonToken.Float: return SpecialDouble.Create(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
            }

            string text = (string)reader.Value;
            return Enum.TryParse(text, out SpecialValues special)
                ? SpecialDouble.Create(special)
                : SpecialDouble.Create(double.Parse(text, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Writes a number as a JSON number and a keyword as its name.</summary>
    public sealed class SpecialIntegerJsonConverter : JsonConverter<SpecialInteger>
    {
        public override void WriteJson(JsonWriter writer, SpecialInteger value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else if (value.HasValue) writer.WriteValue(value.Value);
            else writer.WriteValue(value.ToString());
        }

        public override SpecialInteger ReadJson(JsonReader reader, Type objectType, SpecialInteger existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null: return null;
                case JsonToken.Integer: return SpecialInteger.Create(Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture));
            }

            return SpecialInteger.Create(Enum.Parse<SpecialValues>((string)reader.Value));
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities
{
    using Prism.Regions;

    public static class NavigationUtility
    {
        /// <summary>The navigation callback that reports a failed navigation.</summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Result == false) Console.Error.WriteLine($"Navigation to {result.Context.Uri} failed");
        }
    }
}
