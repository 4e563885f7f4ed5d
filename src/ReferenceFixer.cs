/*
 * Rewires references after truck parts are swapped into a club room. It reads each serialized
 * field of every script in the room that holds a Unity object, an array of them or a List of them.
 * A reference into a replaced part is moved to the same relative path under that part's copy. A
 * reference into the donor room is moved to the same path under the club room, and anything else
 * is left unchanged. Paths are matched by name plus position among same-named siblings, and
 * resolved and unresolved remaps are counted for the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ManorClubbingRevived;

internal class ReferenceFixer
{
    private readonly Transform _room;
    private readonly Transform? _donor;
    /// <summary>
    /// Each pair is a child of the room that is about to be destroyed, together with the donor copy
    /// that replaces it.
    /// </summary>
    private readonly List<(Transform old, Transform copy)> _swaps;
    private int _fixed;
    private int _lost;

    public ReferenceFixer(Transform room, Transform? donor, List<(Transform old, Transform copy)> swaps)
    {
        _room = room;
        _donor = donor;
        _swaps = swaps;
    }

    public void Run()
    {
        foreach (var mb in _room.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            // Scripts under the parts being replaced are destroyed afterwards. Leave those alone.
            if (_swaps.Any(s => IsUnder(mb.transform, s.old))) continue;
            foreach (var field in SerializedFields(mb.GetType()))
                FixField(mb, field);
        }
        Plugin.Log.LogInfo($"{_room.name}: fixed {_fixed} references, {_lost} unresolved.");
    }

    private void FixField(MonoBehaviour owner, FieldInfo field)
    {
        var type = field.FieldType;
        // Plain null check on the boxed value; destroyed Unity objects pass and are filtered by
        // the Unity null checks below.
        var value = field.GetValue(owner);
        if (value == null) return;

        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            var obj = (UnityEngine.Object)value;
            // TryMap returns true once a remap is decided even if the target wasn't found, in
            // which case the field is set to null.
            if (TryMap(obj, owner, field, out var mapped))
                field.SetValue(owner, mapped);
            return;
        }

        if (type.IsArray && typeof(UnityEngine.Object).IsAssignableFrom(type.GetElementType()!))
        {
            var arr = (Array)value;
            var changed = false;
            var entries = new List<object?>();
            foreach (var e in arr)
            {
                // Null entries are legitimately left empty (optional slots), they aren't losses.
                if (e is UnityEngine.Object o && o != null && TryMap(o, owner, field, out var m))
                {
                    changed = true;
                    // Unresolved entries are dropped, so the array can shrink: [A, B, C] with B
                    // unresolved becomes [A', C].
                    if (m != null) entries.Add(m);
                    continue;
                }
                entries.Add(e);
            }
            if (!changed) return;
            // Arrays can't be resized, so a new one of the original element type replaces the
            // field.
            var result = Array.CreateInstance(type.GetElementType()!, entries.Count);
            for (var i = 0; i < entries.Count; i++) result.SetValue(entries[i], i);
            field.SetValue(owner, result);
            return;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(UnityEngine.Object).IsAssignableFrom(type.GetGenericArguments()[0]))
        {
            var list = (System.Collections.IList)value;
            // Walks backwards so RemoveAt doesn't shift entries still to be visited.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] is not UnityEngine.Object o || o == null) continue;
                if (!TryMap(o, owner, field, out var m)) continue;
                if (m != null)
                    list[i] = m;
                else
                    list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns false, with mapped left as the original, for anything that needs no change,
    /// including assets without a transform.
    /// </summary>
    private bool TryMap(UnityEngine.Object obj, MonoBehaviour owner, FieldInfo field, out UnityEngine.Object? mapped)
    {
        mapped = obj;
        var t = TransformOf(obj);
        if (t == null) return false;

        foreach (var (old, copy) in _swaps)
        {
            // A reference into an old part maps to the same path under that part's copy.
            if (!IsUnder(t, old)) continue;
            mapped = Resolve(obj, t, FindByPath(copy, PathFrom(old, t)));
            Count(mapped, obj, owner, field, old);
            return true;
        }
        // Checked after the swaps because old parts are themselves under the room; all other
        // in-room references stay as they are.
        if (IsUnder(t, _room)) return false;
        if (_donor != null && IsUnder(t, _donor))
        {
            // A reference to the donor room is replayed by path from the club room's root.
            mapped = Resolve(obj, t, FindByPath(_room, PathFrom(_donor, t)));
            Count(mapped, obj, owner, field, _donor);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only unresolved remaps are logged, as debug lines that carry the owner's path and the
    /// target's path.
    /// </summary>
    private void Count(UnityEngine.Object? mapped, UnityEngine.Object original, MonoBehaviour owner, FieldInfo field, Transform origin)
    {
        if (mapped != null)
        {
            _fixed++;
            return;
        }
        _lost++;
        var t = TransformOf(original);
        var originPath = string.Join("/", PathFrom(origin, t!).Select(s => s.name));
        var ownerPath = string.Join("/", PathFrom(_room, owner.transform).Select(s => s.name));
        Plugin.Log.LogDebug($"{_room.name}: unresolved {owner.GetType().Name}.{field.Name} on '{ownerPath}' -> {original.GetType().Name} '{origin.name}/{originPath}'");
    }

    /// <summary>
    /// A component maps by its index among components of the same type on its object: a second
    /// AudioSource on the source becomes the second on the target, or null if the target has only
    /// one.
    /// </summary>
    private static UnityEngine.Object? Resolve(UnityEngine.Object obj, Transform from, Transform? to)
    {
        if (to == null) return null;
        if (obj is GameObject) return to.gameObject;
        if (obj is Transform) return to;
        if (obj is Component c)
        {
            var src = from.GetComponents(c.GetType());
            var dst = to.GetComponents(c.GetType());
            var i = Array.IndexOf(src, c);
            return i >= 0 && i < dst.Length ? dst[i] : null;
        }
        return null;
    }

    private static Transform? TransformOf(UnityEngine.Object obj) => obj switch
    {
        GameObject go => go.transform,
        Component c => c.transform,
        _ => null,
    };

    /// <summary>
    /// Counts t itself as under root.
    /// </summary>
    private static bool IsUnder(Transform t, Transform root)
    {
        for (var cur = t; cur != null; cur = cur.parent)
            if (cur == root) return true;
        return false;
    }

    /// <summary>
    /// Lists root-to-leaf steps, excluding root, as name plus the number of earlier siblings with
    /// the same name; a second child named "Door" gives ("Door", 1). Returns empty when t is root.
    /// </summary>
    private static List<(string name, int sibling)> PathFrom(Transform root, Transform t)
    {
        var path = new List<(string, int)>();
        for (var cur = t; cur != root && cur != null; cur = cur.parent)
        {
            var sameNamed = 0;
            var parent = cur.parent;
            for (var i = 0; i < cur.GetSiblingIndex(); i++)
                if (parent.GetChild(i).name == cur.name) sameNamed++;
            path.Add((cur.name, sameNamed));
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Follows the steps child by child and gives null as soon as one step doesn't match; empty
    /// steps return root.
    /// </summary>
    private static Transform? FindByPath(Transform root, List<(string name, int sibling)> steps)
    {
        var cur = root;
        foreach (var (name, sibling) in steps)
        {
            Transform? match = null;
            var seen = 0;
            for (var i = 0; i < cur.childCount; i++)
            {
                var child = cur.GetChild(i);
                if (child.name != name) continue;
                if (seen++ != sibling) continue;
                match = child;
                break;
            }
            if (match == null) return null;
            cur = match;
        }
        return cur;
    }

    /// <summary>
    /// Yields fields as Unity would serialize them: walks the base types up to but excluding
    /// MonoBehaviour, skips non-serialized and readonly fields, and keeps non-public fields only
    /// when they carry SerializeField.
    /// </summary>
    private static IEnumerable<FieldInfo> SerializedFields(Type? type)
    {
        while (type != null && type != typeof(MonoBehaviour))
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized || f.IsInitOnly) continue;
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                yield return f;
            }
            type = type.BaseType;
        }
    }
}
