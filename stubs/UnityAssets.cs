// Stand-in for Unity's asset bundles (UnityEngine.AssetBundle). A bundle here is a JSON text: each
// asset path names a GameObject (its name, components with field values by path, and children) or,
// for an image, a texture with its sprite. Paths are matched without regard to case, as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, JsonElement> m_entries = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object[]> m_loaded = new Dictionary<string, Object[]>(StringComparer.OrdinalIgnoreCase);
        private readonly GameObject m_holder = new GameObject("AssetBundle");

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            bundle.m_holder.SetActive(false);
            using (JsonDocument doc = JsonDocument.Parse(stream))
            {
                foreach (JsonProperty asset in doc.RootElement.EnumerateObject())
                {
                    bundle.m_entries[asset.Name] = asset.Value.Clone();
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAssetWithSubAssets(name)?.OfType<T>().FirstOrDefault();
        }

        public Object[] LoadAssetWithSubAssets(string name)
        {
            if (m_loaded.TryGetValue(name, out Object[] assets)) return assets;
            if (!m_entries.TryGetValue(name, out JsonElement entry)) return null;
            string assetName = entry.GetProperty("name").GetString();
            if (entry.TryGetProperty("sprite", out _))
            {
                assets = new Object[] { new Texture2D { name = assetName }, new Sprite { name = assetName } };
            }
            else
            {
                assets = new Object[] { Build(entry, m_holder.transform) };
            }
            return m_loaded[name] = assets;
        }

        private static GameObject Build(JsonElement entry, Transform parent)
        {
            var go = new GameObject(entry.GetProperty("name").GetString());
            go.transform.SetParent(parent);
            if (entry.TryGetProperty("components", out JsonElement components))
            {
                foreach (JsonProperty component in components.EnumerateObject())
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(component.Name)).First(t => t != null);
                    Component added = go.AddComponent(type);
                    foreach (JsonProperty field in component.Value.EnumerateObject())
                    {
                        SetField(added, field.Name.Split('.'), field.Value.GetString());
                    }
                }
            }
            if (entry.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement child in children.EnumerateArray()) Build(child, go.transform);
            }
            return go;
        }

        private static void SetField(object target, string[] path, string value)
        {
            for (int i = 0; i < path.Length - 1; i++)
            {
                target = target.GetType().GetField(path[i]).GetValue(target);
            }
            FieldInfo field = target.GetType().GetField(path[path.Length - 1]);
            field.SetValue(target, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool raycastTarget = true;

        /// <summary>
        /// In Unity a UI object's Transform is itself the RectTransform. Here it is a separate
        /// component added on first access, so transform and rectTransform are different objects.
        /// </summary>
        public RectTransform rectTransform
        {
            get
            {
                if (!TryGetComponent(out RectTransform rect)) rect = gameObject.AddComponent<RectTransform>();
                return rect;
            }
        }
    }
}

namespace UnityEngine
{
    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene s_active;

        public static Scene GetActiveScene() => s_active;

        /// <summary>
        /// The active scene changes at once here and no objects are destroyed. Unity finishes
        /// LoadScene on the next frame and, in single mode, destroys objects not kept by
        /// DontDestroyOnLoad.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            s_active = new Scene { name = sceneName };
        }
    }
}
