/*
 * Rounds to the given digits; midpoints go to even, so 0.125 gives 0.12.
 */
using System;

namespace net.xBei.Helper;

public static class NumericHelper
{
    public static double Round(double value, int digits)
    {
        return Math.Round(value, digits);
    }
}
