/*
 * Internal marker attribute with no members beyond an empty constructor.
 */
using System;

namespace PropertyChanged
{
    internal sealed class DoNotNotifyAttribute : Attribute
    {
        public DoNotNotifyAttribute()
        {
        }
    }
}
