// Stand-in for Unity.VisualScripting.RenamedFromAttribute (Unity Visual Scripting): records a type's former name.
using System;

namespace Unity.VisualScripting
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class RenamedFromAttribute : Attribute
    {
        public RenamedFromAttribute(string previousName) { this.previousName = previousName; }

        public string previousName { get; }
    }
}
