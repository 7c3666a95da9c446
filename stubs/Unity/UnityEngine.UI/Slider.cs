// Stand-in for the Unity engine: a UI slider, whose changes fire onValueChanged.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// A value kept between 0 and 1; setting value to a different number invokes onValueChanged.
    /// </summary>
    public class Slider : Selectable
    {
        private float current;

        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float next = Mathf.Clamp01(input);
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
