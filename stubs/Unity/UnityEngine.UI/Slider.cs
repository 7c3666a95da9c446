// Stand-in for the Unity engine: a UI slider, whose changes fire onValueChanged.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// A value kept between minValue and maxValue (rounded when wholeNumbers); setting value
    /// to a different number invokes onValueChanged.
    /// </summary>
    public class Slider : Selectable
    {
        private float current;

        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        public bool wholeNumbers { get; set; }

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
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                next = Mathf.Round(next);
            }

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
