// Stand-in for the Unity engine, the host that runs these scripts. It is not the engine: it holds
// only the members that the scripts and the example's start call, so that they run outside Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null);
        }
    }

    public class GameObject : Object
    {
        // The objects without a parent, in the scene that is loaded.
        internal static readonly List<GameObject> SceneRoots = new List<GameObject>();

        private readonly List<Component> mComponents = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            SceneRoots.Add(this);
        }

        public string name { get; private set; }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T GetComponent<T>()
        {
            return mComponents.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            mComponents.Add(component);
            return component;
        }

        /// <summary>
        /// Finds an object by a path of names from a root, such as "Root/Child/Leaf".
        /// </summary>
        public static GameObject Find(string name)
        {
            var names = name.Split(new[] { '/' }, 2);
            var root = SceneRoots.Find(go => go.name == names[0]);
            if (!root || names.Length == 1)
                return root;
            var found = root.transform.Find(names[1]);
            return found ? found.gameObject : null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        private Transform mParent;
        private readonly List<Transform> mChildren = new List<Transform>();

        public void SetParent(Transform parent)
        {
            if (mParent)
                mParent.mChildren.Remove(this);
            else
                GameObject.SceneRoots.Remove(gameObject);
            mParent = parent;
            parent.mChildren.Add(this);
        }

        public Transform Find(string name)
        {
            var found = this;
            foreach (var part in name.Split('/'))
            {
                found = found.mChildren.Find(child => child.gameObject.name == part);
                if (!found)
                    return null;
            }
            return found;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; private set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Loads the text file of that name from the Resources folder beside the build.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) as T : null;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception.Message);
        }
    }

    public enum ScreenOrientation
    {
        AutoRotation,
    }

    public static class Screen
    {
        public static bool autorotateToLandscapeLeft;
        public static bool autorotateToLandscapeRight;
        public static bool autorotateToPortrait;
        public static bool autorotateToPortraitUpsideDown;
        public static ScreenOrientation orientation;
    }

    public static class Application
    {
        /// <summary>
        /// The data folder. The host sets it before the scene starts.
        /// </summary>
        public static string persistentDataPath;

        public static string loadedLevelName { get; private set; }

        /// <summary>
        /// Scenes are not part of this stand-in: loading a level empties the scene and records its
        /// name, and the host lays out the objects that the level holds.
        /// </summary>
        public static void LoadLevel(string name)
        {
            GameObject.SceneRoots.Clear();
            loadedLevelName = name;
            Debug.Log("[level] loaded " + name);
        }
    }

    /// <summary>
    /// Each key is kept in a file of its name under persistentDataPath/PlayerPrefs.
    /// </summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key)
        {
            var file = Path.Combine(Application.persistentDataPath, "PlayerPrefs", key);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public static void SetString(string key, string value)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "PlayerPrefs"));
            File.WriteAllText(Path.Combine(folder.FullName, key), value);
        }
    }

    /// <summary>
    /// The asset cache is the folder Cache under persistentDataPath.
    /// </summary>
    public static class Caching
    {
        public static bool ready { get { return true; } }

        public static bool CleanCache()
        {
            try
            {
                var cache = Path.Combine(Application.persistentDataPath, "Cache");
                if (Directory.Exists(cache))
                    Directory.Delete(cache, true);
                Directory.CreateDirectory(cache);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
}
