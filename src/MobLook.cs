/*
 * Describes one look that can dress certain kinds of gear: its prefab, source, stage, unlock list,
 * model path and placement. Three constructors chain into the general one, and the helmet and
 * trophy forms then fill in helmet placement. Recolour, helmet and command-only status are derived
 * from stored fields rather than set directly, while the non-readonly fields can be changed after
 * construction.
 */
using System;
using UnityEngine;

namespace JallaFen
{
    internal sealed class MobLook
    {
        internal MobLook(string prefab, string name, string source, int stage, string[] unlocks,
            GearKind[] families, string modelPath, Vector3 rotation, Vector3 offset,
            string original = null)
        {
            Prefab = prefab;
            Name = name;
            Source = source;
            Stage = stage;
            Unlocks = unlocks;
            Families = families;
            ModelPath = modelPath;
            Rotation = rotation;
            Offset = offset;
            Original = original;
            // HeldLike becomes MobLooks.EmbersStaff only when at least one listed family passes
            // FamilyRules.Staff; otherwise it stays null.
            HeldLike = Array.Exists(families, FamilyRules.Staff) ? MobLooks.EmbersStaff : null;
        }

        /// <summary>
        /// Helmet form: it always dresses only GearKind.Helmet, uses "attach_skin" as the model
        /// path, and passes zero rotation and offset to the general constructor.
        /// </summary>
        internal MobLook(string prefab, string name, string source, int stage, string[] unlocks,
            Vector3 position, float[] rotation, float scale)
            : this(prefab, name, source, stage, unlocks, new[] { GearKind.Helmet }, "attach_skin",
                Vector3.zero, Vector3.zero)
        {
            HelmetPosition = position;
            HelmetRotation = rotation;
            HelmetScale = scale;
        }

        /// <summary>
        /// Trophy form: the trophy string is both the prefab and the sole unlock, and Name is left
        /// null, so CommandOnly is false.
        /// </summary>
        internal MobLook(string trophy, string source, int stage, Vector3 position, float[] rotation, float scale, bool modded = false, string modelPath = "attach")
            : this(trophy, null, source, stage, new[] { trophy }, new[] { GearKind.Helmet }, modelPath, Vector3.zero, Vector3.zero)
        {
            HelmetPosition = position;
            HelmetRotation = rotation;
            HelmetScale = scale;
            Trophy = true;
            Modded = modded;
        }

        internal bool Dresses(GearKind family)
        {
            // A recolour dresses nothing, whatever its Families; otherwise any listed family that
            // FamilyRules.SameFamily matches with the requested one is enough.
            return !Recolor && Array.Exists(Families, listed => FamilyRules.SameFamily(listed, family));
        }

        internal readonly string Prefab;
        internal readonly string Name;
        internal readonly string Source;
        internal readonly string Original;          // set for a recolour
        internal readonly string ModelPath;
        internal readonly string HeldLike;
        internal readonly string[] Unlocks;


        internal readonly GearKind[] Families;        // which kinds of item this look dresses
        internal readonly Vector3 Rotation;
        internal readonly Vector3 Offset;
        internal readonly int Stage;
        internal readonly Vector3 HelmetPosition;
        internal readonly float[] HelmetRotation;
        internal readonly float HelmetScale;
        internal float Guard;
        internal string Projectile;
        internal string ProjectileFor;
        internal bool Explosion;
        internal readonly bool Trophy;
        internal readonly bool Modded;
        internal TrophyWear Wear;
        internal Vector3 ModelScale = Vector3.one;
        internal bool Hood;
        internal bool Recolor { get { return Original != null; } }
        /// <summary>
        /// Helmet is true only when a helmet constructor received a non-null rotation array.
        /// </summary>
        internal bool Helmet { get { return HelmetRotation != null; } }
        /// <summary>
        /// An empty Unlocks array makes the look command-only.
        /// </summary>
        internal bool CommandOnly { get { return Unlocks.Length == 0; } }
        internal string[] LeftOut;
    }
}
