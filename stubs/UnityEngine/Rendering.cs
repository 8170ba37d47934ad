// Stand-in for the Unity engine's rendering types: plain data holders, nothing is drawn. Not the engine: see README.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These array properties store and return the caller's array itself. Unity's Mesh getters
        /// return a fresh copy and its setters copy in. So here, editing the returned array changes
        /// the mesh directly, while in Unity the array must be assigned back.
        /// </summary>
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Vector3[] normals { get; set; }
        public Color[] colors { get; set; }
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        MaterialPropertyBlock _properties;
        /// <summary>
        /// Only the reference is kept, so later SetFloat calls on the same block take effect here.
        /// Unity copies the values when SetPropertyBlock is called, so later changes need another
        /// call.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _properties = properties;
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class TrailRenderer : Renderer
    {
        Gradient _gradient = new Gradient();

        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;

        /// <summary>A copy each way, as in the engine.</summary>
        public Gradient colorGradient
        {
            get { var g = new Gradient(); g.SetKeys(_gradient.colorKeys, _gradient.alphaKeys); return g; }
            set { _gradient = new Gradient(); _gradient.SetKeys(value.colorKeys, value.alphaKeys); }
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        MinMaxCurve _startLifetime = 5f;

        public bool isEmitting { get; private set; } = true;
        public MainModule main => new MainModule(this);

        /// <summary>
        /// stopBehavior is ignored and nothing is cleared. Only the emitting flag is turned off,
        /// while Unity also removes live particles under StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isEmitting = false;
        }

        public struct MainModule
        {
            readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constantMax = constant };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
