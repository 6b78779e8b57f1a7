// Stand-in for Sirenix.OdinInspector.ValueDropdownAttribute (Odin Inspector): a mark for the inspector, read by no one here.
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ValueDropdownAttribute : Attribute
    {
        public ValueDropdownAttribute(string valuesGetter) { }
    }
}
