/*
 * Produces a 64-pixel sprite for each monster look and layout, and remembers it for the session
 * and, when it can, on disk between launches. Get is the entry point: it checks the dictionary for
 * the layout, then Make tries the disk cache under a key built from the game, the plugins, the
 * graphics settings and a hash of the live model, and only on a miss calls Render. Render stages a
 * stripped copy of the model on a private layer and lights it with its own lamps and shader
 * globals. It shoots the copy over black and over white to recover alpha, then puts the scene's
 * lighting back. The pixel buffers are static and shared, so each call finishes with them before
 * the next one starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JallaFen
{
    /// <summary>
    /// Renders each monster once and keeps the pictures across the game's scene loads.
    /// </summary>
    internal static class MobLookIcons
    {
        /// <summary>
        /// Enters both the folder label and every disk key, so raising it sends later sessions to a
        /// fresh folder and older frames are never matched again.
        /// </summary>
        internal const int RenderVersion = 1;

        /// <summary>
        /// The top of the 32 layers. The sun is clipped from it around each shot.
        /// </summary>
        private const int Layer = 31;

        /// <summary>
        /// The edge the model is rendered at before it is fitted down to Cell, an 8-to-1 reduction.
        /// </summary>
        private const int Resolution = 512;

        /// <summary>The finished icon's edge.</summary>
        private const int Cell = 64;

        /// <summary>Key light.</summary>
        private const float KeyIntensity = 1.1f;
        /// <summary>Fill light, so the far side is not a silhouette.</summary>
        private const float FillIntensity = 0.45f;

        /// <summary>
        /// Flat ambient used for both RenderSettings and the _AmbientColor global while a shot is
        /// taken.
        /// </summary>
        private static readonly Color Ambient = new Color(0.42f, 0.42f, 0.42f);
        /// <summary>
        /// Warm key tint and cool fill tint; the key tint times KeyIntensity also feeds _SunColor.
        /// </summary>
        private static readonly Color KeyColor = new Color(1.0f, 0.96f, 0.90f);
        private static readonly Color FillColor = new Color(0.85f, 0.90f, 1.00f);

        /// <summary>Global shader properties the game's lighting feeds.</summary>
        private static readonly int SunDir = Shader.PropertyToID("_SunDir");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");
        private static readonly int Wet = Shader.PropertyToID("_Wet");
        /// <summary>
        /// Material properties ModelSignature reads, so a different main texture, tint or emission
        /// gives a different disk key.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int MainColor = Shader.PropertyToID("_Color");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// One dictionary per IconLayout, keyed by prefab name. A null value is a remembered
        /// failure, so Ready reports true for it while Get returns null.
        /// </summary>
        private static readonly Dictionary<string, Sprite>[] icons = NewCaches();
        /// <summary>
        /// Scratch for the finished icon: a render and a disk load both leave the 64×64 result in
        /// iconPixels, and iconBytes is its RGBA byte form for IconDiskCache. Each call overwrites
        /// them, and ToSprite copies iconPixels into its own texture.
        /// </summary>
        private static readonly Color32[] iconPixels = new Color32[Cell * Cell];
        private static readonly byte[] iconBytes = new byte[Cell * Cell * 4];

        /// <summary>
        /// Buffers created on first use and then reused: the readback texture, the black-background
        /// shot, the 512-square float image, the fitted 64-square float image and the two 256-entry
        /// decode tables.
        /// </summary>
        private static Texture2D readback;
        private static Color32[] blackShot;
        private static float[] decoded;
        private static float[] fitted;
        private static float[] gammaTable;
        private static float[] linearTable;

        /// <summary>
        /// One warning key shared by every disk-cache problem.
        /// </summary>
        private const string CacheWarning = "Monster icon cache";
        /// <summary>
        /// diskFolder is set once the folder exists, and diskFailed stops further attempts for the
        /// session; Clear resets both.
        /// </summary>
        private static string diskFolder;
        private static bool diskFailed;
        /// <summary>
        /// The plugin fingerprint, built on first use and kept for the session; Clear does not
        /// reset it.
        /// </summary>
        private static string setup;

        private static Dictionary<string, Sprite>[] NewCaches()
        {
            // Sized from the count of IconLayout values and indexed by the cast enum, so the
            // layouts must run 0, 1, 2 and so on without gaps.
            var caches = new Dictionary<string, Sprite>[System.Enum.GetValues(typeof(IconLayout)).Length];
            for (int i = 0; i < caches.Length; i++)
            {
                // Ordinal comparison, so prefab names must match exactly, case and character.
                caches[i] = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
            }
            return caches;
        }

        private static Dictionary<string, Sprite> CacheOf(IconLayout layout) => icons[(int)layout];

        /// <summary>
        /// True for a remembered failure too, because the null sprite is still stored.
        /// </summary>
        internal static bool Ready(string prefab, IconLayout layout) => prefab != null && CacheOf(layout).ContainsKey(prefab);

        /// <summary>In the layout this mob's look uses.</summary>
        internal static bool Ready(string prefab)
        {
            MobLook look;
            // False when the prefab has no look; otherwise the layout comes from IconFraming for
            // that look.
            return MobLooks.TryGet(prefab, out look) && Ready(prefab, IconFraming.Layout(look));
        }

        /// <summary>The look's own layout, or null while it is not known.</summary>
        internal static Sprite Get(GameObject donor)
        {
            MobLook look;
            return donor && MobLooks.TryGet(donor.name, out look) ? Get(donor, IconFraming.Layout(look)) : null;
        }

        /// <summary>Null when there is no donor, or the look is a recolor or a trophy.</summary>
        internal static Sprite Get(GameObject donor, IconLayout layout)
        {
            MobLook look;
            // Recolor and trophy looks are neither rendered nor stored here, so every call for
            // them returns null again.
            if (!donor || !MobLooks.TryGet(donor.name, out look) || look.Recolor || look.Trophy)
            {
                return null;
            }

            // The cache key is look.Prefab, while the look itself was found by donor.name.
            var cache = CacheOf(layout);
            if (cache.TryGetValue(look.Prefab, out var sprite))
            {
                return sprite;
            }

            sprite = null;
            try
            {
                // A failed render still remembers the answer for the session; the next launch retries.
                sprite = Make(donor, look, layout);
            }
            catch (System.Exception e)
            {
                Plugin.WarnOnce("Monster icon " + look.Prefab, e);
            }
            // Because null is stored as well, Ready turns true and Get stops calling Make for this
            // prefab and layout until Clear empties the dictionaries.
            cache[look.Prefab] = sprite;
            return sprite;
        }

        private static Sprite Make(GameObject donor, MobLook look, IconLayout layout)
        {
            // A helmet look draws the model MonsterHelmets supplies for the donor; any other look
            // draws the donor's child at ModelPath. If either is missing the result is null, which
            // Get stores.
            var helmet = look.Helmet ? MonsterHelmets.Model(donor) : null;
            Transform source = look.Helmet
                ? (helmet ? helmet.transform : null)
                : donor.transform.Find(look.ModelPath);
            if (!source)
            {
                return null;
            }

            // Worked out once and passed along: it affects the disk key, the render target's
            // read/write mode, and the decode and encode curves.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;

            // A picture of the same head, under the same build, may already be on disk. No render then.
            string key = null;
            string file = null;
            try
            {
                string folder = DiskFolder();
                if (folder != null)
                {
                    // The key is built only once the folder exists, and a null key later means
                    // nothing is saved.
                    key = DiskKey(look, layout, linear, source);
                    file = Path.Combine(folder, IconDiskCache.FileName(look.Prefab, layout));
                    // On a hit, iconBytes holds RGBA quadruples that are unpacked into iconPixels.
                    // Pixel i uses bytes 4i to 4i+3, so pixel 2 reads bytes 8 to 11.
                    if (IconDiskCache.TryLoad(file, key, Cell, Cell, iconBytes, out var problem))
                    {
                        for (int i = 0; i < iconPixels.Length; i++)
                        {
                            iconPixels[i] = new Color32(iconBytes[i * 4 + 0], iconBytes[i * 4 + 1], iconBytes[i * 4 + 2], iconBytes[i * 4 + 3]);
                        }
                        return ToSprite(iconPixels, look.Prefab);
                    }

                    // TryLoad turns a damaged or stale file away quietly; tell somebody who went looking.
                    if (problem != null)
                    {
                        Plugin.WarnOnce(CacheWarning, problem);
                    }
                }
            }
            catch (System.Exception e)
            {
                // A cache is optional. The render below never consults it, so the head still gets a frame.
                Plugin.WarnOnce(CacheWarning, e);
                // Reset so that a key built before the failure cannot lead to a save after the
                // render.
                key = null;
            }

            // Render leaves the encoded result in iconPixels before calling ToSprite, so the copy
            // below sees exactly those pixels.
            var sprite = Render(source, look, layout, linear);
            if (sprite && key != null)
            {
                // Keep the pixels the eye was shown; the disk has to come back byte for byte.
                for (int i = 0; i < iconPixels.Length; i++)
                {
                    var c = iconPixels[i];
                    iconBytes[i * 4 + 0] = c.r;
                    iconBytes[i * 4 + 1] = c.g;
                    iconBytes[i * 4 + 2] = c.b;
                    iconBytes[i * 4 + 3] = c.a;
                }
                // When Save reports failure without an exception, a generic IOException is warned
                // instead.
                if (!IconDiskCache.Save(file, key, Cell, Cell, iconBytes, out var problem))
                {
                    Plugin.WarnOnce(CacheWarning, problem ?? new IOException("The icon was not saved."));
                }
            }
            return sprite;
        }

        /// <summary>
        /// BepInEx's cache folder, then JallaFen/icons; each build's frames sit in a subfolder
        /// named by CacheLabel.
        /// </summary>
        internal static string CacheRoot => Path.Combine(BepInEx.Paths.CachePath, "JallaFen", "icons");

        /// <summary>
        /// Recomputed on every read from the game version, plugin version, build tag and
        /// RenderVersion.
        /// </summary>
        private static string CacheLabel => IconDiskCache.Label(Version.CurrentVersion.ToRawString(), Plugin.Version, Plugin.BuildTag, RenderVersion);
        internal static string CacheFolder => Path.Combine(CacheRoot, CacheLabel);

        /// <summary>
        /// Makes the folder this build's frames live in and clears away anything an older build left,
        /// once per session. Null when the cache is unusable, in which case the renders happen in memory.
        /// </summary>
        private static string DiskFolder()
        {
            // After one success or one failure the answer is reused; only Clear makes it try
            // again.
            if (diskFolder != null || diskFailed)
            {
                return diskFolder;
            }
            try
            {
                string root = CacheRoot;
                string label = CacheLabel;
                string folder = Path.Combine(root, label);
                Directory.CreateDirectory(folder);

                // A problem RemoveStale reports is only warned about; the new folder is still
                // used.
                IconDiskCache.RemoveStale(root, label, out var problem);
                if (problem != null)
                {
                    Plugin.WarnOnce(CacheWarning, problem);
                }
                diskFolder = folder;
            }
            catch (System.Exception e)
            {
                // One failure turns the disk off for the session; renders still happen and stay in
                // memory.
                diskFailed = true;
                Plugin.WarnOnce(CacheWarning, e);
            }
            return diskFolder;
        }

        /// <summary>
        /// Everything the frame is drawn from: what the mob is, where its mesh sits, how the colour
        /// space and the driver answer the render, the loaded plugins, and the model in its current form.
        /// </summary>
        private static string DiskKey(MobLook look, IconLayout layout, bool linear, Transform source)
        {
            // Device identity plus the quality settings that decide which mip, filtering, shader
            // LOD, streaming and tessellation the shot gets. A change to any of them makes the key
            // miss and forces a fresh render.
            string graphics = SystemInfo.graphicsDeviceType + " " + SystemInfo.graphicsDeviceName + " "
                + SystemInfo.graphicsDeviceVersion + " mip " + QualitySettings.globalTextureMipmapLimit
                + " aniso " + QualitySettings.anisotropicFiltering + " lod " + Shader.globalMaximumLOD
                + (QualitySettings.streamingMipmapsActive ? " streaming" : "")
                + (Shader.IsKeywordEnabled("TESSELATION_ON") ? " tessellation" : "");

            // The frame follows the live model, so the key is the live model's own description of itself
            // (names, local transforms, what the renderers draw, and the body every skinned renderer is
            // driven by) - and nobody has to hand-edit a table when somebody adds a mob.
            return IconDiskCache.Key(look.Prefab, layout, RenderVersion, Version.CurrentVersion.ToRawString(),
                Plugin.Version, Plugin.BuildTag, Setup, linear, graphics,
                Mix(ModelSignature(source), look.Rotation));
        }

        /// <summary>
        /// The game's version, and a fingerprint of every plugin that was loaded beside it.
        /// </summary>
        private static string Setup
        {
            get
            {
                if (setup != null)
                {
                    return setup;
                }
                // One entry per loaded plugin, GUID@version; a plugin without metadata adds a null
                // entry.
                var loaded = new List<string>();
                foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    loaded.Add(plugin?.Metadata == null ? null : plugin.Metadata.GUID + "@" + plugin.Metadata.Version);
                }
                // Stored as it is returned, so later reads skip the plugin walk.
                return setup = IconDiskCache.Setup(Version.GetVersionString(true), loaded);
            }
        }

        private static ulong ModelSignature(Transform source)
        {
            // Folds the hierarchy into one 64-bit value in GetComponentsInChildren order, inactive
            // parts included, so reordering children or renaming any part changes it.
            ulong h = IconDiskCache.HashStart;
            foreach (var t in source.GetComponentsInChildren<Transform>(true))
            {
                // For each transform: its name, its own active flag, local position, scale and the
                // four rotation components.
                h = IconDiskCache.Mix(IconDiskCache.Mix(h, t.name), t.gameObject.activeSelf ? 1 : 0);
                h = Mix(Mix(h, t.localPosition), t.localScale);
                var r = t.localRotation;
                h = IconDiskCache.Mix(IconDiskCache.Mix(IconDiskCache.Mix(IconDiskCache.Mix(h, r.x), r.y), r.z), r.w);
            }
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                // For each renderer: type name, object name and enabled flag, then the mesh that a
                // skinned renderer or a MeshFilter supplies.
                h = IconDiskCache.Mix(IconDiskCache.Mix(IconDiskCache.Mix(h, renderer.GetType().Name), renderer.name), renderer.enabled ? 1 : 0);
                var filter = renderer is SkinnedMeshRenderer ? null : renderer.GetComponent<MeshFilter>();
                var mesh = renderer is SkinnedMeshRenderer skin ? skin.sharedMesh
                    : filter ? filter.sharedMesh : null;
                h = IconDiskCache.Mix(h, mesh ? mesh.name : null);
                if (mesh)
                {
                    // The mesh enters by name, vertex and submesh counts and bounds, not by its
                    // vertex data.
                    h = Mix(Mix(IconDiskCache.Mix(IconDiskCache.Mix(h,
                        mesh.vertexCount), mesh.subMeshCount), mesh.bounds.center), mesh.bounds.extents);
                }
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    // Skinned renderers add their bone count and root bone name.
                    h = IconDiskCache.Mix(IconDiskCache.Mix(h, skinned.bones.Length),
                        skinned.rootBone ? skinned.rootBone.name : null);
                }
                // Each material slot in order; an empty slot still adds a null, so slot positions
                // stay part of the hash.
                foreach (var material in renderer.sharedMaterials)
                {
                    h = IconDiskCache.Mix(h, material ? material.name : null);
                    if (!material)
                    {
                        continue;
                    }
                    // A texture enters by name and size only, not by its pixels.
                    var texture = material.HasProperty(MainTex) ? material.GetTexture(MainTex) : null;
                    h = IconDiskCache.Mix(IconDiskCache.Mix(h, material.shader ? material.shader.name : null),
                        texture ? texture.name : null);
                    if (texture)
                    {
                        h = IconDiskCache.Mix(IconDiskCache.Mix(h, texture.width), texture.height);
                    }
                    // Keywords are added in the order the material lists them.
                    foreach (var keyword in material.shaderKeywords)
                    {
                        h = IconDiskCache.Mix(h, keyword);
                    }
                    if (material.HasProperty(MainColor))
                    {
                        h = Mix(h, material.GetColor(MainColor));
                    }
                    if (material.HasProperty(Emission))
                    {
                        h = Mix(h, material.GetColor(Emission));
                    }
                }
            }
            return h;
        }

        /// <summary>
        /// Folds x, y and z into the running hash in that order.
        /// </summary>
        private static ulong Mix(ulong hash, Vector3 value)
        {
            return IconDiskCache.Mix(IconDiskCache.Mix(
                IconDiskCache.Mix(hash, value.x), value.y), value.z);
        }

        private static ulong Mix(ulong hash, Color value)
        {
            // Folds r, g, b and a into the running hash in that order.
            return IconDiskCache.Mix(IconDiskCache.Mix(
                IconDiskCache.Mix(IconDiskCache.Mix(hash, value.r), value.g), value.b), value.a);
        }

        /// <summary>
        /// Forgets every picture kept for this session and removes the ones kept for it between
        /// sessions - the current build's frames and anything an older one left behind. The next
        /// desktop opened re-renders into an empty folder.
        /// </summary>
        internal static int Clear(out System.Exception error)
        {
            // Empties every layout's dictionary, remembered failures included, and calls
            // ItemIcons.Forget as well. Sprites already handed out are not destroyed here.
            foreach (var cache in icons)
            {
                cache.Clear();
            }
            ItemIcons.Forget();
            // Resetting these lets the next DiskFolder call recreate the folder once the files are
            // gone.
            diskFolder = null;
            diskFailed = false;
            int removed = 0;
            try
            {
                // Returns how many frames were removed; if this throws, removed stays 0 and the
                // exception becomes error.
                removed = IconDiskCache.Clear(CacheRoot, CacheLabel, out error);
            }
            catch (System.Exception e)
            {
                error = e;
            }
            return removed;
        }

        /// <summary>Sprites kept by this session, whether they came from disk or a render.</summary>
        internal static int Remembered
        {
            get
            {
                // Only non-null entries count, so prefabs whose render failed are left out.
                int sum = 0;
                foreach (var cache in icons)
                {
                    foreach (var sprite in cache.Values)
                    {
                        if (sprite)
                        {
                            sum++;
                        }
                    }
                }
                return sum;
            }
        }

        /// <summary>Frames saved by this build.</summary>
        internal static int Saved => IconDiskCache.Count(CacheFolder);

        private static Sprite Render(Transform source, MobLook look, IconLayout layout, bool linear)
        {
            // Everything built for the shot hangs under this object, so the finally block can
            // remove it with one Destroy.
            var stage = new GameObject("JallaFen icon stage");
            RenderTexture target = null;
            // Shot changes RenderTexture.active, so the caller's active target is saved to be put
            // back.
            RenderTexture priorTarget = RenderTexture.active;

            // The scene's lighting, saved so it can be put back completely.
            var mode = RenderSettings.ambientMode;
            var ambient = RenderSettings.ambientLight;
            var fog = RenderSettings.fog;
            var sun = Shader.GetGlobalVector(SunDir);
            var sunColor = Shader.GetGlobalColor(SunColor);
            var ambientColor = Shader.GetGlobalColor(AmbientColor);
            var wet = Shader.GetGlobalFloat(Wet);

            // The sun is clipped from the icon layer while the shot is taken.
            var sunLight = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
            // The sun's mask is changed only when it already lit Layer, and only then is it
            // restored.
            bool sunInIconLayer = sunLight && (sunLight.cullingMask & (1 << Layer)) != 0;

            try
            {
                stage.transform.position = new Vector3(0f, 10000f, 0f);

                // A disabled holder keeps the instance from running its own Awake while it is being dressed.
                var holder = new GameObject("Posed attach frame");
                // It must stay off until Isolate has stripped the scripts and the lamps are
                // placed.
                holder.SetActive(false);
                holder.transform.SetParent(stage.transform, false);

                // The copy is posed and stripped, not the source; the live donor is left as it
                // was.
                var model = Object.Instantiate(source.gameObject, holder.transform, false);
                // The copy's own flag must be on: Bounds checks activeSelf up to the model and
                // would skip everything if the copy came from an inactive source.
                model.SetActive(true);

                // The look's own rotation, and then the model's "equiped" child shown.
                model.transform.localPosition = Vector3.zero;
                // The look's Euler angles, in degrees, relative to the holder, whose space is the
                // frame the bounds and the camera use.
                model.transform.localRotation = Quaternion.Euler(look.Rotation);
                var visuals = model.transform.Find("equiped");
                if (visuals)
                {
                    visuals.gameObject.SetActive(true);
                }

                // No gameplay component, collider, body, sound or emitter stays live on the copy.
                Isolate(model);

                // The frame is bounded in the holder's own space, so it fits the model as posed.
                if (!Bounds(model.transform, holder.transform, out var min, out var max))
                {
                    // No enabled, active mesh under the copy means nothing to frame, so null is
                    // returned and the finally block still cleans up.
                    return null;
                }

                // IconFraming picks two axes in holder space from the bounds and the layout. The
                // camera looks along their cross product with upL as its up.
                IconFraming.Axes(min, max, layout, out var flatL, out var upL);
                var frame = holder.transform;
                var flat = frame.TransformDirection(flatL);
                var up = frame.TransformDirection(upL);
                var normal = Vector3.Cross(flat, up);

                // The box centre, and a radius of half its diagonal plus 0.01, which covers the
                // box from any direction. Example: bounds from (-1,0,-1) to (1,2,1) give a
                // diagonal of about 3.464 and a half of about 1.742.
                var centre = (min + max) * 0.5f;
                float half = (max - min).magnitude * 0.5f + 0.01f;

                var lens = new GameObject("Icon camera", typeof(Camera));
                lens.transform.SetParent(stage.transform, false);
                // The camera sits half + 0.5 behind the centre along the normal and faces it, so
                // the whole sphere lies between 0.5 and 2·half + 0.5 ahead, inside the far clip of
                // 2·half + 1. For half 1.742, that puts the camera 2.242 back with a far clip of
                // 4.484.
                lens.transform.SetPositionAndRotation(frame.TransformPoint(centre) - normal * (half + 0.5f),
                    Quaternion.LookRotation(normal, up));
                var camera = lens.GetComponent<Camera>();
                // Disabled, so it draws only when Shot calls Render and never in the game's own
                // camera loop.
                camera.enabled = false;
                camera.orthographic = true;
                // Orthographic size is half the view height, so the square view spans 2·half, the
                // sphere's full width.
                camera.orthographicSize = half;
                camera.aspect = 1f;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = half * 2f + 1f;
                // Sees only Layer, where Isolate moved the copy.
                camera.cullingMask = 1 << Layer;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // No HDR and no MSAA; the target is a plain 8-bit ARGB32 texture.
                camera.allowHDR = false;
                camera.allowMSAA = false;
                camera.useOcclusionCulling = false;

                // The key shines along the normal plus half of flat and 0.7 downward: from behind
                // the camera, above and to one side. The fill comes from the other side and
                // slightly above.
                var direction = (normal + flat * 0.5f - up * 0.7f).normalized;
                Lamp(stage, direction, up, KeyIntensity, KeyColor);
                Lamp(stage, normal - flat * 0.6f - up * 0.2f, up, FillIntensity, FillColor);

                // Activated only now, after Isolate and the lamps; activating earlier would run
                // the copy's scripts.
                holder.SetActive(true);

                // The most detailed level every time, not whichever level the distance called for.
                foreach (var group in model.GetComponentsInChildren<LODGroup>(true))
                {
                    group.ForceLOD(0);
                }

                if (sunInIconLayer)
                {
                    sunLight.cullingMask &= ~(1 << Layer);
                }
                // Flat ambient and no fog for the shot; the finally block restores the saved
                // values.
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = Ambient;
                RenderSettings.fog = false;

                // The game's shaders get the key lamp as their sun: the vector points back toward
                // the light, the colour is the key tint scaled by KeyIntensity, and wetness is
                // off.
                Shader.SetGlobalVector(SunDir, -(Vector4)direction);
                Shader.SetGlobalColor(SunColor, KeyColor * KeyIntensity);
                Shader.SetGlobalColor(AmbientColor, Ambient);
                Shader.SetGlobalFloat(Wet, 0f);

                // In linear colour space the target is sRGB, so the stored bytes are gamma-encoded
                // and Decode turns them back into linear values. In gamma space the bytes are used
                // as they are.
                target = RenderTexture.GetTemporary(Resolution, Resolution, 24, RenderTextureFormat.ARGB32,
                    linear ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Default);
                camera.targetTexture = target;

                var read = Readback();
                // Kept between renders, so the 512×512 array is allocated only once.
                var black = blackShot ?? (blackShot = new Color32[Resolution * Resolution]);

                // Two shots of the same stage, first over black, then over white. The readback
                // texture holds only the latest shot, so the dark pixels are copied out before the
                // second ReadPixels overwrites them.
                Shot(camera, target, read, Color.black);
                var darkPixels = read.GetPixelData<Color32>(0);
                if (darkPixels.Length != black.Length)
                {
                    // A size mismatch throws; Get catches it, warns and stores null.
                    throw new System.InvalidOperationException("The icon readback holds " + darkPixels.Length + " pixels.");
                }
                darkPixels.CopyTo(black);
                Shot(camera, target, read, Color.white);
                var litPixels = read.GetPixelData<Color32>(0);
                // Unhooked before the temporary target is released in the finally block.
                camera.targetTexture = null;

                var displayDecode = Decode(linear);
                var image = decoded ?? (decoded = new float[Resolution * Resolution * 4]);
                // The black shot is the colour already multiplied by coverage, and in each channel
                // the white shot exceeds it by one minus coverage, so alpha is one minus the mean
                // gain. Example: black (0.3, 0.1, 0.1) and white (0.8, 0.6, 0.6) give a gain of
                // 1.5 and alpha 0.5; an opaque pixel gains 0 and an empty one gains 3.
                for (int i = 0; i < black.Length; i++)
                {
                    var lit = litPixels[i];
                    var red = displayDecode[black[i].r];
                    var green = displayDecode[black[i].g];
                    var blue = displayDecode[black[i].b];
                    float difference = (displayDecode[lit.r] - red) + (displayDecode[lit.g] - green) + (displayDecode[lit.b] - blue);
                    image[i * 4 + 0] = red;
                    image[i * 4 + 1] = green;
                    image[i * 4 + 2] = blue;
                    image[i * 4 + 3] = Mathf.Clamp01(1f - difference / 3f);
                }

                // The 512-square float image goes through IconFraming.Fit, with 0.02 and the
                // layout's Shown value, into the 64-square buffer; Encode then writes the result
                // to iconPixels.
                Encode(IconFraming.Fit(image, Resolution, Resolution,
                    fitted ?? (fitted = new float[Cell * Cell * 4]), 0.02f, IconFraming.Shown(layout)), linear, iconPixels);
                return ToSprite(iconPixels, look.Prefab);
            }
            finally
            {
                // The sun gets Layer back only if it had it before and still exists.
                if (sunInIconLayer && sunLight)
                {
                    sunLight.cullingMask |= 1 << Layer;
                }
                RenderSettings.ambientMode = mode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.fog = fog;
                Shader.SetGlobalVector(SunDir, sun);
                Shader.SetGlobalColor(SunColor, sunColor);
                Shader.SetGlobalColor(AmbientColor, ambientColor);
                Shader.SetGlobalFloat(Wet, wet);
                RenderTexture.active = priorTarget;

                if (target)
                {
                    // Temporary targets go back to Unity's pool rather than being destroyed.
                    RenderTexture.ReleaseTemporary(target);
                }
                // Hidden first, so what the frame after ours sees through its own clear is nothing here.
                stage.SetActive(false);
                Object.Destroy(stage);
            }
        }

        /// <summary>One reusable square.</summary>
        private static Texture2D Readback()
        {
            // Created once and kept hidden and unsaved across scene loads; every Shot reads into
            // it.
            return readback ? readback : (readback = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false, false)
            {
                name = "JallaFen icon readback",
                hideFlags = HideFlags.HideAndDontSave
            });
        }

        /// <summary>
        /// The normalised value each 8-bit channel was rendered to in this colour space.
        /// Evaluated 256 times per space.
        /// </summary>
        private static float[] Decode(bool linear)
        {
            // One table per colour space, each built on first use.
            var table = linear ? linearTable : gammaTable;
            if (table != null)
            {
                return table;
            }
            table = new float[256];
            for (int i = 0; i < 256; i++)
            {
                // Linear: byte i maps to GammaToLinearSpace(i/255), so 0 stays 0 and 255 gives 1.
                // Gamma: i/255 directly.
                table[i] = linear ? Mathf.GammaToLinearSpace(i / 255f) : i / 255f;
            }
            if (linear)
            {
                linearTable = table;
            }
            else
            {
                gammaTable = table;
            }
            return table;
        }

        /// <summary>
        /// The stage is a model, not an actor: its scripts, colliders, bodies, sounds, lights and
        /// emitters are stilled, and it is moved into the icon layer.
        /// </summary>
        private static void Isolate(GameObject model)
        {
            // Scripts are destroyed outright while the holder is still inactive, so none of them
            // has run; the next loop disables any that remain.
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.DestroyImmediate(behaviour);
            }
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.enabled = false;
            }
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            // Bodies go kinematic and stop colliding, so physics cannot move the copy.
            foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            foreach (var source in model.GetComponentsInChildren<AudioSource>(true))
            {
                source.enabled = false;
            }
            foreach (var lamp in model.GetComponentsInChildren<Light>(true))
            {
                lamp.enabled = false;
            }
            foreach (var emitter in model.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle systems stay but no longer start on activation; their renderers are
                // forced off below.
                var main = emitter.main;
                main.playOnAwake = false;
            }

            // Only mesh renderers draw, and none of them casts or receives shadows.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Anything that is not a mesh or skinned mesh renderer is forced off, and Bounds
                // skips whatever is forced off.
                renderer.forceRenderingOff = !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // Every part, inactive ones included, moves to Layer so the camera's and lamps' masks
            // cover the whole copy.
            foreach (var part in model.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = Layer;
            }
        }

        /// <summary>
        /// The corners of every drawn mesh's bounds, in the frame's space.
        /// </summary>
        private static bool Bounds(Transform model, Transform frame, out Vector3 min, out Vector3 max)
        {
            // Starts at the infinities so the first corner sets both; if no renderer qualifies,
            // drawn stays false and the infinities are never used.
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            bool drawn = false;

            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Skips renderers Isolate forced off, disabled ones, and any that sit under an
                // inactive part.
                if (renderer.forceRenderingOff || !renderer.enabled || !Visible(renderer.transform, model))
                {
                    continue;
                }

                var filter = renderer is SkinnedMeshRenderer ? null : renderer.GetComponent<MeshFilter>();
                var mesh = renderer is SkinnedMeshRenderer skin ? skin.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh)
                {
                    continue;
                }

                // Maps mesh space into frame space with one matrix: renderer to world, then world
                // to holder.
                var toFrame = frame.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var center = mesh.bounds.center;
                var extents = mesh.bounds.extents;
                // Each bit of i picks a sign for one axis, giving all 8 corners of the mesh's
                // bounds. For i = 5 (bits 1 and 4) the corner is (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = center + new Vector3(
                        (i & 1) == 0 ? -extents.x : extents.x,
                        (i & 2) == 0 ? -extents.y : extents.y,
                        (i & 4) == 0 ? -extents.z : extents.z);
                    var local = toFrame.MultiplyPoint3x4(corner);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                    drawn = true;
                }
            }
            return drawn;
        }

        private static bool Visible(Transform part, Transform model)
        {
            // Walks upward from the part: any inactive object on the way hides it, and reaching
            // the top without meeting model means the part is not under model.
            for (var walk = part; walk; walk = walk.parent)
            {
                if (!walk.gameObject.activeSelf)
                {
                    return false;
                }
                if (walk == model)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A light that can only ever illuminate the stage; it is discarded with the stage at the end.
        /// </summary>
        private static void Lamp(GameObject stage, Vector3 direction, Vector3 up, float intensity, Color color)
        {
            // Parented to the stage, so the stage's Destroy removes it too.
            var lamp = new GameObject("Icon light", typeof(Light));
            lamp.transform.SetParent(stage.transform, false);
            // The light shines along direction, and up fixes its roll.
            lamp.transform.rotation = Quaternion.LookRotation(direction, up);
            var light = lamp.GetComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
        }

        /// <summary>Renders the stage over one background and reads it back.</summary>
        private static void Shot(Camera camera, RenderTexture target, Texture2D read, Color background)
        {
            // The background colour is the only thing that differs between the two calls.
            camera.backgroundColor = background;
            // Render draws once into camera.targetTexture; ReadPixels copies from the active
            // render texture, which is why active is set before it.
            camera.Render();
            RenderTexture.active = target;
            read.ReadPixels(new Rect(0, 0, Resolution, Resolution), 0, 0, false);
        }

        private static void Encode(float[] icon, bool linear, Color32[] pixels)
        {
            // Reverses the premultiplied float image: colour is divided by alpha, clamped,
            // gamma-encoded when in linear space, and rounded to bytes.
            for (int i = 0; i < pixels.Length; i++)
            {
                float alpha = icon[i * 4 + 3];

                byte Channel(float premultiplied)
                {
                    // A fully transparent pixel comes out black; otherwise, for example,
                    // premultiplied 0.3 at alpha 0.5 gives 0.6.
                    float value = alpha > 0f ? Mathf.Clamp01(premultiplied / alpha) : 0f;
                    // In gamma space, 0.6 becomes byte 153 because 0.6 × 255 = 153.
                    return (byte)Mathf.RoundToInt((linear ? Mathf.LinearToGammaSpace(value) : value) * 255f);
                }

                pixels[i] = new Color32(
                    Channel(icon[i * 4 + 0]), Channel(icon[i * 4 + 1]), Channel(icon[i * 4 + 2]),
                    (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        private static Sprite ToSprite(Color32[] pixels, string name)
        {
            // A new texture for every sprite; only the pixel scratch is shared.
            const int edge = Cell;
            var texture = new Texture2D(edge, edge, TextureFormat.RGBA32, false, false)
            {
                name = "JallaFen " + name + " icon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, so its CPU-side
            // copy is released.
            texture.Apply(false, true);
            // The whole 64-square rect, a centred pivot, 100 pixels per unit and a full-rect mesh.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, edge, edge), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            return sprite;
        }
    }
}
