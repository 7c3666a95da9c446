// Stand-in for the Unity engine: a material, state only.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader with property values by id and keywords, held as state (nothing is drawn). A
    /// property counts as present once it has been set.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        // For Addressables' blank placeholders.
        internal Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public void SetFloat(int nameID, float value)
        {
            properties[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            return properties.TryGetValue(nameID, out object value) && value is float number ? number : 0f;
        }

        public void SetColor(int nameID, Color value)
        {
            properties[nameID] = value;
        }

        public Color GetColor(int nameID)
        {
            return properties.TryGetValue(nameID, out object value) && value is Color color ? color : default;
        }

        public void SetTexture(int nameID, Texture value)
        {
            properties[nameID] = value;
        }

        public bool HasProperty(int nameID)
        {
            return properties.ContainsKey(nameID);
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        /// <summary>Takes the source's shader, values and keywords.</summary>
        public void CopyPropertiesFromMaterial(Material source)
        {
            shader = source.shader;
            foreach (KeyValuePair<int, object> property in source.properties)
            {
                properties[property.Key] = property.Value;
            }

            keywords.UnionWith(source.keywords);
        }
    }
}
