/*
 * Adds two extra skins to the NemesisEnforcerBody character and gives their material the game's
 * own shader. Start loads an asset bundle embedded in the plugin, swaps the shader on the bundled
 * material, hooks Language.LoadStrings to supply the skin display names, and defers skin creation
 * until BodyCatalog is available. BodyCatalogInit then builds each enabled skin from bundle assets
 * and appends it to the body's ModelSkinController and BodyCatalog entry, with SkinDef.Awake
 * stubbed out only while that runs. The static assetBundle and Instance set in Start are read by
 * every later step, so Start must run before any of them.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour.HookGen;

namespace W40K_Iron_Warrior_Nemforcer
{
    [BepInPlugin("com.SydeLin.W40K_Iron_Warrior_Nemforcer", "W40K_Iron_Warrior_Nemforcer", "1.1.0")]
    public class W40K_Iron_Warrior_NemforcerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Start and read by every later asset load; every icon, mesh and material path
        /// below must exist inside this bundle.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// The message is the label given to TryCatchThrow, so a failure can be traced to one
        /// SkinDef field while the inner exception keeps the real cause.
        /// </summary>
        class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        internal static W40K_Iron_Warrior_NemforcerPlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null until Start has set Instance, so logging through it only works once
        /// Start has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        private void Start()
        {
            // Instance is assigned first because BodyCatalogInit reads Instance.Config and
            // InstanceLogger, and CallWhenAvailable may invoke it right away.
            Instance = this;
            // The resource name is the plugin's root namespace plus the bundle's file name; if no
            // resource matches, the stream is null and the bundle is not loaded.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("W40K_Iron_Warrior_Nemforcer.sydelinw40k_iron_warrior_nemforcer"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // CallWhenAvailable runs BodyCatalogInit once the body catalog is ready, or
            // immediately if it already is, so body prefabs can be looked up by name.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Registers LanguageLoadStrings as a hook on the game's LoadStrings, so it receives
            // the original method as orig and runs in its place on every string load.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            // Runs after the hooks are registered, so an exception here does not keep the name
            // hook or the deferred skin setup from being in place.
            ReplaceShaders();
        }

        /// <summary>
        /// Holds every material whose shader was replaced; it is only ever appended to in this
        /// class.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/Modded/Nemforcer/FortyKIronWarrior/NemFortyKMat.mat"
            );
        }

        /// <summary>
        /// Gives every listed bundle material the shader found at shaderPath. With one path, as
        /// ReplaceShaders passes, the list ends up holding one material.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable load finishes, so the shader is ready
            // before any material is touched.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var path in materialPaths)
            {
                // Uses the same material path that both skins' renderer infos load later.
                var material = assetBundle.LoadAsset<Material>(path);
                // A path missing from the bundle yields null here, and this assignment then throws
                // out of Start.
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// orig is run first so the game's table is filled before the two skin tokens are set,
        /// which keeps later reloads from dropping them.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

                // Both tokens resolve to the same display text, so in-game the two skins differ
                // only by icon and model.
                self.SetStringByToken("SYDELIN_SKIN_NEMFORCERFORTYKIW_NAME", "Iron Warrior");
        
                self.SetStringByToken("SYDELIN_SKIN_NEMFORCERFORTYKIWALT_NAME", "Iron Warrior");
        }

        /// <summary>
        /// Used as an Awake hook that never calls orig, so a SkinDef created while it is attached
        /// skips its Awake entirely.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        /// <summary>
        /// Add, build, remove must happen in this order: both AddNemesisEnforcerBody methods call
        /// CreateInstance&lt;SkinDef&gt;, which triggers Awake. Removing the hook afterwards
        /// restores normal Awake for every other SkinDef.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // so assigning skins in Awake never runs twice
            var awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // When both skins are enabled this one is appended first, so it sits one slot before
            // the Alt skin in the skins array.
            AddNemesisEnforcerBodyNemforcerFortyKIWSkin();
            AddNemesisEnforcerBodyNemforcerFortyKIWAltSkin();

            // Reached even when a skin fails, because each Add method catches its own exceptions
            // and logs them.
            HookEndpointManager.Remove(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Follows a fixed sequence: read the config toggle, find the body prefab, check its
        /// ModelLocator, ModelSkinController and CharacterModel, build the SkinDef, then publish
        /// it. A missing component logs a warning and returns with nothing changed.
        /// </summary>
        private static void AddNemesisEnforcerBodyNemforcerFortyKIWSkin()
        {
            // The config section is named after the skin and defaults to enabled; the Alt skin
            // defaults to disabled.
            if (!Instance.Config.Bind("NemforcerFortyKIW", "Enabled", true, (ConfigDescription)null).Value)
            {
                return;
            }
            var bodyName = "NemesisEnforcerBody";
            var skinName = "NemforcerFortyKIW";

            try
            {
                SkinDef skin;

                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A ModelLocator with no modelTransform throws here, and the general catch below
                // logs it.
                GameObject model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var characterModel = model.GetComponent<CharacterModel>();
                if (!characterModel)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"CharacterModel\" component");
                    return;
                }

                // Renderers are picked by name from this array, so the body model must have
                // renderers named "Nemforcer" and "Hammer".
                var renderers = characterModel.baseRendererInfos.Select(info => info.renderer).ToArray();

                // Runs while the Nothing hook is active, so this SkinDef's Awake does not run.
                skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each field is set through TryCatchThrow, so a failure is reported under that
                // field's label rather than as a bare exception.
                TryCatchThrow("Icon", delegate () // required
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Icons\\NemforcerFortyKIWIcon.png");
                });
                skin.name = skinName; // required
                skin.nameToken = "SYDELIN_SKIN_NEMFORCERFORTYKIW_NAME"; // required
                skin.rootObject = model; // required
                TryCatchThrow("Base Skins", delegate () { skin.baseSkins = Array.Empty<SkinDef>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Unlockable Name", delegate () { skin.unlockableDef = null; }); // not required, but older versions might not assign this
                TryCatchThrow("Game Object Activations", delegate () { skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Renderer Infos", delegate ()
                {
                    // The body renderer gets shadow casting Off here while the hammer casts
                    // shadows. The Alt skin turns shadows On for both.
                    skin.rendererInfos = new CharacterModel.RendererInfo[2]
                    {
                new CharacterModel.RendererInfo
                {
                    // The shader on this material was already replaced in ReplaceShaders.
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Nemforcer/FortyKIronWarrior/NemFortyKMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    ignoreOverlays = false,
                    renderer = renderers.First((r) => r.name == "Nemforcer")
                },

                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Nemforcer/FortyKIronWarrior/NemFortyKMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers.First((r) => r.name == "Hammer")
                }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate ()
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[2]
                    {
                new SkinDef.MeshReplacement
                {
                    // This skin uses the NemFortyKAltBody mesh, while the Alt skin uses
                    // NemFortyKBody. Both share the hammer mesh.
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Meshes\\NemFortyKAltBody.mesh"),
                    renderer = renderers.First((r) => r.name == "Nemforcer")
                },

                new SkinDef.MeshReplacement
                {
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Meshes\\NemFortyKHammer.mesh"),
                    renderer = renderers.First((r) => r.name == "Hammer")
                }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate () { skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Projectile Ghost Replacements", delegate () { skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>(); }); // not required, but older versions might not assign this

                // Array.Resize makes a new array one slot longer and copies the old skins into it;
                // for example, 3 existing skins become 4 with the new one at index 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                var bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
                // Because Resize made a new array, the catalog entry must be pointed at it or the
                // catalog would still list the old skins.
                BodyCatalog.skins[(int)bodyIndex] = modelSkinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a missing modelTransform or catalog lookup
                // failure, and logs it whole.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Same sequence as AddNemesisEnforcerBodyNemforcerFortyKIWSkin. Only the config key,
        /// default, icon, name token, shadow modes and body mesh differ.
        /// </summary>
        private static void AddNemesisEnforcerBodyNemforcerFortyKIWAltSkin()
        {
            // Defaults to false, so this skin is only added once the setting is turned on.
            if (!Instance.Config.Bind("NemforcerFortyKIWAlt", "Enabled", false, (ConfigDescription)null).Value)
            {
                return;
            }
            var bodyName = "NemesisEnforcerBody";
            var skinName = "NemforcerFortyKIWAlt";

            try
            {
                SkinDef skin;

                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var characterModel = model.GetComponent<CharacterModel>();
                if (!characterModel)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"CharacterModel\" component");
                    return;
                }

                var renderers = characterModel.baseRendererInfos.Select(info => info.renderer).ToArray();

                skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", delegate () // required
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Icons\\NemforcerFortyKIWAltIcon.png");
                });
                skin.name = skinName; // required
                skin.nameToken = "SYDELIN_SKIN_NEMFORCERFORTYKIWALT_NAME"; // required
                skin.rootObject = model; // required
                TryCatchThrow("Base Skins", delegate () { skin.baseSkins = Array.Empty<SkinDef>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Unlockable Name", delegate () { skin.unlockableDef = null; }); // not required, but older versions might not assign this
                TryCatchThrow("Game Object Activations", delegate () { skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Renderer Infos", delegate ()
                {
                    // Unlike the first skin, both renderers here cast shadows.
                    skin.rendererInfos = new CharacterModel.RendererInfo[2]
                    {
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Nemforcer/FortyKIronWarrior/NemFortyKMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers.First((r) => r.name == "Nemforcer")
                },

                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Nemforcer/FortyKIronWarrior/NemFortyKMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers.First((r) => r.name == "Hammer")
                }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate ()
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[2]
                    {
                new SkinDef.MeshReplacement
                {
                    // Uses the NemFortyKBody mesh, the counterpart to the first skin's
                    // NemFortyKAltBody.
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Meshes\\NemFortyKBody.mesh"),
                    renderer = renderers.First((r) => r.name == "Nemforcer")
                },

                new SkinDef.MeshReplacement
                {
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\W40K_Iron_Warrior_Nemforcer\\Meshes\\NemFortyKHammer.mesh"),
                    renderer = renderers.First((r) => r.name == "Hammer")
                }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate () { skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); }); // not required, but older versions might not assign this
                TryCatchThrow("Projectile Ghost Replacements", delegate () { skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>(); }); // not required, but older versions might not assign this

                // When both skins are enabled, this one lands after the first skin, for example at
                // index 4 when there were 3 skins to start with.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                var bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
                // Reassigned again, since this Resize replaced the array set by the first skin.
                BodyCatalog.skins[(int)bodyIndex] = modelSkinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Runs action and rethrows any exception as a FieldException whose Message is the given
        /// label. The original exception becomes its inner exception.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action is skipped silently and raises nothing.
                action?.Invoke();
            }
            catch (Exception ex)
            {
                // Every exception type is wrapped, so callers only need to catch FieldException to
                // know which field failed.
                throw new FieldException(message, ex);
            }
        }
    }

}
