// Stand-in for the Unity engine: a line renderer, state only.
using System;

namespace UnityEngine
{
    /// <summary>Draws a polyline: its points, widths, colours and shape settings, held as state.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        /// <summary>Resizing keeps the points that still fit, as Unity does.</summary>
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public LineAlignment alignment { get; set; }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float widthMultiplier { get; set; } = 1f;

        public bool loop { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineTextureMode textureMode { get; set; }

        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        /// <summary>Copies up to positionCount points.</summary>
        public void SetPositions(Vector3[] newPositions)
        {
            Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));
        }
    }
}
