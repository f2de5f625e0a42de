// Replacement for the helper libraries RLib.Base and ObjectDumping, which are not served here:
// the extension methods the plug-in calls, doing their real work.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace RLib.Base
{
    public static class StringEx
    {
        public static T ToEnum<T>(this string s) where T : struct, Enum
        {
            return Enum.Parse<T>(s, true);
        }

        public static bool IsNullOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }

    public static class EnumEx
    {
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        public static T GetValueFromDescription<T>(this string description) where T : struct, Enum
        {
            foreach (var value in Enum.GetValues<T>())
            {
                if (value.GetDescription() == description) return value;
            }
            throw new ArgumentException($"No {typeof(T).Name} has the description '{description}'", nameof(description));
        }
    }

    public static class DoubleEx
    {
        public static double ToDouble(this decimal d)
        {
            return (double)d;
        }

        public static double Round(this double d, int digits)
        {
            return Math.Round(d, digits);
        }

        public static bool NearlyEqual(double a, double b, double epsilon)
        {
            return Math.Abs(a - b) <= epsilon;
        }
    }
}

namespace ObjectDumping
{
    public static class ObjectDumper
    {
        // The object's type and public properties as "Name: value" text.
        public static string Dump(this object o)
        {
            if (o == null) return "null";
            var props = o.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0);
            return o.GetType().Name + " { " + string.Join(", ", props.Select(p => $"{p.Name}: {p.GetValue(o)}")) + " }";
        }
    }
}
