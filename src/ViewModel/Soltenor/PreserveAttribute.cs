/*
 * Attribute with Conditional and AllMembers flags, allowed on any target.
 */
using System;

namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    [AttributeUsage(AttributeTargets.All)]
    internal class PreserveAttribute : Attribute
    {
        public bool Conditional;
        public bool AllMembers;
    }
}
