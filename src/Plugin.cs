/*
 * Acts as the plugin's entry point: it reads the enabled switch, binds every setting in one
 * batched save, carries old settings over, and installs feature groups, where each group runs an
 * optional contract check and then a Harmony patch step. Setting-change handlers only raise flags.
 * Update consumes those flags on the next frame, and particle-motion changes wait for a short
 * settling delay. Instance, VisualRevision and the static config entries are shared with the rest
 * of the program. OnDestroy undoes the subscriptions made in Awake and stops the long-lived parts.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    /// <summary>
    /// The soft dependency makes BepInEx load this plugin after the Epic Loot plugin when that
    /// plugin is present, and it does not block loading when that plugin is absent.
    /// </summary>
    [BepInPlugin(Guid, "JallaFen", Version)]
    [BepInDependency(EpicLootBridge.EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its config file after it, so
        /// changing it gives the plugin a fresh identity and a fresh settings file.
        /// </summary>
        public const string Guid = "lansaza.JallaFen";
        public const string Version = "1.0.1";
        /// <summary>
        /// Release is only an alias of Version.
        /// </summary>
        public const string Release = Version;

        /// <summary>
        /// The tag is printed next to the version in the startup log lines written by Awake and
        /// Start.
        /// </summary>
        internal const string BuildTag = "release";

        /// <summary>
        /// Set only after the enabled switch reads true, and cleared at the end of OnDestroy. While
        /// it is null, WarnOnce and LogInfo do nothing, and InvalidateDefinitions only bumps the
        /// revision.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Enabled is read once, in Awake. Changing it later has no effect until the game restarts.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<KeyboardShortcut> RemoveKey;
        internal static ConfigEntry<ControllerButton> OpenButton;
        internal static ConfigEntry<ControllerButton> RemoveButton;
        internal static ConfigEntry<bool> SeeOthers;
        internal static ConfigEntry<bool> AllowUnknownTypes;
        internal static ConfigEntry<bool> OneCollection;
        internal static ConfigEntry<bool> DonorParticles;
        internal static ConfigEntry<bool> ShowLocked;
        internal static ConfigEntry<NameColorPreset> NameColor;
        internal static ConfigEntry<IllusionIndicator> Indicator;
        internal static ConfigEntry<bool> ShowRealNames;
        internal static ConfigEntry<bool> MonsterProjectiles;
        internal static ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Adjusted reads this switch to turn all four particle sliders below into 0 without
        /// touching their saved values.
        /// </summary>
        internal static ConfigEntry<bool> ParticleAdjustments;
        internal static ConfigEntry<int> ParticleFade;
        internal static ConfigEntry<int> ParticleInertia;
        internal static ConfigEntry<int> AttackFade;
        internal static ConfigEntry<int> AttackInertia;
        internal static ConfigEntry<bool> VanillaTrophyFitting;
        internal static ConfigEntry<bool> ModdedTrophyFitting;
        // Bumped by the settings that change what equipment displays.
        internal static int VisualRevision;

        /// <summary>
        /// Holds the keys already reported, so that WarnOnce and the error notice in Update fire
        /// once per plugin instance.
        /// </summary>
        readonly HashSet<string> warnings = new HashSet<string>();
        // Flags set by setting changes and handled in Update.
        volatile bool refreshSettings;
        /// <summary>
        /// Raised only by settings that change how names and the window look, so Update redraws the
        /// window without bumping VisualRevision.
        /// </summary>
        volatile bool refreshWindow;
        /// <summary>
        /// Raised by the particle master switch and the four particle sliders. Update turns it into
        /// a reattach deadline.
        /// </summary>
        volatile bool particleMotionChanged;
        /// <summary>
        /// The settling delay in seconds, measured on unscaled time so that a paused or slowed game
        /// still finishes it.
        /// </summary>
        const float ParticleMotionSettle = 0.3f;
        /// <summary>
        /// A value of -1 means no reattach is pending. Otherwise it holds the unscaled time at
        /// which ParticleMotion.Reattach runs. Example: a change seen at t=10.0 sets 10.3; another
        /// change seen at 10.2 moves it to 10.5, so dragging a slider causes one reattach instead
        /// of one per step.
        /// </summary>
        float particleMotionSettles = -1f;
        // Whether the enabled switch was read true.
        bool startupEnabled;
        // Set once startup has completed.
        bool ready;
        // The startup stage that failed, or null.
        string startupFailure;

        // A particle slider's value, or 0 while the adjustments switch is off.
        internal static int Adjusted(ConfigEntry<int> slider)
        {
            // A null slider yields 0. While ParticleAdjustments is still unbound it counts as on.
            // Example: fade at 75 with the switch off gives 0, and with the switch on gives 75.
            if (slider == null || (ParticleAdjustments != null && !ParticleAdjustments.Value))
            {
                return 0;
            }
            return slider.Value;
        }

        /// <summary>
        /// Runs the whole startup inside one try block, so any throw lands in FailStartup with the
        /// name of the stage that was running.
        /// </summary>
        void Awake()
        {
            // Names the startup stage in progress. Update gives specific player messages only for
            // "configuration" and "native contracts"; any other stage gets a generic one.
            string stage = "configuration";
            Logger.LogInfo("Initializing JallaFen " + Version + " [" + BuildTag + "] from "
                + typeof(Plugin).Assembly.Location);
            try
            {
                // Batched writes: the file is saved once when the binds are done instead of
                // once per bind.
                bool saveWrites = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                // The inner finally restores the save mode even when a bind throws or the disabled
                // branch returns early, so later setting changes are saved at once again.
                try
                {
                // Bound first, so a disabled plugin binds and migrates nothing else.
                Enabled = Config.Bind("General", "Enabled", true,
                    "Enable JallaFen. Requires restarting Valheim after changing this setting. Off at startup skips all gameplay hooks, UI, assets and per-frame work; BepInEx still loads this plugin to read this switch. Saved illusions and settings are kept.");
                if (!Enabled.Value)
                {
                    // Turning the component off stops Unity from calling Update. startupEnabled
                    // stays false, so Start and OnDestroy return at once as well.
                    enabled = false;
                    Logger.LogInfo("JallaFen is disabled. No gameplay hooks or update loop were installed. Restart Valheim after enabling it.");
                    return;
                }
                startupEnabled = true;
                // Set before the binds and patches so that WarnOnce, LogInfo and Notice already
                // work during the rest of startup.
                Instance = this;
                // Must run before the Show locked bind, because that entry takes its default from
                // UiPreferences.LegacyShowLocked.
                UiPreferences.Load();
                // The preserved values are read from the file before anything else is bound. Each
                // later Retire or CarryOver call sits after the binds it concerns, and CarryOver
                // takes the already bound entry as an argument.
                var preserved = ConfigMigration.Read(Config.ConfigFilePath);
                preserved.Retire(Config, "Appearance", "Better particles");
                preserved.Retire(Config, "Appearance", "Better particles speed");
                LegacyIconSetting.Migrate(Config);

                OpenKey = Config.Bind("Controls", "Open illusion window", new KeyboardShortcut(KeyCode.T),
                    "Open the illusion window in your inventory or an ordinary storage container. Hover your gear to select it automatically.");
                RemoveKey = Config.Bind("Controls", "Remove illusion", new KeyboardShortcut(KeyCode.Minus),
                    "Remove the illusion from your hovered inventory item. In the illusion window, uses its selected original when no item is hovered.");
                OpenButton = Config.Bind("Controls", "Open illusion window (controller)", ControllerButton.Back,
                    "Controller button that opens the illusion window for the item selected in your inventory, and closes it. Back is unused in the inventory. RightStick and LeftStick work only on your inventory grid, since the other panels use them (stack all, take all, repair). None turns it off.");
                RemoveButton = Config.Bind("Controls", "Remove illusion (controller)", ControllerButton.None,
                    "Controller button that removes the illusion from the item selected in your inventory, or from the illusion window's item. Same choices as the open button, which wins if both are the same; None turns it off.");
                SeeOthers = Config.Bind("Appearance", "See illusions on other players", true,
                    "Show other players' equipped and thrown-spear illusions, and their monster projectiles, on this client. Off keeps your own illusions visible. This is a local preference, not a server rule.");
                AllowUnknownTypes = Config.Bind("Appearance", "Allow mixing of unknown types", false,
                    "Allow unclassified weapons to borrow looks from other unclassified weapons after the type checks. Known types, equipment positions, and conflicting clues still stay separate. Existing illusions remain visible when this is off.");
                NameColor = Config.Bind("Appearance", "Illusion name color", NameColorPreset.Purple,
                    "Color of the names of items that wear an illusion.");
                Indicator = Config.Bind("Appearance", "Illusion indicator", IllusionIndicator.NameColor,
                    "How the names of items that wear an illusion are marked. NameColor colors the name; Marker keeps rarity colors and adds a colored diamond; Both uses both. Names you give items without an illusion stay plain.");
                ShowRealNames = Config.Bind("Appearance", "Show real names", false,
                    "Under the name an item shows (its illusion's or one you gave it), also show what it really is: a grey first line in its tooltip, and a second line when you look at it on the ground. Off: only the shown name. The illusion window always says which item it is.");
                MonsterProjectiles = Config.Bind("Appearance", "Monster projectiles", true,
                    "A bow wearing the Charred bow look shoots arrows that look like the Charred Marksman's (each arrow keeps its fire, frost or poison), and a Staff of Embers (the Fallen Warrior's and the Shadow's too) wearing a Fuling shaman staff look shoots the shaman's fireball and explosion. Only looks: damage, hits and fires stay the real item's. Only what you see.");
                ParticleAdjustments = Config.Bind("Appearance", "Particle adjustments", true,
                    "Master switch for the four particle fade and inertia sliders below. Off: the effects on the weapons and torches players hold are exactly Valheim's, and the sliders keep their values for when you turn it back on.");
                ParticleFade = Config.Bind("Appearance", "Particle fade outside attacks", 75,
                    new ConfigDescription("Outside attacks (walking, running, riding, sailing, turning): how much sooner the effects on the weapons and torches players hold fade while the weapon moves fast, so they leave shorter trails. A percentage of their life taken away at sprinting speed and above; slower movement takes away less. 0 is Valheim's own.",
                        new AcceptableValueRange<int>(0, 100)));
                AttackFade = Config.Bind("Appearance", "Particle fade in attacks", 75,
                    new ConfigDescription("During attacks (a swing from its wind-up to the end of its follow-through; a bow's shot and casting count too, but holding a bow drawn does not): how much sooner the effects fade while the weapon moves fast, so a swing leaves a shorter arc. A percentage of their life taken away at sprinting speed and above. Only this and the in-attack inertia apply to particles born during an attack; the outside-attack values never add to them. 0 is Valheim's own.",
                        new AcceptableValueRange<int>(0, 100)));
                ParticleInertia = Config.Bind("Appearance", "Particle inertia outside attacks", 15,
                    new ConfigDescription("Outside attacks: how much of the weapon's movement the effects' particles keep when they appear, as a percentage, so they carry on in that direction instead of stopping dead behind you. They are never tied to the character afterwards. 0 is Valheim's own. Flames with strong air drag lose it quickly.",
                        new AcceptableValueRange<int>(0, 100)));
                AttackInertia = Config.Bind("Appearance", "Particle inertia in attacks", 15,
                    new ConfigDescription("During attacks (wind-up to the end of the follow-through): how much of the swing's movement the effects' particles keep when they appear, as a percentage, so they are flung along the swing. Only this and the in-attack fade apply to particles born during an attack; the outside-attack values never add to them. They are never tied to the character afterwards. 0 is Valheim's own.",
                        new AcceptableValueRange<int>(0, 100)));
                // These calls must follow the ParticleFade and ParticleInertia binds, since they
                // receive those entries.
                preserved.CarryOver(Config, "Appearance", "Particle fade with speed", ParticleFade, 50);
                preserved.CarryOver(Config, "Appearance", "Particle inertia", ParticleInertia, 50);

                OneCollection = Config.Bind("Illusion window", "One collection at a time", true,
                    "Opening the appearance or particle collection closes the other one.");
                DonorParticles = Config.Bind("Illusion window", "Particles follow the chosen appearance", true,
                    "Choosing an appearance also puts it in the Particles slot, replacing any earlier particle choice. An appearance without particles leaves the slot on automatic.");
                ShowLocked = Config.Bind("Illusion window", "Show locked", UiPreferences.LegacyShowLocked,
                    "Show locked appearances, trophy heads and particle effects as dark silhouettes with a question mark. Their names and descriptions stay hidden until unlocked. Off hides every locked entry. This does not unlock them.");
                VanillaTrophyFitting = Config.Bind("Illusion window", "Vanilla trophy fitting", false,
                    "Show the Trophy fit page for vanilla trophies, to adjust size, rotation, position, hood, head and beard. Off hides their fitting page and cancels any unsaved preview. Saved trophy fits still apply.");
                ModdedTrophyFitting = Config.Bind("Illusion window", "Modded trophy fitting", true,
                    "Show the Trophy fit page for trophies added by other mods, to adjust size, rotation, position, hood, head and beard. Off hides their fitting page and cancels any unsaved preview. Saved trophy fits still apply.");
                // This call must follow the VanillaTrophyFitting bind, since it receives that
                // entry.
                preserved.CarryOver(Config, "Illusion window", "Trophy fitting", VanillaTrophyFitting);
                // Binds the trophy-fit entries inside the same batched window, so they are saved
                // in the single write too.
                TrophyFits.Bind(Config);
                DebugLogging = Config.Bind("Debug", "Debug logging", false,
                    "Write what JallaFen does to BepInEx/LogOutput.log: particle motion, monster projectiles, spears, equipment looks, setting changes, and once a second how long its hooks took. Lines are capped per second. Leave it off unless you are sorting out a problem. Console: jallafen debug on|off|dump.");
                // Called after every bind and carry-over in this block, and still while automatic
                // saving is off.
                preserved.Finish(Config);
                }
                finally
                {
                    Config.SaveOnConfigSet = saveWrites;
                }
                // Three kinds of handler are wired here. SettingsChanged leads to a VisualRevision
                // bump, a drop refresh and a window refresh. DisplaySettingsChanged leads to a
                // window redraw alone. ParticleMotionSettingChanged leads to a delayed reattach.
                SeeOthers.SettingChanged += SettingsChanged;
                NameColor.SettingChanged += DisplaySettingsChanged;
                Indicator.SettingChanged += DisplaySettingsChanged;
                ShowRealNames.SettingChanged += DisplaySettingsChanged;
                AllowUnknownTypes.SettingChanged += DisplaySettingsChanged;
                ShowLocked.SettingChanged += DisplaySettingsChanged;
                VanillaTrophyFitting.SettingChanged += DisplaySettingsChanged;
                ModdedTrophyFitting.SettingChanged += DisplaySettingsChanged;
                MonsterProjectiles.SettingChanged += SettingsChanged;
                ParticleAdjustments.SettingChanged += ParticleMotionSettingChanged;
                ParticleFade.SettingChanged += ParticleMotionSettingChanged;
                ParticleInertia.SettingChanged += ParticleMotionSettingChanged;
                AttackFade.SettingChanged += ParticleMotionSettingChanged;
                AttackInertia.SettingChanged += ParticleMotionSettingChanged;
                // This event fires for every entry in the config file, so the debug line below
                // covers any setting, not only the ones above.
                Config.SettingChanged += DebugSettingChanged;
                // A language change bumps VisualRevision and requests the same full refresh as
                // SettingsChanged, so translated names and definitions are rebuilt.
                Localization.OnLanguageChange += InvalidateDefinitions;
                stage = "native contracts";
                // Core is the only feature whose failure aborts startup. The results of the other
                // Install calls are not checked, so any of them can fail alone and ready is still
                // set.
                if (!Features.Install(
                    Feature.Core,
                    delegate
                    {
                        Native.CheckContracts();
                        NativeItemCell.CheckContracts();
                    },
                    h => Features.PatchClasses(h, typeof(InventoryShowPatch),
                        typeof(InventoryHidePatch), typeof(RefreshDefinitionsPatch))))
                {
                    // Caught below with stage "native contracts", which leads to the "Could not
                    // start with this game version." notice.
                    throw new InvalidOperationException("Required inventory or item contracts are unavailable.");
                }
                // Each Install call receives a contract check, or null for none, and a step that
                // gets the Harmony instance. The Equipment step also passes that instance on to
                // Visuals.Install.
                Features.Install(Feature.Equipment, Visuals.CheckContracts,
                h =>
                {
                    Features.PatchClasses(h, typeof(PublishEquipmentPatch));
                    Visuals.Install(h);
                });
                Features.Install(Feature.Icons, ItemIconCallSites.CheckContracts,
                    h => Features.PatchClasses(h, typeof(InventoryIconPatch),
                        typeof(ItemIconCallSites), typeof(UpgradePreviewIconPatch)));
                Features.Install(Feature.Collection, CollectionHooks.CheckContracts,
                    h => Features.PatchClasses(h, typeof(CollectionLoadPatch),
                        typeof(CollectionSavePatch), typeof(CollectionObtainPatch),
                        typeof(VanillaAppearanceCatalogPatch),
                        typeof(ModdedTrophyCatalogPatch)));
                Features.Install(Feature.ItemMoves, null,
                    h => Features.PatchClasses(h, typeof(InventoryMovePatch)));
                Features.Install(Feature.Back, null,
                    h => Features.PatchClasses(h, typeof(InventoryBackPatch)));
                Features.Install(Feature.Controller, null,
                    h => Features.PatchClasses(h, typeof(ControllerWakePatch)));
                Features.Install(Feature.TypedBinds, null,
                    h => Features.PatchClasses(h, typeof(TypedBindsPatch)));
                Features.Install(Feature.ControllerHints, null,
                    h => Features.PatchClasses(h, typeof(KeyHintsPatch)));
                Features.Install(Feature.Names, null,
                    h => Features.PatchClasses(h, typeof(TooltipTitlePatch),
                        typeof(TooltipDetailsPatch), typeof(DragNamePatch)));
                Features.Install(Feature.ParticleMotion, ParticleMotion.CheckContracts,
                    h => Features.PatchClasses(h, typeof(ParticleMotionPatch),
                        typeof(ParticleAttachStartPatch), typeof(ParticleAttachStopPatch)));
                Features.Install(Feature.GroundNames, null,
                    h => Features.PatchClasses(h, typeof(HoverTextPatch), typeof(HoverNamePatch)));
                Features.Install(Feature.CraftingNames, null,
                    h => Features.PatchClasses(h, typeof(RecipeRowNamePatch), typeof(RecipeLineNamePatch)));
                Features.Install(Feature.NameMessages, null,
                    h => Features.PatchClasses(h, typeof(NameMessagePatch), typeof(RadialNamePatch)));
                Features.Install(Feature.UpgraderNames, null, h =>
                    Features.PatchClasses(h, typeof(UpgraderNamePatch)));
                Features.Install(Feature.StandNames, StandNames.CheckContracts,
                    h => Features.PatchClasses(h, typeof(StandNamePatch)));
                Features.Install(Feature.UpgradeKeep, UpgradeKeep.CheckContracts, h =>
                    Features.PatchClasses(h, typeof(UpgradeSnapshotPatch), typeof(UpgradeCarryPatch)));
                Features.Install(Feature.Drops, null,
                    h => Features.PatchClasses(h, typeof(DropLoadPatch),
                        typeof(DropStartPatch), typeof(DropDestroyPatch)));
                Features.Install(Feature.Spears, null,
                    h => Features.PatchClasses(h, typeof(SpearSetupPatch), typeof(SpearVisualPatch)));
                Features.Install(Feature.MonsterProjectiles, ProjectileLooks.CheckContracts,
                    h => Features.PatchClasses(h, typeof(MonsterProjectileSetupPatch),
                        typeof(MonsterProjectileVisualPatch)));
                Features.Install(Feature.MonsterExplosions, ProjectileLooks.CheckExplosionContracts,
                    h => Features.PatchClasses(h, typeof(MonsterExplosionHitPatch),
                        typeof(MonsterExplosionCreatePatch)));
                // The Epic Loot steps are the bridge's own methods, passed in directly as install
                // steps.
                Features.Install(Feature.EpicLootNames, null, EpicLootBridge.InstallNames);
                Features.Install(Feature.EpicLootEffects, null, EpicLootBridge.InstallEffects);
                        // Reached only when nothing above threw. Start and Update test this flag
                        // before doing any feature work.
                        ready = true;
            }
            catch (Exception e)
            {
                // startupEnabled is still false only when the failure came before or while reading
                // the switch, so the component is turned off. Otherwise it stays on, so Update can
                // tell the player that startup failed.
                if (!startupEnabled)
                {
                    enabled = false;
                }
                FailStartup(stage, e);
            }
        }

        /// <summary>
        /// Unity runs Start after Awake. Diagnostics is installed even after a failed startup,
        /// while external UI integration and the loaded message need ready.
        /// </summary>
        void Start()
        {
            if (!startupEnabled)
            {
                return;
            }
            EpicLootBridge.KeepPresence();
            Features.Install(Feature.Diagnostics, null,
                h => Diagnostics.Register());
            if (!ready)
            {
                return;
            }
            Features.Install(Feature.ExternalUi, null,
                h => UiIntegrations.Initialize());
                // Reports the bound keys and buttons. This relies on ready, since a failed
                // configuration stage could leave them null.
                Logger.LogInfo("JallaFen " + Version + " [" + BuildTag + "] loaded. Open: " + OpenKey.Value +
                    " or controller " + OpenButton.Value +
                    "; remove: " + RemoveKey.Value + " or controller " + RemoveButton.Value + ".");
                // One line naming every feature that was installed.
                if (DebugLog.On) DebugLog.Write("startup", Diagnostics.FeatureSummary());
        }

        /// <summary>
        /// Clears ready and records the stage. Update reads startupFailure to choose its message
        /// for the player.
        /// </summary>
        void FailStartup(string stage, Exception error)
        {
            ready = false;
            startupFailure = stage;
            Logger.LogError("JallaFen startup failed during " + stage + ": " + error);
        }

        void SettingsChanged(object sender, EventArgs args)
        {
            refreshSettings = true;
        }

        /// <summary>
        /// Static because it only writes a debug line and uses no instance state.
        /// </summary>
        static void DebugSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (DebugLog.On)
            {
                DebugLog.Write("settings", args.ChangedSetting.Definition.Section + " / " + args.ChangedSetting.Definition.Key + " = " + args.ChangedSetting.BoxedValue);
            }
        }

        void DisplaySettingsChanged(object sender, EventArgs args)
        {
            refreshWindow = true;
        }

        void ParticleMotionSettingChanged(object sender, EventArgs args)
        {
            particleMotionChanged = true;
        }

        /// <summary>
        /// Static so it can be subscribed to the language event. It bumps the revision even with no
        /// Instance, and it requests a refresh only through a live Instance.
        /// </summary>
        internal static void InvalidateDefinitions()
        {
            VisualRevision++;
            if (Instance != null)
            {
                Instance.refreshSettings = true;
            }
        }

        /// <summary>
        /// Does nothing on a disabled startup. After a failed startup it only answers the open
        /// input with a notice.
        /// </summary>
        void Update()
        {
            if (!startupEnabled)
            {
                return;
            }
            try
            {
                // The notice needs the local player with the inventory open and no text field
                // being typed in. The keyboard shortcut, or the controller button, must go down; a
                // stick button counts only while the player's inventory grid has focus, as in
                // normal use. OpenKey is null-checked because configuration may have failed before
                // it was bound.
                if (!ready)
                {
                    // Says something instead of doing nothing when the open key is pressed
                    // but startup could not finish.
                    if (OpenKey != null && Player.m_localPlayer && InventoryGui.IsVisible() && !UiSafety.Typing()
                        && (ShortcutInput.Down(OpenKey.Value)
                            || (OpenButton != null && ControllerInput.Down(OpenButton.Value)
                                && (!ControllerInput.IsStick(OpenButton.Value) || UiSafety.PlayerGridFocused()))))
                    {
                        // Example: with startupFailure set to "configuration", a press shows
                        // "Could not read its settings. See BepInEx/LogOutput.log." This branch
                        // has no once-per-session limit, so every press shows the notice again.
                        Notice((startupFailure == "configuration" ? "Could not read its settings."
                                : startupFailure == "native contracts"
                                    ? "Could not start with this game version."
                                    : "Could not start.")
                            + " See BepInEx/LogOutput.log.");
                    }
                    return;
                }
                // Checked before refreshWindow. When both flags were set in the same frame, the
                // window is refreshed twice.
                if (refreshSettings)
                {
                    refreshSettings = false;
                    VisualRevision++;
                    // Known drops are refreshed only when the Drops feature installed, since their
                    // hooks would otherwise be absent.
                    if (Features.Has(Feature.Drops))
                        WorldVisuals.RefreshKnownDrops();
                    IllusionWindow.Refresh();
                }
                // Display-only changes redraw the open window alone.
                if (refreshWindow)
                {
                    refreshWindow = false;
                    IllusionWindow.Refresh();
                }

                TrophyFits.Tick();

                // Particle motion changes wait for a short settling delay before the effects
                // are reattached.
                if (particleMotionChanged)
                {
                    particleMotionChanged = false;
                    // The deadline is set from the frame that sees the flag, so each new change
                    // pushes the reattach back by the full delay.
                    particleMotionSettles = Time.unscaledTime + ParticleMotionSettle;
                }
                // Example: with a deadline of 10.3, a frame at 10.29 waits and a frame at 10.31
                // reattaches once and resets the value to -1.
                if (particleMotionSettles >= 0f && Time.unscaledTime >= particleMotionSettles)
                {
                    particleMotionSettles = -1f;
                    ParticleMotion.Reattach();
                }

                // Only ParticleMotion.Tick is timed under the ParticleTick hook. Report then
                // writes whatever the debug log has gathered.
                long tickStart = DebugLog.Begin();
                ParticleMotion.Tick();
                DebugLog.End(DebugLog.Hook.ParticleTick, tickStart);
                DebugLog.Report();
                UnlockNotices.Tick();
                ItemIcons.Tick();
                IllusionWindow.Tick();
            }
            catch (Exception e)
            {
                // Any exception closes the window, and Update runs again on the next frame. Only
                // the first failure is logged and shown to the player; later ones are swallowed
                // without a message.
                IllusionWindow.Close();
                // First time per session only.
                if (warnings.Add("Inventory hotkey or window"))
                {
                    Logger.LogError("Inventory hotkey or window: " + e);
                    Notice("The illusion window encountered an error. See BepInEx/LogOutput.log.");
                }
            }
        }

        /// <summary>
        /// The null checks cover an Awake that failed partway through binding, leaving some entries
        /// unbound.
        /// </summary>
        void OnDestroy()
        {
            if (!startupEnabled)
            {
                return;
            }
            IllusionWindow.Close();
            if (SeeOthers != null) SeeOthers.SettingChanged -= SettingsChanged;
            if (NameColor != null) NameColor.SettingChanged -= DisplaySettingsChanged;
            if (Indicator != null) Indicator.SettingChanged -= DisplaySettingsChanged;
            if (ShowRealNames != null) ShowRealNames.SettingChanged -= DisplaySettingsChanged;
            if (AllowUnknownTypes != null) AllowUnknownTypes.SettingChanged -= DisplaySettingsChanged;
            if (ShowLocked != null) ShowLocked.SettingChanged -= DisplaySettingsChanged;
            if (VanillaTrophyFitting != null) VanillaTrophyFitting.SettingChanged -= DisplaySettingsChanged;
            if (ModdedTrophyFitting != null) ModdedTrophyFitting.SettingChanged -= DisplaySettingsChanged;
            if (MonsterProjectiles != null) MonsterProjectiles.SettingChanged -= SettingsChanged;
            if (ParticleAdjustments != null) ParticleAdjustments.SettingChanged -= ParticleMotionSettingChanged;
            if (ParticleFade != null) ParticleFade.SettingChanged -= ParticleMotionSettingChanged;
            if (ParticleInertia != null) ParticleInertia.SettingChanged -= ParticleMotionSettingChanged;
            if (AttackFade != null) AttackFade.SettingChanged -= ParticleMotionSettingChanged;
            if (AttackInertia != null) AttackInertia.SettingChanged -= ParticleMotionSettingChanged;
            Config.SettingChanged -= DebugSettingChanged;
            Localization.OnLanguageChange -= InvalidateDefinitions;
            // A failure while unregistering is reported once, and the rest of the cleanup still
            // runs. WarnOnce works here because Instance is only cleared at the end.
            try { Diagnostics.Unregister(); } catch (Exception e) { WarnOnce("Diagnostic command cleanup", e); }
            TrophyHeads.Stop();
            TrophyFits.Stop();
            Features.Stop();
            // Cleared last, so that WarnOnce and the other helpers still reach the logger during
            // the cleanup steps above.
            Instance = null;
        }

        /// <summary>
        /// Logs the first error for each key and drops repeats. Example: two failures under
        /// "Illusion icon" produce one warning. With no Instance, nothing is logged and the key is
        /// not recorded.
        /// </summary>
        internal static void WarnOnce(string key, Exception error)
        {
            if (Instance != null && Instance.warnings.Add(key))
            {
                Instance.Logger.LogWarning(key + ": " + error);
            }
        }

        /// <summary>
        /// The message is always logged when Instance is set. It is also shown at the center of the
        /// screen with a "JallaFen: " prefix, but only while a local player and the message HUD
        /// exist.
        /// </summary>
        internal static void Notice(string message)
        {
            LogInfo(message);
            if (Player.m_localPlayer != null && MessageHud.instance != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "JallaFen: " + message);
            }
        }

        /// <summary>
        /// Drops the message when no Instance is set, such as before the switch is read or after
        /// OnDestroy.
        /// </summary>
        internal static void LogInfo(string message)
        {
            Instance?.Logger.LogInfo(message);
        }
    }
}
