// Stand-in for the Unity engine: shaders and property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader handle by name; PropertyToID gives each property name one stable id.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shadersByName = new Dictionary<string, Shader>();

        /// <summary>The same name always gives the same shader, so shader equality checks hold.</summary>
        public static Shader Find(string name)
        {
            lock (shadersByName)
            {
                if (!shadersByName.TryGetValue(name, out Shader shader))
                {
                    shader = new Shader { name = name };
                    shadersByName[name] = shader;
                }

                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[name] = id;
                }

                return id;
            }
        }
    }
}
