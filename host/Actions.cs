// The user's hands: each typed line becomes the input the engine would deliver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public class Actions
    {
        private readonly TextWriter _out;
        public Actions(TextWriter output) { _out = output; }

        public const string Help = "click NAME | toggle NAME on|off | slide NAME VALUE | select NAME INDEX | type NAME TEXT | submit NAME TEXT | " +
            "pick ATOMID|A-B | key KEY | mouse X Y | mouse down|up [BUTTON] | xr BUTTON | keyboard TEXT | choose PATH... | call NAME METHOD [ARGS...] | wait SECONDS | show [NAME] | quit" +
            " | hand left|right X Y Z | aim left|right NAME | grab left|right down|up";

        /// <summary>Runs one typed action; false when the user quits.</summary>
        public bool Execute(string line)
        {
            // A null line counts as empty. Blank lines and lines starting with "#" do nothing and
            // return true, so scripts can carry comments and spacing.
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            // The verb is matched case-insensitively; everything after the first space becomes
            // rest. For "type Name  hello  world", rest is "Name  hello  world" and words is
            // ["Name","hello","world"]. After(rest, 1) then keeps "hello  world" with its inner
            // spacing.
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    // The only path that returns false, which tells the caller to stop reading
                    // lines.
                    case "quit": case "exit": return false;
                    // wait, show, help and unknown verbs return directly, so they skip the
                    // half-second run after the switch. A bare "wait" with no number throws
                    // IndexOutOfRangeException, which the first catch reports.
                    case "wait": FrameRunner.RunSeconds(ParseFloat(words[0])); return true;
                    // The whole rest is passed rather than words[0], so names containing spaces
                    // still work.
                    case "show": _out.Write(ScreenPrinter.Show(words.Length > 0 ? rest : null)); return true;
                    case "help": _out.WriteLine(Help); return true;
                    // The click target is the whole rest, which may contain spaces. Need throws
                    // ArgumentException when nothing by that name exists.
                    case "click": _out.WriteLine(HostPointer.Click(Need(rest), Pointer.RayClick()) ? $"clicked {rest}" : $"could not click {rest} (inactive or not interactable)"); break;
                    case "toggle": DoToggle(words); break;
                    case "slide":
                        var slider = Control<Slider>(words[0]);
                        // Control throws if the object or its Slider is missing. Usable only
                        // prints and skips when the slider is inactive or not interactable, so the
                        // value is parsed and set only after that check passes.
                        if (Usable(slider, "slide")) { slider.value = ParseFloat(words[1]); _out.WriteLine($"slid {words[0]} to {words[1]}"); }
                        break;
                    case "select":
                        var dropdown = Control<Dropdown>(words[0]);
                        if (Usable(dropdown, "select")) { dropdown.value = int.Parse(words[1], CultureInfo.InvariantCulture); _out.WriteLine($"selected {words[0]} #{words[1]}"); }
                        break;
                    case "type": Field(words[0]).HostType(After(rest, 1)); _out.WriteLine($"typed into {words[0]}"); break;
                    case "submit": Field(words[0]).HostSubmit(After(rest, 1)); _out.WriteLine($"submitted {words[0]}"); break;
                    case "pick":
                        var ids = words[0].Split('-');
                        // "pick 3-7" splits into two ids and goes to PickBond(3, 7); "pick 3" goes
                        // to Pick(3). "1-2-3" yields three parts, falls to int.Parse of the whole
                        // word and fails with FormatException.
                        _out.WriteLine(ids.Length == 2 ? Pointer.PickBond(int.Parse(ids[0], CultureInfo.InvariantCulture), int.Parse(ids[1], CultureInfo.InvariantCulture))
                            : Pointer.Pick(int.Parse(words[0], CultureInfo.InvariantCulture)));
                        break;
                    // Key names match case-insensitively, so "space" gives KeyCode.Space. An
                    // unknown name throws ArgumentException, which the first catch reports.
                    case "key": Input.HostKey(Enum.Parse<KeyCode>(words[0], true)); _out.WriteLine($"key {words[0]}"); break;
                    case "mouse": _out.WriteLine(Mouse(words)); break;
                    case "xr": _out.WriteLine(Pointer.XrButton(words[0])); break;
                    case "keyboard": _out.WriteLine(Pointer.Keyboard(rest)); break;
                    case "choose": _out.WriteLine(Pointer.Choose(words)); break;
                    case "call": _out.WriteLine(Call(words)); break;
                    // Needs four words: the hand, then X, Y and Z in invariant-culture notation.
                    case "hand": _out.WriteLine(Hands.Move(words[0], new Vector3(ParseFloat(words[1]), ParseFloat(words[2]), ParseFloat(words[3])))); break;
                    case "aim": _out.WriteLine(Hands.Aim(words[0], After(rest, 1))); break;
                    // Only the exact word "down" presses; any other second word releases.
                    case "grab": _out.WriteLine(Hands.Grab(words[0], words[1] == "down")); break;
                    default: _out.WriteLine($"unknown action '{verb}'. {Help}"); return true;
                }
                // Every verb that breaks out of the switch rather than returning reaches this
                // call.
                FrameRunner.RunSeconds(0.5f);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                _out.WriteLine($"cannot do '{line}': {e.Message}");
            }
            catch (Exception e)
            {
                // As in Unity, an exception in an event handler is logged and the program goes on.
                Debug.LogException(e);
            }
            return true;
        }

        private void DoToggle(string[] w)
        {
            var t = Control<Toggle>(w[0]);
            // The state is read before the usability check. Only "on", "1" or "true" (the words
            // case-insensitive) mean on; anything else, such as "maybe", means off.
            bool on = w[1].Equals("on", StringComparison.OrdinalIgnoreCase) || w[1] == "1" || w[1].Equals("true", StringComparison.OrdinalIgnoreCase);
            if (!Usable(t, "toggle")) return;
            t.isOn = on;
            // Reports isOn as read back after the assignment, not the requested word.
            _out.WriteLine($"{w[0]} is {(t.isOn ? "on" : "off")}");
        }

        /// <summary>A control answers when it is active and interactable (its CanvasGroups included).</summary>
        private bool Usable(Selectable s, string verb)
        {
            if (s.gameObject.activeInHierarchy && s.IsInteractable()) return true;
            _out.WriteLine($"could not {verb} {s.name} (inactive or not interactable)");
            return false;
        }

        private static string After(string s, int words)
        {
            // Drops the given number of leading words, trimming the spaces after each. For
            // example, After("a  b c", 1) gives "b c". With fewer words than asked, the result is
            // "".
            for (int i = 0; i < words; i++)
            {
                int sp = s.IndexOf(' ');
                if (sp < 0) return "";
                s = s.Substring(sp + 1).TrimStart();
            }
            return s;
        }

        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// An object by name, preferring an active one; "A/B#2/C" walks down from A to its second
        /// child named B, then to that one's child C (list cells repeat their names).
        /// </summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/');
            var go = FindAnywhere(parts[0]);
            // Once a step finds nothing, go becomes null, the loop stops and null is returned.
            for (int i = 1; i < parts.Length && go != null; i++)
            {
                string part = parts[i];
                int nth = 1, hash = part.LastIndexOf('#');
                // For "B#2", hash is 1, nth becomes 2 and part becomes "B". Without a "#" suffix
                // nth stays 1, so the first child with that name is taken.
                if (hash > 0 && int.TryParse(part.Substring(hash + 1), out nth)) part = part.Substring(0, hash);
                GameObject found = null;
                // Only direct children are searched, and in transform order. Each child with a
                // matching name decrements nth, and the match that brings it to zero wins.
                foreach (Transform c in go.transform)
                    if (c.name == part && --nth == 0) { found = c.gameObject; break; }
                go = found;
            }
            return go;
        }

        private static GameObject FindAnywhere(string name)
        {
            GameObject inactive = null;
            foreach (var root in FrameRunner.SceneRoots())
            {
                // The true argument includes inactive objects. The first active match across all
                // roots returns at once. Otherwise the first inactive match is kept, and null is
                // returned when none exist.
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name != name) continue;
                    if (t.gameObject.activeInHierarchy) return t.gameObject;
                    if (inactive == null) inactive = t.gameObject;
                }
            }
            return inactive;
        }

        private static GameObject Need(string name) => Find(name) ?? throw new ArgumentException($"no object named '{name}'");

        private static T Control<T>(string name) where T : Component =>
            Need(name).GetComponent<T>() ?? throw new ArgumentException($"'{name}' has no {typeof(T).Name}");

        private static TMP_InputField Field(string name) => Control<TMP_InputField>(name);

        /// <summary>mouse X Y moves the pointer (pixels); mouse down|up [BUTTON] presses or releases a button.</summary>
        private static string Mouse(string[] w)
        {
            if (w[0] == "down" || w[0] == "up")
            {
                // "mouse down" with no button uses button 0.
                int button = w.Length > 1 ? int.Parse(w[1], CultureInfo.InvariantCulture) : 0;
                Input.HostMouse(button, w[0] == "down");
                return $"mouse button {button} {w[0]}";
            }
            // Any first word other than down or up is taken as X, so Y must follow. "mouse 10 20"
            // places the pointer at (10, 20, 0).
            Input.HostMousePosition(new Vector3(ParseFloat(w[0]), ParseFloat(w[1]), 0f));
            return $"mouse at {w[0]}, {w[1]}";
        }

        /// <summary>call NAME METHOD [ARGS]: an Inspector/ContextMenu entry of any component on NAME.</summary>
        private static string Call(string[] w)
        {
            var go = Need(w[0]);
            // Components are tried in GetComponents order. The first method with the given name
            // and exactly as many parameters as supplied arguments is used, whatever its
            // visibility.
            foreach (var c in go.GetComponents<Component>())
            {
                var m = c.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name == w[1] && x.GetParameters().Length == w.Length - 2);
                if (m == null) continue;
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = Convert.ChangeType(w[i + 2], ps[i].ParameterType, CultureInfo.InvariantCulture);
                object r;
                try { r = m.Invoke(c, args); }
                catch (TargetInvocationException e) { return $"{c.GetType().Name}.{w[1]} failed: {e.InnerException?.Message}"; }
                // A returned enumerator is started as a coroutine on that component. It is left
                // out of the result text, while any other non-null return value is appended after
                // "->".
                if (r is System.Collections.IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                return $"called {c.GetType().Name}.{w[1]}" + (r != null && !(r is System.Collections.IEnumerator) ? $" -> {r}" : "");
            }
            // An Inspector field: set it, then OnValidate runs as it does after an edit in the Inspector.
            foreach (var c in go.GetComponents<Component>())
            {
                var f = c.GetType().GetField(w[1], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Reached only when no component has a matching method. The field fallback needs
                // exactly one value word, so w has three entries.
                if (f == null || w.Length != 3) continue;
                f.SetValue(c, Convert.ChangeType(w[2], f.FieldType, CultureInfo.InvariantCulture));
                c.GetType().GetMethod("OnValidate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(c, null);
                return $"set {c.GetType().Name}.{w[1]} = {w[2]}";
            }
            // Neither a matching method nor a settable field was found. This ArgumentException is
            // reported by Execute's first catch.
            throw new ArgumentException($"'{w[0]}' has no method {w[1]} taking {w.Length - 2} argument(s)");
        }
    }
}
