// Stand-in for Sirenix.OdinInspector.OnValueChangedAttribute (Odin Inspector): a mark for the inspector, read by no one here.
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OnValueChangedAttribute : Attribute
    {
        public OnValueChangedAttribute(string action) { }
    }
}
