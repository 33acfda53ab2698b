// Stand-in for BepInEx.Configuration.AcceptableValueBase and AcceptableValueRange<T> (BepInEx 5):
// limits on a setting's value; out-of-range values are clamped.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>Brings the value into the acceptable set.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException(nameof(minValue) + " has to be lower than " + nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + Format(MinValue) + " to " + Format(MaxValue);
        }

        /// <summary>
        /// This stub formats the bounds with the invariant culture, so a bound of 0.5 prints as
        /// "0.5" under any locale. BepInEx builds this line by plain string interpolation, which
        /// uses the current culture.
        /// </summary>
        private static string Format(T value)
        {
            var formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }
}
