// Stand-in for the Unity engine's rendering components (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.HighDefinition): Renderer family, MeshFilter, Light, Camera,
// Animator, Volume and HDRP's light/camera data and volume overrides.
// Plain: they keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer bounds are built from the MeshFilter's mesh, HD light data writes through to a
    /// Light it finds or adds, and a volume component finds its parameters by reflecting over its
    /// public fields.
    /// </summary>
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Soft }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        Material[] m_materials = new Material[0];
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// Visibility here depends only on enabled and active state, while Unity reports whether
        /// any camera currently sees the renderer.
        /// </summary>
        public bool isVisible => m_enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; }
        }
        /// <summary>
        /// Reading material gives the shared material here; Unity instead gives a per-renderer copy
        /// on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var m = mf != null ? mf.sharedMesh : null;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var lb = m.bounds; var t = transform;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                var e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }


    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }


    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Aspect stays a fixed 16:9 until set, whereas Unity derives it from the screen or target
        /// texture size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Nothing is rendered here; in Unity this draws the camera's view into its target.
        /// </summary>
        public void Render() { }

        // Pinhole projection (left-handed, camera looks along +z).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(p.z) < 1e-6f) return new Vector3(0.5f, 0.5f, p.z);
            return new Vector3(0.5f + p.x / (p.z * t * aspect) * 0.5f, 0.5f + p.y / (p.z * t) * 0.5f, p.z);
        }
    }

    public class Animator : Behaviour
    {
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// No file is written here, unlike Unity, which saves a PNG screenshot.
        /// </summary>
        public static void CaptureScreenshot(string filename) { }
    }

}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    // Volume framework (Core RP): plain.
    public class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public List<VolumeParameter> parameters
        {
            get
            {
                var l = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) l.Add(p);
                return l;
            }
        }
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, Directional }
    public enum LightUnit { Lumen, Lux }
    public enum FogColorMode { ConstantColor, SkyColor }
    public enum SkyType { Gradient = 3 }
    public enum SkyAmbientMode { Static, Dynamic }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get => light.intensity; set => light.intensity = value; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public bool affectsVolumetric { get; set; } = true;
        public bool shadowsEnabled { get; private set; }
        public HDLightTypeAndShape typeAndShape { get; set; }

        Light light => GetComponent<Light>() ?? gameObject.AddComponent<Light>();

        /// <summary>
        /// The colorTemperature argument is ignored here, while HDRP applies it when given.
        /// </summary>
        public void SetColor(Color color, float colorTemperature = -1f) => light.color = color;
        public void SetIntensity(float intensity) => light.intensity = intensity;
        public void SetIntensity(float intensity, LightUnit unit) { light.intensity = intensity; lightUnit = unit; }
        public void SetRange(float range) => light.range = range;
        public void EnableShadows(bool enabled) { shadowsEnabled = enabled; light.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
    }

    // HDRP's material setup helpers: they set the material's own properties.
    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value) { material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f); if (value) material.EnableKeyword("_ALPHATEST_ON"); else material.DisableKeyword("_ALPHATEST_ON"); }
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        public static void SetSurfaceType(Material material, bool transparent) { material.SetFloat("_SurfaceType", transparent ? 1f : 0f); if (transparent) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); else material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT"); }
        /// <summary>
        /// Empty here; HDRP resets the material's keywords and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }

    public static class GameObjectExtension
    {
        // Adds a Light with its HDRP data, of the given type and shape.
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var light = gameObject.GetComponent<Light>() ?? gameObject.AddComponent<Light>();
            light.type = lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional
                : lightTypeAndShape == HDLightTypeAndShape.Point ? LightType.Point : LightType.Spot;
            var data = gameObject.AddComponent<HDAdditionalLightData>();
            data.typeAndShape = lightTypeAndShape;
            return data;
        }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
    }

    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Static);
    }

    public abstract class SkySettings : VolumeComponent
    {
        public FloatParameter exposure = new FloatParameter(0f);
    }

    public class GradientSky : SkySettings
    {
        public ColorParameter top = new ColorParameter(Color.blue);
        public ColorParameter middle = new ColorParameter(new Color(0.3f, 0.7f, 1f));
        public ColorParameter bottom = new ColorParameter(Color.white);
        public FloatParameter gradientDiffusion = new FloatParameter(1f);
    }


    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public VolumeParameter<FogColorMode> colorMode = new VolumeParameter<FogColorMode>(FogColorMode.SkyColor);
        public ColorParameter color = new ColorParameter(Color.grey);
        public FloatParameter meanFreePath = new FloatParameter(400f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
        public FloatParameter maxFogDistance = new FloatParameter(5000f);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
        public ColorParameter albedo = new ColorParameter(Color.white);
    }

}
