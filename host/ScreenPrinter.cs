// `show`: prints what a person would see: the active objects, their positions and texts.
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

namespace Host
{
    public static class ScreenPrinter
    {
        /// <summary>
        /// With a name, only the subtree of the object that Actions.Find returns is printed; with
        /// null, every root from FrameRunner.SceneRoots is printed in turn. An unknown name gives a
        /// one-line message rather than an empty string.
        /// </summary>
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

        /// <summary>
        /// Depth-first and recursive, with two spaces of indent per level, one object per line. A
        /// hidden object gets its name and "(hidden)" only: its components, transform and children
        /// are not printed.
        /// </summary>
        private static void Print(Transform t, int depth, StringBuilder sb)
        {
            var go = t.gameObject;
            sb.Append(' ', depth * 2).Append(go.name);
            if (!go.activeSelf) { sb.Append(" (hidden)\n"); return; }
            var p = t.localPosition;
            // The position is local to the parent and is printed only when it differs from zero.
            if (p != Vector3.zero) sb.Append(" @(").Append(F(p.x)).Append(", ").Append(F(p.y)).Append(", ").Append(F(p.z)).Append(')');
            // Only the x component is printed, so a scale of (2, 1, 1) shows as "scale 2".
            if (t.localScale != Vector3.one) sb.Append(" scale ").Append(F(t.localScale.x));
            // The turn from identity, 0..180 degrees about an axis (a full turn shows none).
            var q = t.localRotation.w < 0f ? new Quaternion(-t.localRotation.x, -t.localRotation.y, -t.localRotation.z, -t.localRotation.w) : t.localRotation;
            // Negating a quaternion gives the same rotation, so a turn of 270 about +y (w about
            // -0.707) is flipped and printed as "rot 90 about (0, -1, 0)".
            if (q != Quaternion.identity) { q.ToAngleAxis(out float a, out Vector3 ax); sb.Append(" rot ").Append(F(a)).Append(" about ").Append(V(ax)); }
            // The component tags from Describe go on the same line, after the transform details.
            sb.Append(Describe(go)).Append('\n');
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                int same = 1;
                // Hidden pooled objects of one name are shown as one line with a count.
                while (!c.gameObject.activeSelf && i + same < t.childCount && !t.GetChild(i + same).gameObject.activeSelf
                       && t.GetChild(i + same).name == c.name) same++;
                // Only runs of two or more neighbouring hidden siblings that share a name are
                // collapsed. In that case i skips the rest of the run. For example, three hidden
                // "Ball" children followed by "Box" print "Ball (hidden) x3" and then Box. A lone
                // hidden child still goes through Print, which gives the same text without a
                // count.
                if (same > 1) { sb.Append(' ', depth * 2 + 2).Append(c.name).Append(" (hidden) x").Append(same).Append('\n'); i += same - 1; }
                else Print(c, depth + 1, sb);
            }
        }

