using System;
using System.Collections.Generic;
using UnityEngine;

namespace JallaFen;
public static class Compatibility
{
    internal sealed class GearRule { internal GearKind Family; internal string Moveset; }
    internal sealed class ModelRule { internal string Path; internal bool Skinned; internal Vector3 Offset, Rotation, Scale; }
    internal static int Revision { get; private set; }
    private static readonly Dictionary<string, GearRule> gear = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ModelRule> models = new(StringComparer.Ordinal);
    private static readonly HashSet<Type> storage = new();
    private static readonly HashSet<Type> processors = new();
    private static readonly List<Func<bool>> windows = new();
    /// <summary>
    /// Every change that takes effect bumps Revision and drops cached definitions. Unregistering
    /// something that is absent changes nothing.
    /// </summary>
    private static void Changed()
    {
        Revision++;
        Plugin.InvalidateDefinitions();
    }
    private static void Name(string name)
    {
        // Names are matched ordinally and case-sensitively, so they must be exact.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160) throw new ArgumentException("An exact prefab name is required.");
        foreach (var c in name) if (char.IsControl(c)) throw new ArgumentException("Invalid prefab name.");
    }
    public static void RegisterGear(string prefabName, GearKind family, string moveset = null)
    {
        Name(prefabName);
        if (family == GearKind.Unsupported || family == GearKind.UnknownWeapon || !Enum.IsDefined(typeof(GearKind), family)) throw new ArgumentException("A supported equipment family is required.");
        if (moveset != null) Name(moveset);
        gear[prefabName] = new GearRule { Family = family, Moveset = moveset };
        Changed();
    }
    public static void RegisterModel(string prefabName, ModelPurpose purpose, string path) =>
        RegisterModel(prefabName, purpose, path, Vector3.zero, Vector3.zero, Vector3.one);
    public static void RegisterModel(string prefabName, ModelPurpose purpose, string path, Vector3 offset, Vector3 rotationDegrees, Vector3 scale, bool skinned = false)
    {
        Name(prefabName);
        if (!Enum.IsDefined(typeof(ModelPurpose), purpose)) throw new ArgumentException("Unknown model purpose.");
        if (string.IsNullOrWhiteSpace(path) || path.Length > 512 || path.StartsWith("/", StringComparison.Ordinal)) throw new ArgumentException("A relative child model path is required.");
        // Splitting on '/' also rejects doubled or trailing slashes as empty segments, as well as
        // "." and "..", so the path cannot climb above the prefab.
        foreach (var segment in path.Split('/')) if (segment.Length == 0 || segment == "." || segment == "..") throw new ArgumentException("Model paths must stay beneath their prefab.");
        foreach (var c in path) if (char.IsControl(c)) throw new ArgumentException("Invalid model path.");
        if (!Finite(offset) || !Finite(rotationDegrees) || !Finite(scale) || scale.x <= 0 || scale.y <= 0 || scale.z <= 0) throw new ArgumentException("Model transforms must be finite, with positive scale.");
        // The key joins the prefab name and the purpose's enum name, so one prefab holds one rule
        // per purpose, and re-registering replaces it.
        models[prefabName + ":" + purpose] = new ModelRule { Path = path, Offset = offset, Rotation = rotationDegrees, Scale = scale, Skinned = skinned };
        Changed();
    }
    private static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    private static void ComponentType(Type type)
    {
        // The base MonoBehaviour is refused. Lookups match the exact type, so subclasses of a
        // registered type are not covered.
        if (type == null || type == typeof(MonoBehaviour) || !typeof(MonoBehaviour).IsAssignableFrom(type)) throw new ArgumentException("An exact MonoBehaviour component type is required.");
    }
    public static void RegisterStorageComponent(Type type)
    {
        ComponentType(type); if (processors.Contains(type)) throw new InvalidOperationException("A processor cannot be approved as storage.");
        storage.Add(type); Changed();
    }
    public static void RegisterProcessorComponent(Type type)
    {
        // Processor status wins: the type leaves storage here, and RegisterStorageComponent
        // refuses it while it stays a processor.
        ComponentType(type); storage.Remove(type); processors.Add(type); Changed();
    }
    public static void RegisterBlockingWindow(Func<bool> isVisible)
    {
        if (isVisible == null) throw new ArgumentNullException(nameof(isVisible));
        // A delegate that is already registered is ignored and does not bump Revision.
        if (!windows.Contains(isVisible)) { windows.Add(isVisible); Changed(); }
    }
    public static void UnregisterGear(string prefabName)
    {
        Name(prefabName); if (gear.Remove(prefabName)) Changed();
    }
    public static void UnregisterModel(string prefabName, ModelPurpose purpose)
    {
        Name(prefabName); if (models.Remove(prefabName + ":" + purpose)) Changed();
    }
    public static void UnregisterStorageComponent(Type type) { if (type != null && storage.Remove(type)) Changed(); }
    public static void UnregisterProcessorComponent(Type type) { if (type != null && processors.Remove(type)) Changed(); }
    public static void UnregisterBlockingWindow(Func<bool> isVisible) { if (isVisible != null && windows.Remove(isVisible)) Changed(); }
    internal static bool Gear(string name, out GearRule rule) => gear.TryGetValue(name, out rule);
    internal static bool Model(string name, ModelPurpose purpose, out ModelRule rule)
    {
        if (models.TryGetValue(name + ":" + purpose, out rule)) return true;
        // A registered rule always wins. Only the Equipped purpose falls back to MobLooks, and
        // other purposes without a registration return false.
        rule = purpose == ModelPurpose.Equipped ? MobLooks.ModelRule(name) : null;
        return rule != null;
    }
    internal static bool Storage(Type type) => storage.Contains(type);
    internal static bool Processor(Type type) => processors.Contains(type);
    internal static bool WindowVisible()
    {
        // Any one visible window blocks; with none registered, nothing does.
        foreach (var visible in windows) if (visible()) return true; return false;
    }
}
