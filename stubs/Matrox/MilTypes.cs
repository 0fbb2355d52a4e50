// Replacement of Matrox MIL's MIL_ID and MIL_INT, written for this project (MIL is not to be had).
using System;

namespace Matrox.MatroxImagingLibrary
{
    /// <summary>
    /// Handle of a MIL object (buffer, context, result); wraps a long.
    /// </summary>
    public struct MIL_ID : IEquatable<MIL_ID>
    {
        public readonly long Value;

        public MIL_ID(long value)
        {
            Value = value;
        }

        public static implicit operator MIL_ID(long value) { return new MIL_ID(value); }
        public static bool operator ==(MIL_ID a, MIL_ID b) { return a.Value == b.Value; }
        public static bool operator !=(MIL_ID a, MIL_ID b) { return a.Value != b.Value; }
        public bool Equals(MIL_ID other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is MIL_ID && Equals((MIL_ID)obj); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }
    }

    /// <summary>
    /// MIL's integer type; converts to and from long.
    /// </summary>
    public struct MIL_INT
    {
        public readonly long Value;

        public MIL_INT(long value)
        {
            Value = value;
        }

        public static implicit operator MIL_INT(long value) { return new MIL_INT(value); }
        public static implicit operator long(MIL_INT value) { return value.Value; }
        public override string ToString() { return Value.ToString(); }
    }
}
