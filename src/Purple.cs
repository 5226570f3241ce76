using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace HatKidAcolyte
{
    /// <summary>
    /// Shifts greens to Hat Kid's purple at runtime rather than shipping a second set of textures.
    ///
    /// Hue only: each colour keeps its own saturation and value.
    /// </summary>
    internal static class Purple
    {
        /// <summary>Hat Kid's purple, as a hue in the 0-1 units UnityEngine.Color.RGBToHSV uses.</summary>
        const float TargetHue = 0.78f;

        /// <summary>
        /// The hue range treated as green. A 0.25 floor on saturation and a 0.03 floor on value keep
        /// near-greys and near-blacks out of it.
        /// </summary>
        const float GreenMin = 0.19f;
        /// <summary>
        /// Hues strictly between 0.19 and 0.47. TargetHue 0.78 is outside this range, so a shifted
        /// colour is never shifted again.
        /// </summary>
        const float GreenMax = 0.47f;

        /// <summary>
        /// Whether a colour is one of the greens to shift.
        /// </summary>
        public static bool IsGreen(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return s > 0.25f && v > 0.03f && h > GreenMin && h < GreenMax;
        }

        /// <summary>
        /// Keeps the source's saturation and value, so a dark rim stays dark.
        ///
        /// Values, not brightness: HDR emission above 1 is kept.
        /// </summary>
        public static Color Shift(Color c)
        {
            if (!IsGreen(c))
            {
                return c;
            }
            Color.RGBToHSV(c, out float _, out float s, out float v);
            // The true flag keeps HDR, so an emission of 2.0 stays 2.0 rather than being clamped
            // to 1.
            Color shifted = Color.HSVToRGB(TargetHue, s, v, true);
            shifted.a = c.a;
            return shifted;
        }

        /// <summary>
        /// Shifts each pixel's own hue rather than the texture as a whole, so one that is partly
        /// green becomes partly purple and stays otherwise itself.
        /// </summary>
        /// <remarks>
        /// Returns a recoloured copy, or the texture itself where there was too little green to shift.
        /// </remarks>
        public static Texture Texture(Texture t)
        {
            if (!t || !(t is Texture2D) || t.dimension != TextureDimension.Tex2D)
            {
                return t;
            }
            if (!textures.TryGetValue(t, out Texture copy))
            {
                // Caching a miss, or a texture that failed to read, means each texture is read
                // back at most once.
                copy = t; // Cached as itself when nothing is shifted.
                try
                {
                    // A sample with no green gives an empty array, so nothing below is shifted and
                    // the source is kept.
                    Color32[] pixels = Read(t, out int w, out int h);
                    int shifted = 0;
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color c = pixels[i];
                        if (IsGreen(c))
                        {
                            pixels[i] = Shift(c);
                            shifted++;
                        }
                    }
                    // More than 0.5% and not just any pixel, so a faint fringe of green does not
                    // cause a copy.
                    if (shifted > pixels.Length / 200)
                    {
                        // The copy may be smaller than the source, since reads are capped at 1024
                        // per side.
                        var dst = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1);
                        dst.name = t.name + "_Purple";
                        dst.wrapMode = t.wrapMode;
                        dst.filterMode = t.filterMode;
                        dst.anisoLevel = t.anisoLevel;
                        dst.SetPixels32(pixels);
                        // The second true makes the copy no longer readable, which frees its
                        // CPU-side pixels.
                        dst.Apply(true, true);
                        copy = dst;
                    }
                }
                catch (System.Exception e)
                {
                    HatKidAcolytePlugin.Log.LogWarning($"Couldn't recolour {t.name}: {e.Message}");
                }
                textures[t] = copy;
            }
            return copy;
        }

        /// <summary>
        /// Reads the texture's pixels through a render texture, so the copy works whether or not the
        /// source is readable.
        ///
        /// A 64x64 sample is read first; where it holds no green, nothing more is read and an empty
        /// array comes back. Otherwise the texture is read at up to 1024 on each side.
        /// </summary>
        private static Color32[] Read(Texture t, out int w, out int h)
        {
            Color32[] sample = Blit(t, 64, 64);
            bool green = false;
            foreach (Color32 c in sample)
            {
                if (IsGreen(c))
                {
                    green = true;
                    break;
                }
            }
            if (!green)
            {
                w = 64;
                h = 64;
                return new Color32[0];
            }
            w = Mathf.Min(t.width, 1024);
            h = Mathf.Min(t.height, 1024);
            return Blit(t, w, h);
        }

        private static Color32[] Blit(Texture t, int w, int h)
        {
            // The sRGB read-write mode keeps the colours read back in the same space as the
            // source.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            read.Apply();
            // The active render texture is put back before anything else can render.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = read.GetPixels32();
            // Only the pixels are needed. The read-back texture is destroyed straight away so it
            // does not build up.
            Object.Destroy(read);
            return px;
        }

        /// <summary>One copy per source texture rather than one per renderer, since reading a texture back is the expensive part.</summary>
        static readonly Dictionary<Texture, Texture> textures = new Dictionary<Texture, Texture>();
        static readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();

        /// <summary>
        /// A copy of the material with its greens shifted, or the material itself where there was
        /// nothing to shift, so a renderer's materials can be replaced wholesale.
        ///
        /// Every colour and texture property of the shader is looked at, except normal and bump maps.
        /// A texture slot is replaced only when Texture() produced a different texture for it.
        /// </summary>
        public static Material Material(Material m)
        {
            if (!m)
            {
                return m;
            }
            if (materials.TryGetValue(m, out Material copy))
            {
                return copy;
            }
            Material dst = null;
            Shader shader = m.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        Color c = m.GetColor(name);
                        if (!IsGreen(c))
                        {
                            continue;
                        }
                        // One copy per material, made on the first property that changes. The
                        // later properties are written into that same copy.
                        dst = dst ?? new Material(m);
                        dst.name = m.name + "_Purple";
                        dst.SetColor(name, Shift(c));
                        continue;
                    case ShaderPropertyType.Texture:
                        // Normal and bump maps are not colours.
                        if (name.Contains("Normal") || name.Contains("Bump"))
                        {
                            continue;
                        }
                        Texture t = m.GetTexture(name);
                        Texture replacement = Texture(t);
                        if (replacement != t)
                        {
                            dst = dst ?? new Material(m);
                            dst.name = m.name + "_Purple";
                            dst.SetTexture(name, replacement);
                        }
                        continue;
                    default:
                        continue;
                }
            }
            materials[m] = dst ?? m;
            // The result is cached as its own entry, so a purple copy that comes back in through
            // KeepPurple is returned unchanged and never copied again.
            materials[dst ?? m] = dst ?? m;
            return dst ?? m;
        }

        /// <summary>Recolours every renderer, particle system and light in a tree.</summary>
        public static bool All(GameObject root)
        {
            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Ordered before particles: Renderer replaces materials, while Particles changes
                // module colours that a renderer recolour does not reach.
                any |= Renderer(r);
            }
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                any |= Particles(ps);
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                if (IsGreen(l.color))
                {
                    l.color = Shift(l.color);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// The renderer's materials and, where it has them, its trail material and colour gradient.
        /// Returns whether anything was replaced.
        /// </summary>
        public static bool Renderer(Renderer r)
        {
            bool any = false;
            Material[] slots = r.sharedMaterials;
            for (int i = 0; i < slots.Length; i++)
            {
                Material m = Material(slots[i]);
                if (m != slots[i])
                {
                    slots[i] = m;
                    any = true;
                }
            }
            if (any)
            {
                r.sharedMaterials = slots;
            }
            if (r is ParticleSystemRenderer psr && psr.trailMaterial)
            {
                Material m = Material(psr.trailMaterial);
                if (m != psr.trailMaterial)
                {
                    psr.trailMaterial = m;
                    any = true;
                }
            }
            if (r is TrailRenderer tr)
            {
                Gradient old = tr.colorGradient;
                Gradient g = Shift(old);
                if (g != old)
                {
                    tr.colorGradient = g;
                    any = true;
                }
            }
            if (r is LineRenderer lr)
            {
                Gradient old = lr.colorGradient;
                Gradient g = Shift(old);
                if (g != old)
                {
                    lr.colorGradient = g;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// The colours a particle system sets on its modules, which a renderer recolour leaves
        /// untouched. Always reports a change.
        /// </summary>
        private static bool Particles(ParticleSystem ps)
        {
            var main = ps.main;
            main.startColor = Shift(main.startColor);
            var color = ps.colorOverLifetime;
            if (color.enabled)
            {
                color.color = Shift(color.color);
            }
            var bySpeed = ps.colorBySpeed;
            if (bySpeed.enabled)
            {
                bySpeed.color = Shift(bySpeed.color);
            }
            var trails = ps.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                trails.colorOverTrail = Shift(trails.colorOverTrail);
            }
            // Reports a change every time, whether or not any colour was green.
            return true;
        }

        /// <summary>
        /// The gradient itself where it has no green key, otherwise a shifted copy.
        /// </summary>
        public static Gradient Shift(Gradient g)
        {
            if (g == null)
            {
                return null;
            }
            GradientColorKey[] keys = g.colorKeys;
            bool any = false;
            for (int i = 0; i < keys.Length; i++)
            {
                if (IsGreen(keys[i].color))
                {
                    keys[i].color = Shift(keys[i].color);
                    any = true;
                }
            }
            if (!any)
            {
                return g; // The caller replaces only when the result differs, which a copy would defeat.
            }
            // The alpha keys are kept as they are. Only the colour keys change.
            Gradient copy = new Gradient { mode = g.mode };
            copy.SetKeys(keys, g.alphaKeys);
            return copy;
        }

        /// <summary>
        /// Shifts a particle colour in whichever of its modes it is, keeping the mode.
        /// </summary>
        public static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(m.colorMin), Shift(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin), Shift(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // A RandomColor gradient is shifted as a gradient, then set back to
                    // RandomColor mode.
                    var r = new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                    r.mode = ParticleSystemGradientMode.RandomColor;
                    return r;
                default:
                    return m;
            }
        }
    }
}
