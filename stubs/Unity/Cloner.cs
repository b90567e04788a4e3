// Stand-in for Unity (UnityEngine), written for JallaFen: what Object.Instantiate does (copies serialized fields, remaps references). Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                // An asset (Material, Mesh, ScriptableObject...): a copy of its fields.
                Object copy = (Object)CreateInstance(original.GetType());
                Dictionary<object, object> assetMap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { { original, copy } };
                CopyFields(original, copy, assetMap, 0);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return copy;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject cloneRoot = Build(sourceRoot, map, pairs);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs) CopyFields(pair.Key, pair.Value, map, 0);

            Transform t = cloneRoot.transform;
            Transform s = sourceRoot.transform;
            if (position.HasValue)
            {
                t.localRotation = rotation.Value;
                t.localScale = s.localScale;
                if (parent != null)
                {
                    AttachSilently(t, parent);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else
                {
                    t.localPosition = position.Value;
                }
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    Vector3 worldPosition = s.position;
                    Quaternion worldRotation = s.rotation;
                    Vector3 worldScale = s.lossyScale;
                    AttachSilently(t, parent);
                    t.rotation = worldRotation;
                    Vector3 parentScale = parent.lossyScale;
                    t.localScale = new Vector3(Safe(worldScale.x, parentScale.x), Safe(worldScale.y, parentScale.y), Safe(worldScale.z, parentScale.z));
                    t.position = worldPosition;
                }
                else
                {
                    AttachSilently(t, parent);
                }
            }
            else
            {
                // Without a parent the clone keeps the original's world placement.
                if (s.parentInternal != null)
                {
                    t.localRotation = s.rotation;
                    t.localScale = s.lossyScale;
                    t.localPosition = s.position;
                }
            }

            foreach (object o in map.Values)
            {
                if (o is GameObject go) go.m_Building = false;
            }
            if (cloneRoot.activeInHierarchy)
            {
                foreach (Component c in Lifecycle.ActiveBehaviours(cloneRoot))
                {
                    if (!c.m_Destroyed && c.gameObject.activeInHierarchy) Lifecycle.Activate(c);
                }
            }
            if (original is Component comp) return (Object)map[comp];
            return cloneRoot;
        }

        private static float Safe(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        private static void AttachSilently(Transform t, Transform parent)
        {
            t.parentInternal = parent;
            parent.children.Add(t);
        }

        private static GameObject Build(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject clone = new GameObject(source.name, source.transform is RectTransform, true);
            clone.SetActiveSilently(source.activeSelf);
            clone.layer = source.layer;
            clone.hideFlags = source.hideFlags;
            map[source] = clone;
            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component copy;
                if (c is Transform)
                {
                    copy = clone.transform;
                }
                else
                {
                    copy = (Component)CreateInstance(c.GetType());
                    clone.AttachComponent(copy);
                }
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = Build(child.gameObject, map, pairs);
                childClone.transform.parentInternal = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        private static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            object created = RuntimeHelpers.GetUninitializedObject(type);
            if (created is Object o) o.Register();
            return created;
        }

        private static bool IsSystemType(Type type)
        {
            string ns = type.Namespace ?? "";
            return type.Assembly == typeof(object).Assembly || ns == "System" || ns.StartsWith("System.");
        }

        private static bool IsStandInType(Type type)
        {
            return type.Assembly == typeof(Object).Assembly;
        }

        // Unity copies serialized fields: public or [SerializeField], not [NonSerialized], not static/readonly.
        // The stand-in's own types keep all their state except what is marked [NonSerialized].
        private static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (IsStandInType(f.DeclaringType)) return true;
            if (f.IsInitOnly) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        internal static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    bool own = IsStandInType(f.DeclaringType);
                    if (!own && !SerializableType(f.FieldType)) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth, own));
                }
            }
        }

        private static bool SerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            // Element types are checked recursively, so a List<List<int>> or an array of int[]
            // counts as serializable here and its contents are copied into the clone. Unity's
            // serializer does not copy such nested containers.
            if (type.IsArray) return type.GetArrayRank() == 1 && SerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(type.GetGenericArguments()[0]);
            if (IsStandInType(type)) return true;
            if (type.IsGenericType || type.IsAbstract || type.IsInterface || IsSystemType(type)) return false;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Dictionary<object, object> map, int depth, bool own)
        {
            // A null reference stays null in the clone. Unity's serializer has no null for fields
            // of serializable classes, lists or arrays, so in a Unity clone the same field holds a
            // new empty instance.
            if (value == null) return null;
            Type type = value.GetType();
            if (value is Object o)
            {
                return map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1, own), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1, own));
                return list;
            }
            if (typeof(Delegate).IsAssignableFrom(type)) return own ? null : value;
            if (IsSystemType(type))
            {
                // The stand-in's own collections (dictionaries, sets) are copied; other system values are kept.
                if (!own) return null;
                if (type.IsValueType) return value;
                if (value is IDictionary dictionary)
                {
                    IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = CopyValue(entry.Value, map, depth + 1, own);
                    return copy;
                }
                try
                {
                    return Activator.CreateInstance(type, value);
                }
                catch (Exception)
                {
                    return value;
                }
            }
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) || IsStandInType(type))
            {
                if (type.IsValueType && IsPlain(type)) return value;
                object copy = type.IsValueType ? RuntimeHelpers.GetUninitializedObject(type) : CreateInstance(type);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return own ? value : null;
        }

        private static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();

        // A struct holding only numbers (Vector3, Color...) is copied as it is.
        private static bool IsPlain(Type type)
        {
            if (plain.TryGetValue(type, out bool result)) return result;
            result = true;
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum || (ft.IsValueType && ft != type && IsPlain(ft))))
                {
                    result = false;
                    break;
                }
            }
            plain[type] = result;
            return result;
        }
    }
}
