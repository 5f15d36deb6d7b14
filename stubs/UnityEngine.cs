// Stand-in for Unity (UnityEngine and Addressables): plain objects with only the members that the
// plug-in and the example call, so the plug-in runs outside the game. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null check here, while Unity also gives false for an object that has been
        /// destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);

        // Unity calls Awake and Start by name, private or not.
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour)
            {
                component.SendMessage("Awake");
                // Start is called at once here, while Unity calls it later, before the component's
                // first frame update, so code that runs between Awake and Start acts differently
                // in the game.
                component.SendMessage("Start");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component { }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Sprite : Object { }

    public class Mesh : Object { }

    public class Renderer : Component { }

    /// <summary>The placeholder bundle is a text file with one asset path a line.</summary>
    public class AssetBundle : Object
    {
        private readonly HashSet<string> paths = new HashSet<string>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null) bundle.paths.Add(line);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!paths.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var asset))
            {
                loaded[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
            }
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The stand-in game's content.
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>
        {
            { "RoR2/Base/Shaders/HGStandard.shader", new Shader { name = "HGStandard" } },
        };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(assets.TryGetValue(key, out var asset) ? (T)asset : null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
