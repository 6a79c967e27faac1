// Stand-in for the Unity engine (UnityEngine): renderers, materials, textures, sprites, particles, curves and gradients.
// They keep the values they are given and draw nothing. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // Every name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity's Shader.Find returns null for a name it has no shader for; this stub makes a
            // new shader instead, so a caller's null check after Find never fires here.
            if (!shaders.TryGetValue(name, out var shader) || shader == null)
            {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
    }

    public class Mesh : Object
    {
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel storage is made; Unity's
        /// Texture2D allocates memory for its pixels in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from a PNG's IHDR header and resizes the texture (no pixels are decoded).
        // Bytes that are not a PNG give false and leave the texture as it was.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unlike Unity's LoadImage, which also accepts JPG data, only PNG bytes are recognised
            // here, and markNonReadable is ignored rather than making the texture unreadable.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = ReadInt(data, 16), height = ReadInt(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Reinitialize(width, height);
            return true;
        }

        static int ReadInt(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped; Unity's Sprite keeps them and exposes
        /// them through its pivot and pixelsPerUnit properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
        };
    }

    public abstract class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public int sortingLayerID;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = value == null ? new Material[0] : new[] { value };
        }
    }

    // A start and end colour kept as a gradient, as Unity's line and trail renderers do.
    public abstract class ColoredLineRenderer : Renderer
    {
        [SerializeField] Gradient gradient = new Gradient();
        public float widthMultiplier = 1f;

        // The getter returns a copy, as in Unity; assign to change it.
        public Gradient colorGradient
        {
            get => gradient.Copy();
            set => gradient = value == null ? new Gradient() : value.Copy();
        }

        public Color startColor
        {
            get => gradient.Evaluate(0f);
            set => gradient = Gradient.TwoColors(value, endColor);
        }

        public Color endColor
        {
            get => gradient.Evaluate(1f);
            set => gradient = Gradient.TwoColors(startColor, value);
        }
    }

    public class LineRenderer : ColoredLineRenderer
    {
        public bool useWorldSpace = true;
        public bool loop;
        [SerializeField] Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set
            {
                var resized = positions;
                Array.Resize(ref resized, Math.Max(0, value));
                positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds");
            positions[index] = position;
        }
    }

    public class TrailRenderer : ColoredLineRenderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public bool flipY;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Keeps its keys, in time order.
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>
        /// The stub's Keyframe holds only time and value; Unity's Keyframe also carries tangents,
        /// which Unity's Linear sets so that its curve runs straight between the two keys.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Unity's default: white, fully opaque, from 0 to 1.
    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])(colorKeys ?? new GradientColorKey[0]).Clone();
            alphas = (GradientAlphaKey[])(alphaKeys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>
        /// Colour and alpha are always blended linearly between neighbouring keys; Unity's Gradient
        /// also has a mode, such as Fixed, that this stub does not offer.
        /// </summary>
        public Color Evaluate(float time)
        {
            var c = Color.white;
            if (colors.Length > 0)
            {
                int i = 0;
                while (i < colors.Length - 1 && colors[i + 1].time < time) i++;
                var a = colors[i];
                var b = colors[Math.Min(i + 1, colors.Length - 1)];
                c = b.time > a.time ? Color.Lerp(a.color, b.color, (time - a.time) / (b.time - a.time)) : (time < a.time ? a.color : b.color);
            }
            c.a = 1f;
            if (alphas.Length > 0)
            {
                int i = 0;
                while (i < alphas.Length - 1 && alphas[i + 1].time < time) i++;
                var a = alphas[i];
                var b = alphas[Math.Min(i + 1, alphas.Length - 1)];
                c.a = b.time > a.time ? Mathf.Lerp(a.alpha, b.alpha, (time - a.time) / (b.time - a.time)) : (time < a.time ? a.alpha : b.alpha);
            }
            return c;
        }

        internal Gradient Copy()
        {
            var copy = new Gradient();
            copy.SetKeys(colors, alphas);
            return copy;
        }

        internal static Gradient TwoColors(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            return g;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 2, Circle = 10 }

    // Emits nothing; keeps its settings. Module setters write through to the system,
    // so settings made through a copied module stick, as in Unity.
    public class ParticleSystem : Component
    {
        [SerializeField] MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        [SerializeField] MinMaxGradient startColor = Color.white;
        [SerializeField] ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] float shapeRadius = 1f;
        [SerializeField] MinMaxCurve rateOverTime = 10f;
        [SerializeField] bool velocityEnabled;
        [SerializeField] ParticleSystemSimulationSpace velocitySpace;
        [SerializeField] MinMaxCurve velocityY = 0f;
        [SerializeField] bool sizeEnabled;
        [SerializeField] MinMaxCurve sizeCurve = 1f;
        [SerializeField] bool colorEnabled;
        [SerializeField] MinMaxGradient colorOverLifetimeColor = Color.white;
        [SerializeField] bool trailsEnabled;
        [SerializeField] MinMaxGradient trailColorOverLifetime = Color.white, trailColorOverTrail = Color.white;

        // AddComponent: a particle system always comes with its renderer.
        internal override void OnAttached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            /// <summary>
            /// enabled has no setter in this stub; in Unity, colorOverLifetime.enabled can be set
            /// as well as read.
            /// </summary>
            public bool enabled => s.colorEnabled;
            public MinMaxGradient color { get => s.colorOverLifetimeColor; set => s.colorOverLifetimeColor = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            /// <summary>
            /// As with colorOverLifetime, enabled is read-only here, whereas Unity's trails.enabled
            /// can be set.
            /// </summary>
            public bool enabled => s.trailsEnabled;
            public MinMaxGradient colorOverLifetime { get => s.trailColorOverLifetime; set => s.trailColorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColorOverTrail; set => s.trailColorOverTrail = value; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constant = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient; // null unless made from a gradient

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
