// Stand-in for the Unity engine: TextMeshPro's dropdown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A choice among option labels: setting value to another index (kept within the options)
    /// invokes onValueChanged; SetValueWithoutNotify does not.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        private readonly List<string> options = new List<string>();
        private int current;

        public UnityEvent<int> onValueChanged { get; set; } = new UnityEvent<int>();

        public int value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
        }

        public void AddOptions(List<string> labels)
        {
            options.AddRange(labels);
        }

        private void Set(int input, bool notify)
        {
            int next = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            if (next == current)
            {
                return;
            }

            current = next;
            if (notify)
            {
                onValueChanged.Invoke(current);
            }
        }
    }
}
