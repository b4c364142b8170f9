/*
 * Sentinel values marking an unset integer, with a string form of the same number.
 */
using System;
namespace Garvanex {
    public struct Constant
    {
        public const Int32 NotSet = -999997;
        public const String ValueNotSet = "-999997";
    }
}
