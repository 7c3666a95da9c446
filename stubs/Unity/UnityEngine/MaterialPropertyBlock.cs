// Stand-in for the Unity engine: a material property block, state only.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Per-renderer property overrides by id, held as state.</summary>
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value)
        {
            properties[nameID] = value;
        }

        public void SetColor(int nameID, Color value)
        {
            properties[nameID] = value;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            properties.Clear();
            foreach (KeyValuePair<int, object> property in source.properties)
            {
                properties[property.Key] = property.Value;
            }
        }
    }
}
