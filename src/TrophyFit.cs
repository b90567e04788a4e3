/*
 * Holds and edits the fit of a trophy worn as a helmet. TrophyFit is an immutable value: seven
 * numbers (size percent, right/up/forward in cm, pitch/yaw/roll in degrees) plus hood, head and
 * beard toggles, with clamping, stepping and a text form. TrophyFitBounds turns a model's bounding
 * box into a starting position and scale around the head anchor. TrophyFitDefaults supplies the
 * shipped per-trophy numbers. TrophyFitPage is the UI: its toggles, sliders and plus/minus buttons
 * build new TrophyFit values, push each one to TrophyFits.Preview, and save or revert through
 * TrophyFits.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JallaFen
{
    /// <summary>
    /// Never changed after construction. Every With method copies the array and returns a new
    /// instance, so a fit handed to TrophyFits or the page can be held without defensive copies.
    /// Index 0 is size percent, 1 to 3 are offsets in cm, and 4 to 6 are Euler angles in degrees.
    /// </summary>
    internal sealed class TrophyFit
    {
        internal const int Count = 7;
        private readonly float[] values;
        internal readonly bool Hood;
        internal readonly bool ShowHead;
        internal readonly bool ShowBeard;
        /// <summary>
        /// A new instance on each read: 100% size, no offset or rotation, and all three toggles
        /// off.
        /// </summary>
        internal static TrophyFit Default { get { return new TrophyFit(new[] { 100f, 0f, 0f, 0f, 0f, 0f, 0f }); } }

        private TrophyFit(float[] values, bool hood = false, bool showHead = false, bool showBeard = false)
        {
            this.values = values;
            this.Hood = hood;
            this.ShowHead = showHead;
            this.ShowBeard = showBeard;
        }
        internal float this[int index] { get { return this.values[index]; } }
        /// <summary>
        /// Ranges: index 0 is 25 to 250, indices 1 to 3 are -30 to 30, indices 4 to 6 are -180 to
        /// 180. Offsets move in steps of 0.5 and the other indices in steps of 1.
        /// </summary>
        internal static float Min(int index) { return index == 0 ? 25f : index < 4 ? -30f : -180f; }
        internal static float Max(int index) { return index == 0 ? 250f : index < 4 ? 30f : 180f; }
        internal static float Step(int index) { return index > 0 && index < 4 ? .5f : 1f; }

        internal TrophyFit With(int index, float value)
        {
            if (index < 0 || index >= Count) { throw new ArgumentOutOfRangeException("index"); }
            // NaN or infinity is ignored and the same instance comes back, so a bad slider or text
            // value cannot poison the fit.
            if (float.IsNaN(value) || float.IsInfinity(value)) { return this; }
            float[] next = (float[])values.Clone();
            // The value is snapped to the nearest step, with midpoints rounded away from zero, and
            // then clamped. Example: index 2 with 1.26 gives 1.26 / 0.5 = 2.52, which rounds to 3,
            // so 1.5. With -0.25, -0.5 rounds to -1, so -0.5. Index 0 with 260 rounds to 260 and
            // clamps to 250.
            next[index] = Math.Max(Min(index), Math.Min(Max(index), (float)Math.Round(value / Step(index), MidpointRounding.AwayFromZero) * Step(index)));
            return new TrophyFit(next, Hood, ShowHead, ShowBeard);
        }
        internal TrophyFit WithHood(bool hood) { return new TrophyFit((float[])values.Clone(), hood, ShowHead, ShowBeard); }
        internal TrophyFit WithHead(bool show) { return new TrophyFit((float[])values.Clone(), Hood, show, ShowBeard); }
        internal TrophyFit WithBeard(bool show) { return new TrophyFit((float[])values.Clone(), Hood, ShowHead, show); }

        /// <summary>
        /// Exact float comparison of all seven values plus the toggles. A null other is never the
        /// same.
        /// </summary>
        internal bool Same(TrophyFit other)
        {
            if (other == null || Hood != other.Hood || ShowHead != other.ShowHead || ShowBeard != other.ShowBeard) { return false; }
            for (int index = 0; index < Count; index++) { if (values[index] != other.values[index]) { return false; } }
            return true;
        }
        internal string Encode()
        {
            string[] text = new string[Count];
            // The "R" round-trip format in the invariant culture lets TryParse read back the
            // identical float whatever the locale. Example output: "100, 0, -1.5, 0, 0, 0, 0".
            for (int index = 0; index < Count; index++) { text[index] = values[index].ToString("R", CultureInfo.InvariantCulture); }
            return string.Join(", ", text);
        }
        /// <summary>
        /// Reads only the seven numbers. The result always has all toggles off, so callers such as
        /// TrophyFits.Saved apply the toggles afterwards. On any failure, fit is left as Default
        /// and false is returned.
        /// </summary>
        internal static bool TryParse(string text, out TrophyFit fit)
        {
            fit = Default;
            if (text == null) { return false; }
            // A wrong count of comma-separated parts fails outright. NumberStyles.Float accepts
            // the spaces that Encode writes after each comma.
            string[] parts = text.Split(',');
            if (parts.Length != Count) { return false; }
            float[] values = new float[Count];
            for (int index = 0; index < Count; index++)
            {
                // Each value must be finite and inside Min/Max for its index. Values between steps
                // are kept as written, not snapped.
                if (!float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]) || float.IsNaN(values[index]) || float.IsInfinity(values[index]) || values[index] < Min(index) || values[index] > Max(index)) { return false; }
            }
            fit = new TrophyFit(values);
            return true;
        }
    }

    /// <summary>
    /// Maps a model's bounding box onto the head anchor. The largest side is scaled to InitialSize,
    /// and the box is placed so that its x/z centre and its bottom (min.y) land on the anchor.
    /// </summary>
    internal static class TrophyFitBounds
    {
        internal const float InitialSize = .32f;
        internal static bool Normalize(Vector3 min, Vector3 max, out Vector3 position, out float scale)
        {
            position = Vector3.zero;
            scale = 1f;
            Vector3 size = max - min;
            float largest = Math.Max(size.x, Math.Max(size.y, size.z));
            // Non-finite corners, inverted boxes and boxes with no real extent (largest side under
            // 0.0001) fail. position and scale then stay at zero and 1.
            if (!Finite(min.x) || !Finite(min.y) || !Finite(min.z) || !Finite(max.x) || !Finite(max.y) || !Finite(max.z) || size.x < 0f || size.y < 0f || size.z < 0f || !Finite(largest) || largest < .0001f) { return false; }
            scale = InitialSize / largest;
            Vector3 center = min + size * .5f;
            // Example: min (0, 0.2, 0), max (0.64, 0.52, 0.4). Size is (0.64, 0.32, 0.4), so scale
            // is 0.32 / 0.64 = 0.5. The centre is (0.32, 0.36, 0.2), and the offset (-0.32, -0.2,
            // -0.2) * 0.5 gives Anchor + (-0.16, -0.1, -0.1).
            position = TrophyFits.Anchor + new Vector3(-center.x, -min.y, -center.z) * scale;
            return Finite(position.x) && Finite(position.y) && Finite(position.z);
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    internal static class TrophyFitDefaults
    {
        /// <summary>
        /// Shipped numbers per trophy prefab, matched by exact ordinal name. Each string is parsed
        /// when the type initialises, so a malformed or out-of-range preset throws there and makes
        /// the type unusable.
        /// </summary>
        private static readonly Dictionary<string, TrophyFit> fits = new Dictionary<string, TrophyFit>(StringComparer.Ordinal) {
            { "TrophyNeck", Parse("85, 0, -15, 0, -60, 0, 0") }, { "TrophyEikthyr", Parse("108, 0, 0, 0, 0, 0, 0") },
            { "TrophyGreydwarf", Parse("110, 0, 0, 0, 0, 0, 0") }, { "TrophyGreydwarfBrute", Parse("110, 0, 0, 0, 0, 0, 0") },
            { "TrophyBjorn", Parse("70, 0, -15, 0, 0, 0, 0") }, { "TrophyFrostTroll", Parse("125, 0, -3, 0, 0, 0, 0") },
            { "TrophyDraugr", Parse("115, 0, -3, 0, 0, 0, 0") }, { "TrophyLeech", Parse("100, 0, 0, 0, -67, 0, 0") },
            { "TrophySerpent", Parse("67, 0, 0, 0, 0, 0, 0") }, { "TrophyHatchling", Parse("75, 0, 0, 0, 0, 0, 0") },
            { "TrophySGolem", Parse("157, 0, 13, 0, -94, 0, 0") }, { "TrophyCultist", Parse("120, 0, -1.5, 0, 0, 0, 0") },
            { "TrophyCultist_Hildir", Parse("120, 0, -1, 0, 0, 0, 0") }, { "TrophyDragonQueen", Parse("75, 0, 0, 0, 0, 0, 0") },
            { "TrophyGoblinBrute", Parse("110, 0, -12, 0, 0, 0, 0") }, { "TrophyLox", Parse("67, 0, -6, 0, -5, 0, 0") },
            { "TrophyBjornUndead", Parse("80, 0, 0, 0, 0, 0, 0") }, { "TrophyGoblinBruteBrosBrute", Parse("110, 0, -12.5, 0, 0, 0, 0") },
            { "TrophyGoblinBruteBrosShaman", Parse("120, 0, -6, 0, 0, 0, 0") }, { "TrophyGoblinKing", Parse("100, 0, -2, 0, 0, 0, 0") },
            { "TrophyGjall", Parse("50, 0, -5, 10, 0, 0, 0") }, { "TrophySeekerBrute", Parse("70, 0, -5, 4, -15, 0, 0") },
            { "TrophySeekerQueen", Parse("90, 0, -10, 0, -13, 0, 0") }, { "TrophyAsksvin", Parse("75, 0, -6.5, 0, -30, 0, 0") },
            { "TrophyCharredMelee", Parse("103, 0, -1, 0, 0, 0, 0") }, { "TrophyFallenValkyrie", Parse("125, 0, -1.5, 0, 0, 0, 0") },
            { "TrophyFader", Parse("70, 0, -5, 0, -15, 0, 0") }, { "TrophySeal", Parse("88, 0, -5.5, 0, -15, 0, 0") },
            { "TrophyMoose", Parse("100, 0, -5, 0, -10, 0, 0") }, { "TrophyElaking", Parse("135, 0, -10, 0, 0, 0, 0") },
            { "TrophyJotunWitch", Parse("130, 0, -5, 0, 0, 0, 0") }, { "TrophyJotunWarrior", Parse("120, 0, -10, 0, 0, 0, 0") },
            { "TrophyBarka", Parse("70, 0, -1, 0, -5, 0, 0") }, { "TrophyGreydwarfShaman", Parse("200, 0, 0, 0, 0, 0, 0") },
            { "TrophyBonemass", Parse("120, 0, -5, 15, 0, 0, 0") }, { "TrophyGoblinShaman", Parse("95, 0, -6, 22, -56, 0, 0") },
            { "TrophyBonemawSerpent", Parse("125, 0, 0, 0, -45, 0, 0") }
        };
        /// <summary>
        /// Exposes the prefab names that have shipped presets. All other trophies use Default.
        /// </summary>
        internal static IEnumerable<string> AdjustedPrefabs { get { return fits.Keys; } }
        /// <summary>
        /// A null or unknown prefab gets Default with its toggles off. TrophyFits.DefaultFor sets
        /// the toggles afterwards.
        /// </summary>
        internal static TrophyFit For(string prefab) { return prefab != null && fits.TryGetValue(prefab, out TrophyFit value) ? value : TrophyFit.Default; }
        private static TrophyFit Parse(string value)
        {
            TrophyFit fit;
            if (!TrophyFit.TryParse(value, out fit)) { throw new InvalidOperationException("Invalid shipped trophy fitting preset: " + value); }
            return fit;
        }
    }

    /// <summary>
    /// The second page of the illusion window, which edits one trophy's fit. fit is the working
    /// copy, and each edit previews immediately through TrophyFits.Preview. Save writes it to
    /// config, Revert reloads the saved fit, and Close cancels any preview that was not saved.
    /// </summary>
    internal sealed class TrophyFitPage
    {
        internal const float Height = 642f;
        private readonly GameObject root;
        private readonly string prefab;
        private readonly TMP_Text status;
        private readonly Button save;
        private readonly Button revert;
        private readonly Button apply;
        private readonly Toggle hood;
        private readonly Toggle head;
        private readonly Toggle beard;
        internal readonly FocusLayer Layer;
        private TrophyFit fit;
        private readonly Slider[] sliders = new Slider[TrophyFit.Count];
        private readonly TMP_Text[] values = new TMP_Text[TrophyFit.Count];
        private readonly Button[] minus = new Button[TrophyFit.Count];
        private readonly Button[] plus = new Button[TrophyFit.Count];
        /// <summary>
        /// True while Refresh writes values into controls. The toggle and slider handlers check it
        /// so that syncing the UI does not feed back into Set.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Whether the saved fit text parsed when last loaded. While it is false, the page counts
        /// as dirty so Save can overwrite the unreadable text.
        /// </summary>
        private bool readable;
        /// <summary>
        /// A one-shot status message. Set clears it, Save, Revert and Report fill it, and it
        /// outranks every computed status in Refresh.
        /// </summary>
        private string message = "";
        private static readonly string[] Titles = { "Size", "Left / right", "Down / up", "Back / forward", "Pitch", "Yaw", "Roll" };

        internal TrophyFitPage(RectTransform parent, string prefab, Action back, Action applyTrophy)
        {
            this.prefab = prefab;
            // The page opens on the saved fit rather than any preview still active.
            fit = TrophyFits.Saved(prefab, out readable);
            root = new GameObject("Trophy fitting page", typeof(RectTransform));
            RectTransform page = (RectTransform)root.transform;
            page.SetParent(parent, false);
            page.anchorMin = Vector2.zero; page.anchorMax = Vector2.one; page.sizeDelta = Vector2.zero;
            IllusionWindow.Label("Trophy", page, AppearanceCollection.Name(new CollectedAppearance(prefab, 0, 1)), 0, -76, 426, 30, 19, true, TextAlignmentOptions.Center);
            IllusionWindow.Label("Fit hint", page, "Equip this trophy to preview. Save keeps its fit across characters.\nPosition follows your head: +right, +up, +forward.", 0, -116, 426, 42, 13, false, TextAlignmentOptions.Center);
            Layer = new FocusLayer(page, "{A} Adjust / select   {LB}{RB} Page   {B} Back");
            hood = IllusionWindow.Choice(page, "Inner hood", -143, -154, on => { if (!syncing) { Set(fit.WithHood(on)); } }, 13, 132); head = IllusionWindow.Choice(page, "Show head", 0, -154, on => { if (!syncing) { Set(fit.WithHead(on)); } }, 13, 132); beard = IllusionWindow.Choice(page, "Show beard", 143, -154, on => { if (!syncing) { Set(fit.WithBeard(on)); } }, 13, 132);
            Layer.Add(hood); Layer.Add(head); Layer.Add(beard);
            // One row for each fit value, 39 units apart starting at y = -193. The last row, index
            // 6, sits at -427.
            for (int index = 0; index < TrophyFit.Count; index++) { Row(page, index, -193 - 39 * index); }
            status = IllusionWindow.Label("Fit status", page, "", 0, -474, 426, 46, 13, false, TextAlignmentOptions.Center);
            save = IllusionWindow.ButtonAt("Save trophy fit", page, "Save fit", -143, -522, 132, 34, Save, 16); revert = IllusionWindow.ButtonAt("Revert trophy fit", page, "Revert", 0, -522, 132, 34, Revert, 16); Button reset = IllusionWindow.ButtonAt("Reset trophy fit", page, "Reset to default", 143, -522, 132, 34, () => Set(TrophyFits.DefaultFor(prefab)), 14);
            Button fitBack = IllusionWindow.ButtonAt("Back to illusion", page, "< Apply Illusion", -108, -572, 210, 36, back, 16); apply = IllusionWindow.ButtonAt("Apply fitted trophy", page, "Apply trophy to item", 108, -572, 210, 36, applyTrophy, 14);
            IllusionWindow.Label("Fit page number", page, "2 / 2  ·  Unsaved changes revert when you leave this page.", 0, -612, 426, 24, 12, false, TextAlignmentOptions.Center);
            foreach (Selectable item in new Selectable[] { save, revert, reset, fitBack, apply }) { Layer.Add(item); }
            // With only two pages, both page keys go back. Focus starts on the first plus button,
            // and Refresh fills in the initial values.
            Layer.PreviousPage = back; Layer.NextPage = back; Layer.StartAt(plus[0]); Refresh();
        }
        private void Row(RectTransform parent, int index, float y)
        {
            IllusionWindow.Label(Titles[index], parent, Titles[index], -163, y, 100, 28, 14, false, TextAlignmentOptions.Left);
            values[index] = IllusionWindow.Label("Value", parent, "", 174, y, 78, 30, 14, false, TextAlignmentOptions.Right);
            // Both buttons step from the current value and pass through With, which snaps and
            // clamps. At a limit, Refresh disables the button, so clamping there is a backstop.
            minus[index] = IllusionWindow.ButtonAt("Decrease " + Titles[index], parent, "−", -92, y, 30, 30, () => Change(index, fit[index] - TrophyFit.Step(index)), 18);
            plus[index] = IllusionWindow.ButtonAt("Increase " + Titles[index], parent, "+", 116, y, 30, 30, () => Change(index, fit[index] + TrophyFit.Step(index)), 18);
            GameObject sliderObject = new GameObject(Titles[index] + " slider", typeof(RectTransform), typeof(Image), typeof(Slider));
            sliderObject.GetComponent<Image>().color = Color.clear;
            RectTransform sliderRect = (RectTransform)sliderObject.transform;
            IllusionWindow.Place(sliderRect, parent, 12, y, 164, 30);
            GameObject trackObject = new GameObject("Track", typeof(RectTransform), typeof(Image));
            IllusionWindow.Place((RectTransform)trackObject.transform, sliderRect, 0, -15, 150, 6);
            trackObject.GetComponent<Image>().color = new Color(.35f, .30f, .22f, 1);
            GameObject areaObject = new GameObject("Handle area", typeof(RectTransform));
            IllusionWindow.Place((RectTransform)areaObject.transform, sliderRect, 0, -15, 150, 30);
            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRect = (RectTransform)handleObject.transform;
            IllusionWindow.Place(handleRect, (RectTransform)areaObject.transform, 0, -15, 12, 24);
            Slider slider = sliderObject.GetComponent<Slider>();
            slider.handleRect = handleRect; slider.targetGraphic = handleObject.GetComponent<Image>(); handleObject.GetComponent<Image>().color = FocusLayer.Gold;
            slider.direction = Slider.Direction.LeftToRight;
            // The slider works in whole step units so it lands only on valid values. Index 1 runs
            // -60 to 60 (±30 cm at 0.5), index 0 runs 25 to 250, and index 4 runs -180 to 180.
            slider.minValue = TrophyFit.Min(index) / TrophyFit.Step(index); slider.maxValue = TrophyFit.Max(index) / TrophyFit.Step(index); slider.wholeNumbers = true;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            // Slider units are turned back into real values, for example 7 on an offset row
            // becomes 3.5 cm.
            slider.onValueChanged.AddListener(value => { if (!syncing) { Change(index, value * TrophyFit.Step(index)); } });
            sliders[index] = slider; Layer.Add(minus[index]); Layer.Add(plus[index]);
        }
        private void Change(int index, float value) { Set(fit.With(index, value)); }
        /// <summary>
        /// Every edit clears the message, pushes the new fit as the live preview, then redraws.
        /// </summary>
        private void Set(TrophyFit value) { fit = value; message = ""; TrophyFits.Preview(prefab, fit); Refresh(); }
        private void Save()
        {
            // Save fills message with its reason on success or failure. Only a successful write
            // marks the saved text readable again.
            if (TrophyFits.Save(prefab, fit, out message)) { readable = true; }
            Refresh();
        }
        private void Revert()
        {
            // Reloads the saved fit and previews it, which lets TrophyFits drop the unsaved
            // preview's effect on worn copies.
            fit = TrophyFits.Saved(prefab, out readable); message = "Saved fit restored."; TrophyFits.Preview(prefab, fit); Refresh();
        }
        internal void Report(string text) { message = text ?? ""; Refresh(); }
        internal void Refresh()
        {
            // The saved fit is reread on every refresh, so edits made elsewhere change dirty. An
            // unreadable saved text counts as dirty even when the numbers match the default shown.
            TrophyFit saved = TrophyFits.Saved(prefab, out bool saveReadable); bool dirty = !fit.Same(saved) || !readable || !saveReadable; syncing = true;
            hood.SetIsOnWithoutNotify(fit.Hood); head.SetIsOnWithoutNotify(fit.ShowHead); beard.SetIsOnWithoutNotify(fit.ShowBeard);
            // SetValueWithoutNotify together with syncing keeps these writes from firing the
            // handlers. Labels show size as "0%", offsets as "0.0 cm" and angles as "0°", for
            // example "-1.5 cm".
            for (int index = 0; index < TrophyFit.Count; index++) { sliders[index].SetValueWithoutNotify(fit[index] / TrophyFit.Step(index)); values[index].text = fit[index].ToString(index > 0 && index < 4 ? "0.0" : "0", CultureInfo.InvariantCulture) + (index == 0 ? "%" : index < 4 ? " cm" : "°"); minus[index].interactable = fit[index] > TrophyFit.Min(index); plus[index].interactable = fit[index] < TrophyFit.Max(index); } syncing = false;
            // Status order: pending message, then unreadable save, then trophy not yet applied,
            // then unsaved preview, then saved. Apply is enabled only when the window allows
            // applying and the target does not already use this trophy.
            save.interactable = dirty; revert.interactable = dirty; apply.interactable = IllusionWindow.CanApplySelected && !Applied(); status.text = message.Length > 0 ? message : !readable || !saveReadable ? "The saved fit could not be read. Save fit will replace it." : !Applied() ? "Apply this trophy to your item, then equip it to see the fit." : dirty ? "Previewing changes. Save fit to keep them." : "Saved fit. Changes preview on worn copies of this trophy.";
        }
        /// <summary>
        /// True when the target's raw illusion text parses and names this prefab as its donor.
        /// </summary>
        private bool Applied() { return Appearance.TryParse(Illusions.Raw(IllusionWindow.Target), out Appearance applied) && applied.Donor == prefab; }
        /// <summary>
        /// The preview is cancelled before the page goes, so unsaved changes stop showing. The page
        /// is deactivated first because Object.Destroy takes effect only at the end of the frame.
        /// </summary>
        internal void Close() { TrophyFits.CancelPreview(); if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); } }
    }
}
