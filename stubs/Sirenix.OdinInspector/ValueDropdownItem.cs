// Stand-in for Sirenix.OdinInspector.ValueDropdownItem (Odin Inspector): a text/value pair of an inspector dropdown.
namespace Sirenix.OdinInspector
{
    public struct ValueDropdownItem
    {
        public string Text;
        public object Value;

        public ValueDropdownItem(string text, object value) { Text = text; Value = value; }

        public override string ToString() => Text ?? Value?.ToString() ?? "";
    }
}
