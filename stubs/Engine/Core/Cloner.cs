// Stand-in for the engine's Instantiate of a GameObject: the whole hierarchy with its components'
// serialized fields, references inside the copied hierarchy pointing at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject Clone(GameObject src, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(src, map);
            foreach (var kv in map.ToList())
                if (kv.Key is Component c) CopyFields(c, (Component)kv.Value, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, worldStays);
            if (!worldStays && parent == null) { copy.transform.localPosition = src.transform.position; copy.transform.localRotation = src.transform.rotation; }
            if (copy.activeInHierarchy)
                foreach (var c in copy.transform.GetComponentsInChildren<Component>(true).ToList())
                    if (c.gameObject.activeInHierarchy) c.Activated();
            return copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, true) { active = src.active, layer = src.layer, tag = src.tag };
            map[src] = g;
            foreach (var c in src.components.Where(c => !c.destroyed))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parentT = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Cloner).Assembly;

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.Name.EndsWith("k__BackingField") && !IsEngineType(t)) continue;
                    if (!IsEngineType(t) && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var ft = f.FieldType;
                    if (ft.Assembly == typeof(object).Assembly && !ft.IsValueType && ft != typeof(string) && !ft.IsArray
                        && !(ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))) continue;
                    if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                    f.SetValue(dst, Dup(f.GetValue(src), map, 0));
                }
        }

        static object Dup(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || depth > 8) return v;
            if (t.IsArray)
            {
                var a = (Array)v;
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Dup(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) l.Add(Dup(x, map, depth + 1));
                return l;
            }
            // An instance of a class not marked serializable is shared with the original here,
            // while Unity does not serialize such a field and leaves the copy with its own initial
            // value.
            if (t.Assembly == typeof(object).Assembly || !(t.IsValueType || t.IsSerializable)) return v;
            var copy = memberwise.Invoke(v, null);
            for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && !f.IsNotSerialized) f.SetValue(copy, Dup(f.GetValue(copy), map, depth + 1));
            return copy;
        }
    }
}
