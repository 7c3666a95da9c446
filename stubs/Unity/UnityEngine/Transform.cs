// Stand-in for the Unity engine: position, rotation, scale and the parent/child hierarchy.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A GameObject's place in the hierarchy; world values are derived from the local ones up the parent chain.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value);
        }

        public Vector3 position
        {
            // The world position multiplies each parent's local scale in component by component
            // and ignores rotations between levels, unlike Unity, which applies each parent's full
            // matrix, so the two can differ under a rotated parent with non-uniform scale;
            // lossyScale below is built the same way.
            get => parentValue is null ? localPosition : parentValue.position + parentValue.rotation * Vector3.Scale(localPosition, parentValue.lossyScale);
            set
            {
                if (parentValue is null)
                {
                    localPosition = value;
                    return;
                }

                Vector3 local = Quaternion.Inverse(parentValue.rotation) * (value - parentValue.position);
                Vector3 scale = parentValue.lossyScale;
                localPosition = new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
            }
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = localScale;
                for (Transform p = parentValue; !(p is null); p = p.parentValue)
                {
                    scale = Vector3.Scale(scale, p.localScale);
                }

                return scale;
            }
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>Moves this under newParent; with worldPositionStays the world pose is kept, else the local one.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue))
            {
                return;
            }

            var before = new List<(GameObject, bool)>();
            CollectActive(this, before);
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            foreach ((GameObject go, bool wasActive) in before)
            {
                if (wasActive != go.activeInHierarchy)
                {
                    Lifecycle.OnActiveChanged(go, !wasActive);
                }
            }
        }

        public int GetSiblingIndex()
        {
            // A root object always reports index 0 here, unlike Unity, where a root object has its
            // own index among the scene's root objects.
            return parentValue is null ? 0 : parentValue.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // A root object is left where it is here, unlike Unity, which reorders it among the
            // scene's root objects.
            if (parentValue is null)
            {
                return;
            }

            parentValue.children.Remove(this);
            parentValue.children.Insert(Mathf.Clamp(index, 0, parentValue.children.Count), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// <summary>Finds a descendant by a name path such as "A/B".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next is null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>Turns the object by Euler angles about its own axes.</summary>
        public void Rotate(float x, float y, float z)
        {
            localRotation = localRotation * Quaternion.Euler(x, y, z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        /// <summary>Moves the hierarchy and pose of the Transform it replaces (when a RectTransform is added).</summary>
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            parentValue = old.parentValue;
            if (!(parentValue is null))
            {
                parentValue.children[parentValue.children.IndexOf(old)] = this;
            }

            foreach (Transform child in old.children)
            {
                child.parentValue = this;
                children.Add(child);
            }

            old.children.Clear();
            old.parentValue = null;
        }

        internal void DetachFromParent()
        {
            parentValue?.children.Remove(this);
            parentValue = null;
        }

        private static float Divide(float value, float by)
        {
            return by == 0f ? 0f : value / by;
        }

        private static void CollectActive(Transform node, List<(GameObject, bool)> into)
        {
            into.Add((node.gameObject, node.gameObject.activeInHierarchy));
            foreach (Transform child in node.children)
            {
                CollectActive(child, into);
            }
        }
    }
}
