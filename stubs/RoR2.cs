// Stand-in for the game RoR2: its languages, body catalog and skin types, with only the members
// that the plug-in and the example (as the game) call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class Language
    {
        private Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public Language(string name) => this.name = name;

        public string name { get; }

        /// <summary>Loads the language's strings afresh; the stand-in game has none of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => stringsByToken = new Dictionary<string, string>();

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        /// <summary>
        /// A missing token falls straight back to the token here, while the game first tries the
        /// English strings before returning the token.
        /// </summary>
        public string GetString(string token) => stringsByToken.TryGetValue(token, out var text) ? text : token;
    }

    public class ResourceAvailability
    {
        private bool available;
        private event Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        /// <summary>What the game does at start: registers the body prefabs, then makes the catalog available.</summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = Array.ConvertAll(bodyPrefabs, body =>
                body.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>());
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        /// <summary>
        /// Empty in this stub, while the game's SkinDef.Awake does work with the skin's fields when
        /// the instance is created.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }
}
