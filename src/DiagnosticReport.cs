/*
 * Builds a tab-separated text report on item prefabs that inspects definitions only, without
 * running the game. Build writes a header with the version and each feature's availability. It
 * then writes one row for every prefab that has an ItemDrop with shared data, optionally narrowed
 * by a case-insensitive name filter. Each row combines results from Classification,
 * VisualCapabilities, Compatibility and MobLooks, and an exception on one prefab becomes an ERROR
 * row instead of ending the report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace JallaFen
{
    internal static class DiagnosticReport
    {
        /// <summary>
        /// Null becomes an empty string, and tabs and line breaks become spaces, so a value stays
        /// in one cell of one row; for example "a\tb\nc" becomes "a b c".
        /// </summary>
        private static string Cell(object value)
        {
            string text = value == null ? "" : value.ToString();
            return text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        internal static string Build(IEnumerable<GameObject> prefabs,
                                     string filter = "")
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("JallaFen " + Plugin.Version + " [" + Plugin.BuildTag + "]");
            report.AppendLine("Definition inspection only; rendering, " +
                              "gameplay and multiplayer checks require a live " +
                              "test.");
            foreach (Features.State state in Features.States) {
                report.AppendLine("Feature\t" + state.Feature + '\t' +
                                  (state.Available ? "Available" : "Unavailable") +
                                  '\t' + Cell(state.Failure));
            }
            report.AppendLine("Prefab\tFamily\tSlot\tStance\tClassification " +
                              "evidence\tPrimary\tSecondary\tWorn model\tDrop " +
                              "model\tThrown model\tIcons\tParticle " +
                              "systems\tLights\tRegistration\tIssue\tMonster " +
                              "look");

            foreach (GameObject prefab in prefabs) {
                // && binds tighter than ||, so a null or destroyed prefab is always skipped, and a
                // live one is skipped only when the filter is nonempty and not found in its name.
                if (!prefab || !string.IsNullOrEmpty(filter) &&
                    prefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try {
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                    // A prefab without ItemDrop or shared data is skipped silently rather than
                    // reported as an error.
                    if (item?.m_shared == null)
                        continue;
                    GearSignature signature = Classification.Of(prefab);
                    bool worn = VisualCapabilities.Equipment(prefab, signature.Kind);
                    ModelPlan drop = VisualCapabilities.Dropped(prefab);
                    // Only spears get a thrown model plan; for other kinds the thrown column shows
                    // "N/A".
                    ModelPlan thrown = signature.Kind == GearKind.Spear
                        ? VisualCapabilities.Thrown(prefab)
                        : null;
                    bool outfit = Compatibility.Gear(prefab.name, out _);
                    // The first matching case sets the text: trophy, then monster weapon look,
                    // then an unclassified kind (the default GearKind) using the signature's own
                    // issue, then a missing worn model. A trophy that has a worn model yields "".
                    string rendering =
                        MobLooks.IsTrophy(prefab.name)
                        ? (worn ? "" : "Trophy model missing")
                        : MobLooks.IsWeaponLook(prefab.name)
                        ? (worn ? "" : "Monster model path missing")
                        : signature.Kind == default(GearKind) ? signature.Issue
                        : !worn
                        ? "No worn model; application unavailable" : "";
                    // Each purpose with a model rule marks the prefab as registered, even if that
                    // purpose's path is missing, and appends any problem to the rendering text.
                    foreach (ModelPurpose purpose in (ModelPurpose[])
                             Enum.GetValues(typeof(ModelPurpose))) {
                        if (!Compatibility.Model(prefab.name, purpose,
                                                 out Compatibility.ModelRule model))
                            continue;
                        outfit = true;
                        // Thrown models are checked against the secondary attack's projectile,
                        // which is null when there is no secondary attack or projectile.
                        GameObject source = purpose == ModelPurpose.Thrown
                            ? item.m_shared.m_secondaryAttack?.m_attackProjectile
                            : prefab;
                        if (!VisualCapabilities.Registered(
                                prefab, source, purpose, out _)) {
                            rendering += " Missing " + purpose +
                                         " path: " + model.Path + ";";
                        }
                        // Only equipped rules on cape, chest or legs gear get this note when the
                        // rule is not skinned.
                        if (purpose == ModelPurpose.Equipped && !model.Skinned &&
                            (signature.Kind == GearKind.Cape ||
                             signature.Kind == GearKind.Chest ||
                             signature.Kind == GearKind.Legs)) {
                            rendering += " Armor registration requires " +
                                         "skinned=true;";
                        }
                    }
                    // The values must stay in the same order as the header columns, or the rows
                    // will no longer line up with their titles.
                    report.AppendLine(string.Join("\t",
                        Cell(prefab.name), signature.Kind,
                        (ItemDrop.ItemData.ItemType)signature.ItemType,
                        (ItemDrop.ItemData.AnimationState)signature.Stance,
                        Cell(signature.Evidence), Cell(signature.Primary),
                        Cell(signature.Secondary),
                        worn ? "Available" : "Missing",
                        Cell(drop?.Description ?? "Original fallback"),
                        Cell(thrown?.Description ??
                            (signature.Kind == GearKind.Spear
                                ? "Original fallback" : "N/A")),
                        item.m_shared.m_icons?.Length ?? 0,
                        prefab.GetComponentsInChildren<ParticleSystem>(true)
                            .Length,
                        prefab.GetComponentsInChildren<Light>(true).Length,
                        outfit ? "Yes" : "No", Cell(rendering),
                        Cell(MobLookVisuals.Describe(prefab))));
                } catch (Exception exception) {
                    // Reports the innermost exception's message in the row that the prefab would
                    // otherwise fill.
                    report.AppendLine(Cell(prefab.name) + "\tERROR\t" +
                                      Cell(exception.GetBaseException().Message));
                }
            }
            return report.ToString();
        }
    }
}
