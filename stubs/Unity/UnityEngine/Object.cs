// Stand-in for the Unity engine: the base of every engine object (name, identity, destroyed-is-null, find, clone, destroy).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of engine objects; a destroyed object compares equal to null and tests false.</summary>
    public class Object
    {
        private static int nextInstanceId = 1;

        private readonly int instanceId = nextInstanceId++;

        internal bool destroyed;

        private string nameValue;

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component component && !(component.owner is null) ? component.owner.name : nameValue;
            set
            {
                if (this is Component component && !(component.owner is null))
                {
                    component.owner.name = value;
                    return;
                }

                nameValue = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public EntityId GetEntityId()
        {
            return new EntityId(instanceId);
        }

        public override string ToString()
        {
            return (name ?? string.Empty) + " (" + GetType().Name + ")";
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !(o is null) && !o.destroyed;
        }

        /// <summary>Destroys the object at the end of the frame (or after t seconds of game time); until then it still tests non-null.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            EngineLoop.ScheduleDestroy(obj, Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            Lifecycle.DestroyNow(obj);
        }

        /// <summary>Clones the object; a GameObject or component brings its whole hierarchy, with references inside it pointing at the clones.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, true, (position, rotation));
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
        {
            T[] found = FindObjectsByType<T>(findObjectsInactive);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>Live objects of the type in the scene, in creation order; components on inactive objects only when asked.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
        {
            var results = new List<T>();
            foreach (Object obj in Lifecycle.objects)
            {
                if (!(obj is T match) || obj.destroyed)
                {
                    continue;
                }

                GameObject go = obj is Component component ? component.gameObject : obj as GameObject;
                if (!(go is null) && (go.IsInPrefabAsset || findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }

                results.Add(match);
            }

            return results.ToArray();
        }
    }
}
