// Stand-in for System.Half, a .NET 5+ type that net48 lacks and that no served package supplies.
// Only the explicit conversion from float that DirectMLStressPass uses is here: a real IEEE 754
// binary16 conversion that rounds to nearest, ties to even.
namespace System;

public readonly struct Half
{
    private readonly ushort _bits;

    private Half(uint bits) => _bits = (ushort)bits;

    public static unsafe explicit operator Half(float value)
    {
        uint bits = *(uint*)&value;
        uint sign = (bits >> 16) & 0x8000;
        int exponent = (int)((bits >> 23) & 0xFF);
        uint mantissa = bits & 0x7FFFFF;

        if (exponent == 0xFF)
        {
            // Infinity stays infinity; NaN stays a quiet NaN with the top of its payload.
            return new Half(sign | 0x7C00 | (mantissa != 0 ? 0x200 | (mantissa >> 13) : 0));
        }

        int halfExponent = exponent - 127 + 15;
        if (halfExponent >= 0x1F)
        {
            return new Half(sign | 0x7C00);
        }

        if (halfExponent <= 0)
        {
            // Subnormal or zero. Past a shift of 24 even the implicit bit is below half of the
            // smallest subnormal, so the value rounds to zero.
            int shift = 14 - halfExponent;
            return new Half(shift > 24 ? sign : sign | ShiftRoundToNearestEven(mantissa | 0x800000, shift));
        }

        // A carry out of the mantissa moves into the exponent, and from the largest finite value
        // into infinity, as it should.
        return new Half(sign | ShiftRoundToNearestEven(((uint)halfExponent << 23) | mantissa, 13));
    }

    private static uint ShiftRoundToNearestEven(uint value, int shift)
    {
        uint result = value >> shift;
        uint remainder = value & ((1u << shift) - 1);
        uint halfway = 1u << (shift - 1);
        return remainder > halfway || (remainder == halfway && (result & 1) != 0) ? result + 1 : result;
    }
}
