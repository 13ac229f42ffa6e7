/*
 * Stand-in for what the Unity engine only renders: shaders, materials, renderers, line renderers,
 * canvases and text assets hold the values the code gives them and draw nothing.
 */
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off = 0 }
    public enum ShadowCastingMode { Off = 0 }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Returns a new Shader for any name. Unity returns null when no shader of that name is
        /// found.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, int> values = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; private set; }
        public int renderQueue { get; set; }

        public void SetInt(string property, int value)
        {
            values[property] = value;
        }
    }

    public class TextAsset : Object
    {
        private readonly string content;

        public TextAsset(string text)
        {
            content = text;
        }

        public string text { get { return content; } }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return positions[index];
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }
}
