/*
 * Wraps the 64-bit value of a binary property list UID object.
 */
using System;

namespace Galdezo.PList
{
    public class PListUID
    {
        public Int64 Value { get; set; }

        public PListUID(Int64 value)
        {
            Value = value;
        }

    }
}
