// Stand-in for the Input System package's controls and devices (InputControl, InputDevice, CommonUsages, ReadOnlyArray, InternedString).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        /// <summary>
        /// A control that is not itself a device reports no device here, whereas in the Input
        /// System every control returns the device it belongs to.
        /// </summary>
        public virtual InputDevice device => null;
    }

    public class InputDevice : InputControl
    {
        InternedString[] _usages = Array.Empty<InternedString>();

        public override InputDevice device => this;
        public ReadOnlyArray<InternedString> usages => new ReadOnlyArray<InternedString>(_usages);

        internal void SetUsage(string usage) =>
            _usages = string.IsNullOrEmpty(usage) ? Array.Empty<InternedString>() : new[] { new InternedString(usage) };
    }

    public static class CommonUsages
    {
        public static readonly InternedString LeftHand = new InternedString("LeftHand");
        public static readonly InternedString RightHand = new InternedString("RightHand");
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
        public bool Contains(TValue value) => _array != null && Array.IndexOf(_array, value) >= 0;

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A string compared without regard to case.</summary>
    public readonly struct InternedString : IEquatable<InternedString>
    {
        readonly string _value;
        public InternedString(string text) { _value = text ?? ""; }

        public bool Equals(InternedString other) => string.Equals(_value ?? "", other._value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InternedString other && Equals(other);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_value ?? "");
        public override string ToString() => _value ?? "";
        public static bool operator ==(InternedString a, InternedString b) => a.Equals(b);
        public static bool operator !=(InternedString a, InternedString b) => !a.Equals(b);
    }
}
