// Stand-in for the Unity engine: a camera (no drawing; its projection between screen and world).
namespace UnityEngine
{
    /// <summary>A camera's orthographic projection; Camera.main is the active camera on an object tagged MainCamera.</summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>())
                {
                    if (camera.enabled && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        /// <summary>Pixels from the bottom-left corner through an orthographic view (a 2D game's); z is the depth in front.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float unitsPerPixel = UnitsPerPixel();
            return new Vector3(local.x / unitsPerPixel + Screen.width * 0.5f, local.y / unitsPerPixel + Screen.height * 0.5f, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unitsPerPixel = UnitsPerPixel();
            var local = new Vector3((position.x - Screen.width * 0.5f) * unitsPerPixel, (position.y - Screen.height * 0.5f) * unitsPerPixel, position.z);
            return transform.position + transform.rotation * local;
        }

        private float UnitsPerPixel()
        {
            return 2f * orthographicSize / Screen.height;
        }
    }
}
