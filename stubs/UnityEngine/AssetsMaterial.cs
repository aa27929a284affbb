// Stand-in for the Unity engine's Material and Shader (UnityEngine). A Material keeps its properties, texture
// scales/offsets and keywords in dictionaries; Shader.Find hands out one named Shader per name (never null), which
// knows the usual HDRP Lit/Unlit property names so HasProperty answers as the real shader would. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        static readonly string[] litProps =
        {
            "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveColorLDR",
            "_EmissiveIntensity", "_EmissiveExposureWeight", "_UseEmissiveIntensity", "_Smoothness", "_Metallic", "_NormalMap",
            "_NormalScale", "_MaskMap", "_HeightMap", "_DetailMap", "_BentNormalMap", "_SpecularColorMap", "_CoatMaskMap",
            "_ThicknessMap", "_SubsurfaceMaskMap", "_TransmittanceColorMap", "_AnisotropyMap", "_IridescenceThicknessMap",
            "_DoubleSidedEnable", "_AlphaCutoff", "_AlphaCutoffEnable", "_CullMode", "_CullModeForward", "_SurfaceType",
            "_BlendMode", "_ZWrite", "_ZTestDepthEqualForOpaque", "_TransparentZWrite", "_AlphaSrcBlend", "_AlphaDstBlend",
            "_SrcBlend", "_DstBlend", "_EnableFogOnTransparent", "_ReceivesSSR", "_UVBase", "_UVEmissive", "_StencilRef",
        };

        static readonly string[] unlitProps =
        {
            "_UnlitColor", "_UnlitColorMap", "_Color", "_MainTex", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveColorLDR",
            "_EmissiveIntensity", "_EmissiveExposureWeight", "_UseEmissiveIntensity", "_DoubleSidedEnable", "_AlphaCutoff",
            "_AlphaCutoffEnable", "_CullMode", "_CullModeForward", "_SurfaceType", "_BlendMode", "_ZWrite", "_SrcBlend",
            "_DstBlend", "_EnableFogOnTransparent", "_StencilRef",
        };

        static readonly string[] plainProps = { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_Cutoff" };

        readonly HashSet<string> properties;

        Shader(string shaderName)
        {
            name = shaderName;
            properties = new HashSet<string>(IsUnlit ? unlitProps : IsHdrp ? litProps : plainProps);
        }

        internal bool IsHdrp => name.StartsWith("HDRP/", StringComparison.Ordinal);
        internal bool IsUnlit => name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0;
        internal bool Declares(string property) => properties.Contains(property);

        // The property holding the main texture.
        internal string MainTexture => IsUnlit && IsHdrp ? "_UnlitColorMap" : IsHdrp ? "_BaseColorMap" : "_MainTex";

        /// <summary>
        /// Fixed at 2000 for every shader, where Unity gives each shader its own queue, for
        /// instance 3000 for transparent ones.
        /// </summary>
        public int renderQueue => 2000;

        /// <summary>
        /// An unknown name makes a new shader, so this never returns null, unlike Unity, which
        /// returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name)
        {
            name ??= "";
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader(name);
                return s;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        Shader m_Shader;
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader ?? Shader.Find("Hidden/InternalErrorShader"); }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            foreach (var k in source.keywords) keywords.Add(k);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value ?? Shader.Find("Hidden/InternalErrorShader"); }

        public Texture mainTexture { get => GetTexture(m_Shader.MainTexture); set => SetTexture(m_Shader.MainTexture, value); }

        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader.renderQueue; set => m_RenderQueue = value; }

        /// <summary>
        /// Setting a colour, float or texture makes the name count here, where Unity's answer
        /// depends only on the shader's properties.
        /// </summary>
        public bool HasProperty(string name) =>
            name != null && (m_Shader.Declares(name) || colors.ContainsKey(name) || floats.ContainsKey(name) ||
                             textures.ContainsKey(name));

        public void SetColor(string name, Color value) { colors[name] = value; }

        public Color GetColor(string name)
        {
            if (colors.TryGetValue(name, out var c)) return c;
            // the shader's defaults: main colours white, the rest black
            return name == "_BaseColor" || name == "_UnlitColor" || name == "_Color" ? Color.white
                : m_Shader.Declares(name) ? Color.black : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) { floats[name] = value; }

        public float GetFloat(string name)
        {
            if (floats.TryGetValue(name, out var f)) return f;
            // Unset floats come from this one table whatever the shader, where Unity returns the
            // shader's own default for the property.
            return name switch
            {
                "_Smoothness" => 0.5f,
                "_EmissiveExposureWeight" => 1f,
                "_NormalScale" => 1f,
                "_AlphaCutoff" => 0.5f,
                "_Cutoff" => 0.5f,
                "_CullMode" => 2f,
                _ => 0f,
            };
        }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        public void SetTextureScale(string name, Vector2 value) { scales[name] = value; }
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out var v) ? v : Vector2.one;

        public void SetTextureOffset(string name, Vector2 value) { offsets[name] = value; }
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out var v) ? v : Vector2.zero;

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in mat.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in mat.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in mat.scales) scales[kv.Key] = kv.Value;
            foreach (var kv in mat.offsets) offsets[kv.Key] = kv.Value;
        }
    }
}
