// Part of the Unity engine stand-in: the commands of the host and of scene files (see the
// README): object, asset, layer, set, click, type, toggle, select, key, hold, release, mouse, move,
// device, call, frames, wait, show, tree, load, quit. Other stand-ins add their own commands to Extra.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public sealed class Commands
    {
        /// <summary>Commands that other stand-ins add (for example the network's "remote").</summary>
        public static readonly Dictionary<string, Action<List<string>>> Extra = new Dictionary<string, Action<List<string>>>();

        readonly string origin;

        public Commands(string origin = "host") { this.origin = origin; }

        /// <summary>Runs every line of a script; a failing line is reported and the rest goes on.</summary>
        public void RunScript(string text)
        {
            int number = 0;
            foreach (string line in text.Split('\n'))
            {
                number++;
                if (!Execute(line, origin + ":" + number)) break;
            }
        }

        /// <summary>Runs one command line; returns false for quit.</summary>
        public bool Execute(string line, string where = null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) return true;
            Runtime.FlushRepeats();
            MainThreadContext.Install();
            List<string> args = Values.Split(line, ' ');
            string command = args[0];
            args.RemoveAt(0);
            try
            {
                switch (command)
                {
                    case "object": MakeObject(args); break;
                    case "asset": MakeAsset(args); break;
                    case "layer": LayerMask.Declare(int.Parse(Need(args, 2)[0]), Values.Unquote(string.Join(" ", args.Skip(1)))); break;
                    case "set": Set(args); break;
                    case "call": Call(args); break;
                    case "click": Click(Need(args, 1)[0]); break;
                    case "toggle": SetToggle(Need(args, 2)); break;
                    case "type": TypeText(Need(args, 1)); break;
                    case "select": SelectOption(Need(args, 2)); break;
                    case "key": Key(Need(args, 1)[0], true, true); break;
                    case "hold": Key(Need(args, 1)[0], true, false); break;
                    case "release": Key(Need(args, 1)[0], false, true); break;
                    case "mouse": Mouse(Need(args, 1)[0]); break;
                    case "scroll": Input.MoveAxis("Mouse ScrollWheel", float.Parse(Need(args, 1)[0], System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "look": Input.MoveAxis("Mouse X", float.Parse(Need(args, 2)[0], System.Globalization.CultureInfo.InvariantCulture)); Input.MoveAxis("Mouse Y", float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "move": FindObject(Need(args, 2)[0]).transform.position = (Vector3)Values.Parse(args[1], typeof(Vector3)); break;
                    case "device": XR.InputDevices.Connect(Enum.Parse<XR.XRNode>(Need(args, 2)[0]), Values.Unquote(string.Join(" ", args.Skip(1)))); break;
                    case "frames": for (int i = int.Parse(Need(args, 1)[0]); i > 0 && !Runtime.quitRequested; i--) Runtime.Frame(); break;
                    case "wait": Runtime.Wait(float.Parse(Need(args, 1)[0], System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "show": Show(Need(args, 1)[0]); break;
                    case "tree": Tree(); break;
                    case "load": Runtime.LoadScene(Need(args, 1)[0], args.Count > 1 && args[1] == "additive" ? LoadSceneMode.Additive : LoadSceneMode.Single); break;
                    case "quit": Runtime.quitRequested = true; return false;
                    default:
                        if (!Extra.TryGetValue(command, out Action<List<string>> extra)) throw new ArgumentException("unknown command '" + command + "'");
                        extra(args);
                        break;
                }
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Debug.LogError((where != null ? where + ": " : "") + command + ": " + inner.Message);
            }
            return !Runtime.quitRequested;
        }

        static List<string> Need(List<string> args, int count)
        {
            if (args.Count < count) throw new ArgumentException("needs " + count + " argument(s)");
            return args;
        }

        static GameObject FindObject(string path) =>
            Values.FindByPath(path) ?? throw new ArgumentException("no object at " + path);

        static void MakeObject(List<string> args)
        {
            Need(args, 1);
            string[] parts = args[0].Trim('/').Split('/');
            GameObject go = Values.FindByPath(parts[0]) is GameObject r && r.transform.parent == null ? r : null;
            go ??= new GameObject(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                Transform child = go.transform.Find(parts[i]);
                if (child == null)
                {
                    child = new GameObject(parts[i]).transform;
                    child.SetParent(go.transform, false);
                }
                go = child.gameObject;
            }
            foreach (string name in args.Skip(1))
            {
                Type type = Values.FindType(name, typeof(Component)) ?? throw new ArgumentException("unknown component " + name);
                if (go.GetComponent(type) == null || go.GetComponent(type).GetType() != type) go.AddComponent(type);
            }
        }

        static void MakeAsset(List<string> args)
        {
            Need(args, 2);
            Type type = Values.FindType(args[1], typeof(Object)) ?? throw new ArgumentException("unknown asset type " + args[1]);
            Object asset = typeof(ScriptableObject).IsAssignableFrom(type)
                ? ScriptableObject.CreateInstance(type)
                : (Object)Activator.CreateInstance(type, true);
            asset.name = args[0];
            Runtime.Assets[args[0]] = asset;
        }

        /// <summary>The object a member path starts from, and the rest of the path.</summary>
        static (object target, string rest) Target(string path, string memberPath)
        {
            string name = path.TrimStart('@');
            if (Runtime.Assets.TryGetValue(name, out Object asset))
            {
                int dot = memberPath.IndexOf('.');
                if (dot > 0)
                {
                    string head = memberPath.Substring(0, dot);
                    for (Type t = asset.GetType(); t != null; t = t.BaseType)
                    {
                        if (t.Name == head || t.FullName == head) return (asset, memberPath.Substring(dot + 1));
                    }
                }
                return (asset, memberPath);
            }
            GameObject go = FindObject(path);
            string[] segments = memberPath.Split('.');
            for (int k = segments.Length - 1; k >= 1; k--)
            {
                string typeName = string.Join(".", segments.Take(k));
                string rest = string.Join(".", segments.Skip(k));
                if (typeName == "GameObject") return (go, rest);
                Type type = Values.FindType(typeName, typeof(Component));
                if (type == null) continue;
                Component c = go.GetComponent(type) ?? throw new ArgumentException(path + " has no " + typeName);
                return (c, rest);
            }
            throw new ArgumentException("no component named in " + memberPath);
        }

        sealed class Member
        {
            public Type type;
            public Func<object> get;
            public Action<object> set;
        }

        static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                MemberInfo m = (MemberInfo)t.GetField(name, flags) ?? t.GetProperty(name, flags);
                if (m != null) return m;
            }
            throw new ArgumentException(type.Name + " has no member " + name);
        }

        static Member Resolve(object root, string path)
        {
            var current = new Member { type = root.GetType(), get = () => root };
            foreach (string segment in path.Split('.'))
            {
                string name = segment;
                int index = -1;
                int bracket = segment.IndexOf('[');
                if (bracket > 0)
                {
                    name = segment.Substring(0, bracket);
                    index = int.Parse(segment.Substring(bracket + 1).TrimEnd(']'));
                }
                Member parent = current;
                object owner = parent.get();
                if (owner == null) throw new ArgumentException(name + ": the object holding it is null");
                MemberInfo info = FindMember(owner.GetType(), name);
                var field = info as FieldInfo;
                var property = info as PropertyInfo;
                current = new Member
                {
                    type = field?.FieldType ?? property.PropertyType,
                    get = () => field != null ? field.GetValue(parent.get()) : property.GetValue(parent.get()),
                    set = v =>
                    {
                        object o = parent.get();
                        if (field != null) field.SetValue(o, v);
                        else property.SetValue(o, v);
                        if (o.GetType().IsValueType) parent.set(o);
                    }
                };
                if (index >= 0)
                {
                    Member list = current;
                    Type element = list.type.IsArray ? list.type.GetElementType() : list.type.GetGenericArguments()[0];
                    current = new Member
                    {
                        type = element,
                        get = () => ((IList)list.get())[index],
                        set = v => ((IList)list.get())[index] = v
                    };
                }
            }
            return current;
        }

        static void Set(List<string> args)
        {
            Need(args, 3);
            (object target, string rest) = Target(args[0], args[1]);
            Member member = Resolve(target, rest);
            member.set(Values.Parse(string.Join(" ", args.Skip(2)), member.type));
            SceneFill.Explicit.Add((target, rest));
        }

        static void Call(List<string> args)
        {
            Need(args, 2);
            string memberPath = args[1];
            int dot = memberPath.LastIndexOf('.');
            string methodName = dot >= 0 ? memberPath.Substring(dot + 1) : memberPath;
            object target = dot >= 0 ? Target(args[0], memberPath.Substring(0, dot) + ".x").target : Target(args[0], "x").target;
            string[] callArgs = args.Skip(2).ToArray();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            MethodInfo[] candidates = target.GetType().GetMethods(flags).Where(m => m.Name == methodName && m.GetParameters().Length == callArgs.Length).ToArray();
            for (Type t = target.GetType().BaseType; candidates.Length == 0 && t != null; t = t.BaseType)
            {
                candidates = t.GetMethods(flags | BindingFlags.DeclaredOnly).Where(m => m.Name == methodName && m.GetParameters().Length == callArgs.Length).ToArray();
            }
            if (candidates.Length == 0) throw new ArgumentException(target.GetType().Name + " has no method " + methodName + " with " + callArgs.Length + " argument(s)");
            Exception lastError = null;
            foreach (MethodInfo method in candidates)
            {
                object[] parsed;
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    parsed = callArgs.Select((a, i) => Values.Parse(a, parameters[i].ParameterType)).ToArray();
                }
                catch (Exception e)
                {
                    lastError = e;
                    continue;
                }
                object result = method.Invoke(method.IsStatic ? null : target, parsed);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                else if (method.ReturnType != typeof(void)) Debug.Log(methodName + " returned " + Values.Format(result));
                return;
            }
            throw lastError ?? new ArgumentException("no matching " + methodName);
        }

        static void Click(string path)
        {
            GameObject go = FindObject(path);
            if (!go.activeInHierarchy) throw new ArgumentException(path + " is not active");
            var data = new PointerEventData(EventSystem.current);
            // Only handlers on this exact object are called, with no raycast and no search up the
            // parents, whereas Unity's event system passes a click to the nearest parent that has
            // a handler. So a click here fails with "nothing to click" in cases where Unity would
            // still deliver it.
            IPointerClickHandler[] handlers = go.GetComponents<IPointerClickHandler>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            if (handlers.Length == 0) throw new ArgumentException("nothing to click at " + path);
            foreach (IPointerClickHandler handler in handlers) handler.OnPointerClick(data);
        }

        /// <summary>
        /// A key (KeyCode name) or an XR controller button ("RightHand.triggerButton"): pressed,
        /// released, or pressed for one frame.
        /// </summary>
        static void Key(string name, bool press, bool release)
        {
            int dot = name.IndexOf('.');
            if (dot < 0)
            {
                KeyCode key = Enum.Parse<KeyCode>(name, true);
                if (press) Input.Press(key);
                if (press && release) Runtime.Frame();
                if (release) Input.Release(key);
                return;
            }
            XR.XRNode node = Enum.Parse<XR.XRNode>(name.Substring(0, dot), true);
            string button = name.Substring(dot + 1);
            FieldInfo usage = typeof(XR.CommonUsages).GetField(button) ?? throw new ArgumentException("unknown controller button " + button);
            string feature = ((XR.InputFeatureUsage<bool>)usage.GetValue(null)).name;
            if (press) SetButton(node, feature, true);
            if (press && release) Runtime.Frame();
            if (release) SetButton(node, feature, false);
        }

        static void SetButton(XR.XRNode node, string feature, bool pressed)
        {
            XR.InputDevices.SetFeature(node, feature, pressed);
            if (feature == "TriggerButton" || feature == "GripButton")
            {
                XR.InputDevices.SetFeature(node, feature.Replace("Button", ""), pressed ? 1f : 0f);
            }
        }

        /// <summary>
        /// The pointer on an object: enter and down (with the left mouse button) in one frame, then
        /// up, click and exit; UI handlers get pointer events, scripts the OnMouse messages.
        /// </summary>
        static void Mouse(string path)
        {
            GameObject go = FindObject(path);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
            EventSystem.pointerTarget = go;
            Input.Press(KeyCode.Mouse0);
            foreach (IPointerEnterHandler h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            SendToScripts(go, "OnMouseEnter");
            SendToScripts(go, "OnMouseOver");
            foreach (IPointerDownHandler h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            SendToScripts(go, "OnMouseDown");
            Runtime.Frame();
            Input.Release(KeyCode.Mouse0);
            foreach (IPointerUpHandler h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            SendToScripts(go, "OnMouseUp");
            foreach (IPointerClickHandler h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
            SendToScripts(go, "OnMouseUpAsButton");
            foreach (IPointerExitHandler h in go.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
            SendToScripts(go, "OnMouseExit");
            EventSystem.pointerTarget = null;
        }

        /// <summary>OnMouse messages reach scripts on objects with a collider, as Unity's mouse ray does.</summary>
        static void SendToScripts(GameObject go, string message)
        {
            if (go.GetComponent<Collider>() == null) return;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb.isActiveAndEnabled) Messages.Send(mb, message);
            }
        }

        static void SetToggle(List<string> args)
        {
            Toggle toggle = FindObject(args[0]).GetComponent<Toggle>() ?? throw new ArgumentException(args[0] + " has no Toggle");
            bool on = args[1] == "on" || args[1] == "true";
            if (toggle.IsInteractable()) toggle.isOn = on;
            else Debug.LogWarning(args[0] + " is not interactable");
        }

        /// <summary>Types TEXT into the input field at PATH (the rest of the line, quoted or not), then presses Enter.</summary>
        static void TypeText(List<string> args)
        {
            GameObject go = FindObject(args[0]);
            InputFieldBase field = go.GetComponent<InputFieldBase>() ?? throw new ArgumentException(args[0] + " has no input field");
            if (!go.activeInHierarchy || !field.isActiveAndEnabled || !field.IsInteractable())
            {
                Debug.LogWarning(args[0] + " is not active or not interactable");
                return;
            }
            string text = args.Count == 2 ? Values.Unquote(args[1]) : string.Join(" ", args.Skip(1));
            field.TypeAndSubmit(text);
        }

        /// <summary>Picks option INDEX of the dropdown at PATH, as a user does in its list.</summary>
        static void SelectOption(List<string> args)
        {
            GameObject go = FindObject(args[0]);
            DropdownBase dropdown = go.GetComponent<DropdownBase>() ?? throw new ArgumentException(args[0] + " has no dropdown");
            int index = int.Parse(args[1]);
            if (!go.activeInHierarchy || !dropdown.isActiveAndEnabled || !dropdown.IsInteractable())
            {
                Debug.LogWarning(args[0] + " is not active or not interactable");
                return;
            }
            dropdown.value = index;
        }

        static void Show(string path)
        {
            string name = path.TrimStart('@');
            if (Runtime.Assets.TryGetValue(name, out Object asset))
            {
                Runtime.Output.WriteLine("@" + name + " (" + asset.GetType().Name + ")");
                ShowFields(asset);
                return;
            }
            GameObject go = FindObject(path);
            Runtime.Output.WriteLine(Values.PathOf(go) + " [" + (go.activeInHierarchy ? "active" : go.activeSelf ? "inactive parent" : "inactive") + "] scene " + go.scene.name);
            Transform t = go.transform;
            Runtime.Output.WriteLine("  " + t.GetType().Name + " position " + t.position + " rotation " + t.eulerAngles + " scale " + t.localScale);
            foreach (Component c in go.components.Where(c => !(c is Transform)))
            {
                Runtime.Output.WriteLine("  " + c.GetType().Name + (c is Behaviour b && !b.enabled ? " (disabled)" : ""));
                ShowFields(c);
            }
        }

        static void ShowFields(object target)
        {
            foreach (FieldInfo f in Serialization.SerializedFields(target.GetType()))
            {
                string name = f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name;
                if (name.StartsWith("<")) name = name.Substring(1, name.IndexOf('>') - 1);
                Runtime.Output.WriteLine("    " + name + " = " + Values.Format(f.GetValue(target)));
            }
        }

        static void Tree()
        {
            foreach ((string name, GameObject[] roots) in Runtime.LoadedScenes())
            {
                Runtime.Output.WriteLine("scene " + name);
                foreach (GameObject root in roots) TreeLine(root, 1);
            }
        }

        static void TreeLine(GameObject go, int depth)
        {
            string components = string.Join(", ", go.components.Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            Runtime.Output.WriteLine(new string(' ', depth * 2) + go.name + (go.activeSelf ? "" : " [inactive]") + (components.Length > 0 ? " (" + components + ")" : ""));
            foreach (Transform child in go.transform.children) TreeLine(child.gameObject, depth + 1);
        }
    }
}
