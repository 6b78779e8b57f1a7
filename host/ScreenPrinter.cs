// `show`: prints what a person would see: the active objects, their positions and texts.
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class ScreenPrinter
    {
        public static string Show(string name)
        {
            var sb = new StringBuilder();
            if (name != null)
            {
                var go = Actions.Find(name);
                if (go == null) return $"no object named '{name}'\n";
                Print(go.transform, 0, sb);
            }
            else
            {
                foreach (var root in FrameRunner.SceneRoots()) Print(root.transform, 0, sb);
            }
            return sb.ToString();
        }

        private static void Print(Transform t, int depth, StringBuilder sb)
        {
            var go = t.gameObject;
            sb.Append(' ', depth * 2).Append(go.name);
            if (!go.activeSelf) { sb.Append(" (hidden)\n"); return; }
            var p = t.localPosition;
            if (p != Vector3.zero) sb.Append(" @(").Append(F(p.x)).Append(", ").Append(F(p.y)).Append(", ").Append(F(p.z)).Append(')');
            if (t.localScale != Vector3.one) sb.Append(" scale ").Append(F(t.localScale.x));
            sb.Append(Describe(go)).Append('\n');
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                int same = 1;
                // Hidden pooled objects of one name are shown as one line with a count.
                while (!c.gameObject.activeSelf && i + same < t.childCount && !t.GetChild(i + same).gameObject.activeSelf
                       && t.GetChild(i + same).name == c.name) same++;
                if (same > 1) { sb.Append(' ', depth * 2 + 2).Append(c.name).Append(" (hidden) x").Append(same).Append('\n'); i += same - 1; }
                else Print(c, depth + 1, sb);
            }
        }

        private static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            var input = go.GetComponent<TMP_InputField>();
            if (input != null) sb.Append(" [input \"").Append(input.text).Append("\"]");
            var text = go.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            var button = go.GetComponent<Button>();
            if (button != null) sb.Append(button.interactable ? " [button]" : " [button, disabled]");
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null) sb.Append(" [toggle ").Append(toggle.isOn ? "on" : "off").Append(toggle.interactable ? "" : ", disabled").Append(']');
            var slider = go.GetComponent<Slider>();
            if (slider != null) sb.Append(" [slider ").Append(F(slider.value)).Append(" of ").Append(F(slider.minValue)).Append("..").Append(F(slider.maxValue)).Append(']');
            var dd = go.GetComponent<Dropdown>();
            if (dd != null)
            {
                sb.Append(" [dropdown #").Append(dd.value);
                for (int i = 0; i < dd.options.Count; i++) sb.Append(i == 0 ? ": " : " | ").Append(i == dd.value ? "*" : "").Append(dd.options[i].text);
                sb.Append(']');
            }
            var image = go.GetComponent<Image>();
            // A translucent image over a row is its highlight; opaque and invisible ones are not shown.
            if (image != null && image.color.a > 0f && image.color.a < 1f) sb.Append(" [tint ").Append(F(image.color.r)).Append(',').Append(F(image.color.g)).Append(',').Append(F(image.color.b)).Append(',').Append(F(image.color.a)).Append(']');
            var outline = go.GetComponent<Outline>();
            if (outline != null && outline.enabled) sb.Append(" [outlined]");
            var r = go.GetComponent<Renderer>();
            if (r != null && !r.enabled) sb.Append(" [not drawn]");
            var lr = go.GetComponent<LineRenderer>();
            if (lr != null) sb.Append(" [line ").Append(lr.positionCount).Append(" points]");
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0 && go.GetComponent<Collider>() == null)
                sb.Append(" [mesh ").Append(mf.sharedMesh.vertexCount).Append(" vertices]");
            return sb.ToString();
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
