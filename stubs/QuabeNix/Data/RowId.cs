// Replacement of the maker's QuabeNix framework: the common base of the typed row ids.
using System;
using System.Globalization;

namespace QuabeNix.Data
{
    /// <summary>
    /// A table's integer key; equal by value, sorted by value, written as the bare number.
    /// </summary>
    [Serializable]
    public abstract class RowId : IComparable
    {
        protected RowId(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static bool operator ==(RowId left, RowId right) => Equals(left, right);

        public static bool operator !=(RowId left, RowId right) => !Equals(left, right);

        public override bool Equals(object obj) => obj is RowId other && other.GetType() == GetType() && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public int CompareTo(object obj) => obj is RowId other ? Value.CompareTo(other.Value) : 1;
    }
}
