// Stand-in for the Unity engine's rendering components (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.HighDefinition): Renderer family, MeshFilter, Light, Camera, LineRenderer,
// ParticleSystem, Animator, RenderSettings, Volume and HDRP's light/camera data and volume overrides.
// Plain: they keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        Material[] m_materials = new Material[0];
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isVisible => m_enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; }
        }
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
        public Bounds localBounds { get; set; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public void GetMaterials(List<Material> m) => GetSharedMaterials(m);
    }


    public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }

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
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
    }


    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>() is var a && a.Length > 0 ? Array.Find(a, c => c.CompareTag("MainCamera")) ?? a[0] : null;
        public static Camera current => main;
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Rect pixelRect { get => new Rect(0f, 0f, pixelWidth, pixelHeight); set { } }
        public Matrix4x4 worldToCameraMatrix => transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => transform.localToWorldMatrix;
        public void Render() { }

        // Pinhole projection (left-handed, camera looks along +z).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(p.z) < 1e-6f) return new Vector3(0.5f, 0.5f, p.z);
            return new Vector3(0.5f + p.x / (p.z * t * aspect) * 0.5f, 0.5f + p.y / (p.z * t) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((position.x - 0.5f) * 2f * position.z * t * aspect, (position.y - 0.5f) * 2f * position.z * t, position.z);
            return transform.TransformPoint(local);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
    }

    public class Animator : Behaviour
    {
        [NonSerialized] readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public int layerCount => 1;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => m_params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => m_params[name] = true;
        public void ResetTrigger(string name) => m_params.Remove(name);
        public void SetBool(int id, bool value) { }
        public void SetFloat(int id, float value) { }
        public void SetTrigger(int id) { }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { }
        public void SetLayerWeight(int layerIndex, float weight) { }
        public float GetLayerWeight(int layerIndex) => 1f;
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public static int StringToHash(string name) => name?.GetHashCode() ?? 0;
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }

    // Volume framework (Core RP): plain.
    public class VolumeParameter
    {
        public bool overrideState { get; set; }
        public virtual void Override(object x) { overrideState = true; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; m_Value = x; }
        public override void Override(object x) { overrideState = true; if (x is T t) m_Value = t; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{m_Value} ({overrideState})";
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedIntParameter : IntParameter { public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { } }
    public class MinIntParameter : IntParameter { public MinIntParameter(int value, int min, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedFloatParameter : FloatParameter { public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter { public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }
    public class Vector3Parameter : VolumeParameter<Vector3> { public Vector3Parameter(Vector3 value, bool overrideState = false) : base(value, overrideState) { } }
    public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; set; } = "";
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
        public bool isDirty { get; set; }
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => type.IsInstanceOfType(c));
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;
        public VolumeProfile profile { get => sharedProfile ?? (sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>()); set => sharedProfile = value; }
        public bool HasInstantiatedProfile() => false;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum FogColorMode { ConstantColor, SkyColor }
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get => light.intensity; set => light.intensity = value; }
        public float range { get => light.range; set => light.range = value; }
        public Color color { get => light.color; set => light.color = value; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public bool affectsVolumetric { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;
        public bool affectDiffuse { get; set; } = true;
        public bool affectSpecular { get; set; } = true;
        public float lightDimmer { get; set; } = 1f;
        public float fadeDistance { get; set; } = 10000f;
        public float shadowFadeDistance { get; set; } = 10000f;
        public bool shadowsEnabled { get; private set; }
        public ShadowUpdateMode shadowUpdateMode { get; set; }
        public float shapeRadius { get; set; }
        public HDLightTypeAndShape typeAndShape { get; set; }

        Light light => GetComponent<Light>() ?? gameObject.AddComponent<Light>();

        public void SetColor(Color color, float colorTemperature = -1f) => light.color = color;
        public void SetIntensity(float intensity) => light.intensity = intensity;
        public void SetIntensity(float intensity, LightUnit unit) { light.intensity = intensity; lightUnit = unit; }
        public void SetLightUnit(LightUnit unit) => lightUnit = unit;
        public void SetRange(float range) => light.range = range;
        public void EnableShadows(bool enabled) { shadowsEnabled = enabled; light.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
        public void SetShadowResolution(int resolution) { }
        public void SetShadowResolutionLevel(int level) { }
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f) => light.spotAngle = angle;
        public void RequestShadowMapRendering() { }
    }

    // HDRP's material setup helpers: they set the material's own properties.
    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value) { material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f); if (value) material.EnableKeyword("_ALPHATEST_ON"); else material.DisableKeyword("_ALPHATEST_ON"); }
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        public static void SetSurfaceType(Material material, bool transparent) { material.SetFloat("_SurfaceType", transparent ? 1f : 0f); if (transparent) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); else material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT"); }
        public static void SetEmissiveColor(Material material, Color value) => material.SetColor("_EmissiveColor", value);
        public static void SetUseEmissiveIntensity(Material material, bool value) => material.SetFloat("_UseEmissiveIntensity", value ? 1f : 0f);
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
        public enum ClearColorMode { Sky, Color, None }
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = Color.black;
        public bool customRenderingSettings;
        public bool volumeLayerMask;
        public float probeLayerMask;
    }

    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Static);
        public IntParameter cloudType = new IntParameter(0);
    }

    public abstract class SkySettings : VolumeComponent
    {
        public FloatParameter exposure = new FloatParameter(0f);
        public FloatParameter multiplier = new FloatParameter(1f);
        public FloatParameter rotation = new FloatParameter(0f);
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
        public ColorParameter tint = new ColorParameter(Color.white);
        public FloatParameter meanFreePath = new FloatParameter(400f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
        public FloatParameter maxFogDistance = new FloatParameter(5000f);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
        public ColorParameter albedo = new ColorParameter(Color.white);
        public FloatParameter globalLightProbeDimmer = new FloatParameter(1f);
        public FloatParameter depthExtent = new FloatParameter(64f);
        public FloatParameter anisotropy = new FloatParameter(0f);
    }

}