        /// <summary>
        /// Appends one bracketed or quoted tag per matching component, in this fixed order, so an
        /// object can carry several tags. With none it returns an empty string.
        /// </summary>
        private static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            var input = go.GetComponent<TMP_InputField>();
            if (input != null) sb.Append(" [input \"").Append(input.text).Append("\"]");
            var text = go.GetComponent<TMP_Text>();
            // Newlines are escaped so that each object stays on one printed line.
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
                // The selected option is marked with "*". For example, value 1 with options Low
                // and High gives "[dropdown #1: Low | *High]".
                for (int i = 0; i < dd.options.Count; i++) sb.Append(i == 0 ? ": " : " | ").Append(i == dd.value ? "*" : "").Append(dd.options[i].text);
                sb.Append(']');
            }
            var outline = go.GetComponent<Outline>();
            if (outline != null && outline.enabled) sb.Append(" [outlined]");
            var r = go.GetComponent<Renderer>();
            if (r != null && !r.enabled) sb.Append(" [not drawn]");
            // The alpha comes from the shared material's colour and is shown only below 1.
            if (r != null && r.sharedMaterial != null && r.sharedMaterial.color.a < 1f) sb.Append(" [alpha ").Append(F(r.sharedMaterial.color.a)).Append(']');
            var cam = go.GetComponent<Camera>();
            if (cam != null) sb.Append(" [camera on display ").Append(cam.targetDisplay).Append(']');
            var grab = go.GetComponent<XRGrabInteractable>();
            if (grab != null) sb.Append(grab.enabled ? " [grab enabled]" : " [grab disabled]");
            var lr = go.GetComponent<LineRenderer>();
            if (lr != null) sb.Append(" [line ").Append(lr.positionCount).Append(" points]");
            // The alpha is added only when it is below 1, so an opaque colour prints three
            // numbers.
            var graphic = go.GetComponent<Graphic>();
            // Tab colours, and a row highlight's translucent tint (its alpha follows).
            if (graphic != null && graphic.color != Color.white)
                sb.Append(" [colour ").Append(F(graphic.color.r)).Append(' ').Append(F(graphic.color.g)).Append(' ').Append(F(graphic.color.b))
                    .Append(graphic.color.a < 1f ? " " + F(graphic.color.a) : "").Append(']');
            var hand = go.GetComponent<UnityEngine.XR.Interaction.Toolkit.XRBaseController>();
            // Amplitude and duration of the controller's last recorded impulse, shown only when
            // one is present.
            if (hand != null && hand.LastHapticImpulse.HasValue)
                sb.Append(" [haptic ").Append(F(hand.LastHapticImpulse.Value.amplitude)).Append(" for ").Append(F(hand.LastHapticImpulse.Value.duration)).Append(" s]");
            var mf = go.GetComponent<MeshFilter>();
            // Mesh details are printed only for objects without a Collider and with at least one
            // vertex, followed by one part per sub-mesh.
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0 && go.GetComponent<Collider>() == null)
            {
                sb.Append(" [mesh ").Append(mf.sharedMesh.vertexCount).Append(" vertices]");
                for (int i = 0; i < mf.sharedMesh.subMeshCount; i++) sb.Append(Part(mf.sharedMesh, i, r));
            }
            return sb.ToString();
        }

        /// <summary>One sub-mesh: the vertices it uses, its triangles, their box (mesh axes) and its material.</summary>
        private static string Part(Mesh mesh, int sub, Renderer r)
        {
            int[] tris = mesh.GetTriangles(sub);
            // An empty sub-mesh prints nothing, which also keeps tris[0] from being read.
            if (tris.Length == 0) return "";
            var verts = mesh.vertices;
            Vector3 min = verts[tris[0]], max = min;
            // The box spans only the vertices this sub-mesh's triangles use, in mesh coordinates.
            foreach (int i in tris) { min = Vector3.Min(min, verts[i]); max = Vector3.Max(max, verts[i]); }
            // Shared indices count once, so a quad with indices 0,1,2,2,3,0 gives "4 vertices, 2
            // triangles".
            var sb = new StringBuilder(" [part ").Append(sub).Append(": ").Append(tris.Distinct().Count()).Append(" vertices, ")
                .Append(tris.Length / 3).Append(" triangles, ").Append(V(min)).Append("..").Append(V(max));
            // The material is matched to the sub-mesh by index. Without a renderer, or with fewer
            // materials than sub-meshes, the material is left out.
            var mats = r != null ? r.sharedMaterials : new Material[0];
            if (sub < mats.Length && mats[sub] != null)
                sb.Append(", ").Append(mats[sub].shader.name).Append(' ').Append(V(new Vector3(mats[sub].color.r, mats[sub].color.g, mats[sub].color.b)));
            return sb.Append(']').ToString();
        }

        private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        /// <summary>
        /// At most three decimals with trailing zeros dropped, always using '.' as the separator:
        /// 2f gives "2", 1.5f gives "1.5" and 0.12345f gives "0.123".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
