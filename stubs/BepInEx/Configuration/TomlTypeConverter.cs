// Stand-in for BepInEx.Configuration.TomlTypeConverter (BepInEx 5): turns setting values into the
// text stored in a .cfg file and back. Supported: bool, the integer types, float, double, decimal,
// string (backslash escapes) and enums (by name; [Flags] enums as "A, B"). Numbers use the
// invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// The set of supported types is fixed in this stub, unlike BepInEx, where
        /// TomlTypeConverter.AddConverter can register converters for more types at run time.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            if (type == null) return false;
            if (type.IsEnum) return true;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                case TypeCode.String:
                case TypeCode.SByte: case TypeCode.Byte:
                case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32:
                case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (value == null) return "";
            if (valueType.IsEnum) return value.ToString();
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean: return ((bool)value) ? "true" : "false";
                case TypeCode.String: return Escape((string)value);
                default: return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
        }

        public static object ConvertToValue(string text, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType);
            text = text ?? "";
            if (valueType.IsEnum) return Enum.Parse(valueType, text.Trim(), true);
            var inv = CultureInfo.InvariantCulture;
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean: return bool.Parse(text.Trim());
                case TypeCode.String: return Unescape(text);
                case TypeCode.SByte: return sbyte.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.Byte: return byte.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.Int16: return short.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.UInt16: return ushort.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.Int32: return int.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.UInt32: return uint.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.Int64: return long.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.UInt64: return ulong.Parse(text, NumberStyles.Integer, inv);
                case TypeCode.Single: return float.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv);
                case TypeCode.Double: return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv);
                default: return decimal.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv);
            }
        }

        // Backslash, quote and control characters are escaped so a value stays on one line.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\a': sb.Append("\\a"); break;
                    case '\v': sb.Append("\\v"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'v': sb.Append('\v'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
