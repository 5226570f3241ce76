// Purple's rules: which colours are green, the shift, textures, materials and particle colours.
using System.Linq;
using HatKidAcolyte;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using MinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;

public class PurpleTests
{
    /// <summary>
    /// The hue is about 0.361, the saturation 0.75 and the value 0.8, well inside the green range
    /// tested below, and the alpha of 0.5 shows whether alpha survives a shift.
    /// </summary>
    static readonly Color Green = new(0.2f, 0.8f, 0.3f, 0.5f);

    /// <summary>
    /// The cases bracket the limits: hues 0.195 and 0.465 are green but 0.185 and 0.475 are not, a
    /// saturation of 0.24 and a value of 0.029 are too low, and 0.78, the hue the shift aims at, is
    /// not green.
    /// </summary>
    [Theory]
    [InlineData(0.30f, 1f, 1f, true)]
    [InlineData(0.195f, 1f, 1f, true)]
    [InlineData(0.465f, 1f, 1f, true)]
    [InlineData(0.185f, 1f, 1f, false)]
    [InlineData(0.475f, 1f, 1f, false)]
    [InlineData(0.78f, 1f, 1f, false)]
    [InlineData(0.30f, 0.24f, 1f, false)]
    [InlineData(0.30f, 1f, 0.029f, false)]
    public void GreenIsAHueRangeAboveASaturationAndValueFloor(float h, float s, float v, bool green) =>
        Assert.Equal(green, Purple.IsGreen(Color.HSVToRGB(h, s, v)));

    [Fact]
    public void TheShiftKeepsSaturationValueAlphaAndHdr()
    {
        var hdr = new Color(0.5f, 2f, 0.9f, 0.4f);
        // The value of 2 on green is above 1, so this checks that HDR brightness is carried
        // through the shift.
        Color shifted = Purple.Shift(hdr);
        Color.RGBToHSV(hdr, out _, out float s0, out float v0);
        Color.RGBToHSV(shifted, out float h, out float s, out float v);
        Assert.Equal((0.78f, s0, v0, 0.4f), (h, s, v, shifted.a), new Tolerance());
        Assert.False(Purple.IsGreen(shifted));
        // White has no saturation, so it is not green and passes through the shift unchanged.
        Assert.Equal(Color.white, Purple.Shift(Color.white));
    }

    /// <summary>
    /// The four components may differ by less than 1e-4 in total. GetHashCode returns 0 for every
    /// tuple, so only Equals decides.
    /// </summary>
    class Tolerance : System.Collections.Generic.IEqualityComparer<(float, float, float, float)>
    {
        public bool Equals((float, float, float, float) a, (float, float, float, float) b) =>
            System.Math.Abs(a.Item1 - b.Item1) + System.Math.Abs(a.Item2 - b.Item2) + System.Math.Abs(a.Item3 - b.Item3) + System.Math.Abs(a.Item4 - b.Item4) < 1e-4;
        public int GetHashCode((float, float, float, float) x) => 0;
    }

    static Texture2D Texture(int greenPixels)
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "tex" + greenPixels };
        // The first greenPixels pixels are green and the rest white. Casting to Color32 rounds
        // each channel to a byte.
        t.SetPixels32(Enumerable.Range(0, 64 * 64).Select(i => (Color32)(i < greenPixels ? Green : Color.white)).ToArray());
        // The second argument makes the texture no longer readable on the CPU, so Purple.Texture
        // cannot simply call GetPixels on it.
        t.Apply(false, true);
        return t;
    }

    [Fact]
    public void ATextureIsCopiedOnlyPastHalfAPercentOfGreenAndReadBackOnce()
    {
        // Half a percent of 64 × 64 = 4096 pixels is 20.48, so 20 green pixels stay below the
        // threshold and 21 go over it.
        Texture2D faint = Texture(20), green = Texture(21);
        Assert.Same(faint, Purple.Texture(faint));
        var copy = (Texture2D)Purple.Texture(green);
        Assert.Equal(("tex21_Purple", 64, 64), (copy.name, copy.width, copy.height));
        // A second call with the same source returns the cached copy.
        Assert.Same(copy, Purple.Texture(green));
        var read = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        RenderTexture rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The copy is read back through a blit into a temporary RenderTexture, which works whether
        // or not the copy itself is readable.
        Graphics.Blit(copy, rt);
        RenderTexture.active = rt;
        read.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
        Color32[] pixels = read.GetPixels32();
        // Exactly the 21 once-green pixels are now neither green nor white. The white ones keep r
        // = 255.
        Assert.Equal(21, pixels.Count(p => !Purple.IsGreen(p) && p.r != 255));
        Assert.DoesNotContain(pixels, p => Purple.IsGreen(p));
        RenderTexture other = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // A RenderTexture is returned as it is.
        Assert.Same(other, Purple.Texture(other));
    }

    [Fact]
    public void AMaterialCopyShiftsItsGreensButLeavesNormalMapsAndIsMadeOnce()
    {
        // There are two normal-map slots, so the test can show that both are skipped by name and
        // not only _BumpMap.
        var shader = new Shader("s", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_NormalTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture), ("_Cull", ShaderPropertyType.Float));
        var m = new Material(shader) { name = "mat" };
        m.SetColor("_TintColor", Green);
        m.SetTexture("_MainTex", Texture(100));
        m.SetTexture("_NormalTex", Texture(200));
        m.SetTexture("_BumpMap", Texture(300));
        // The main texture has 100 green pixels, over the 20.48 threshold, so it gets its own
        // purple copy.
        Material copy = Purple.Material(m);
        Assert.Equal("mat_Purple", copy.name);
        Assert.Equal(Purple.Shift(Green), copy.GetColor("_TintColor"));
        Assert.Equal("tex100_Purple", copy.GetTexture("_MainTex").name);
        // The normal maps hold 200 and 300 green pixels and are still not copied.
        Assert.Same(m.GetTexture("_NormalTex"), copy.GetTexture("_NormalTex"));
        Assert.Same(m.GetTexture("_BumpMap"), copy.GetTexture("_BumpMap"));
        // Only the copy is shifted, and the source material keeps its green.
        Assert.Equal(Green, m.GetColor("_TintColor"));
        Assert.Same(copy, Purple.Material(m));
        // Passing the copy in again returns it, so a copy is never shifted a second time.
        Assert.Same(copy, Purple.Material(copy));
        var plain = new Material(shader);
        plain.SetColor("_TintColor", Color.white);
        // A material with nothing green is returned as it is, and no copy is made.
        Assert.Same(plain, Purple.Material(plain));
    }

    static Gradient Gradient(Color c)
    {
        var g = new Gradient { mode = GradientMode.Fixed };
        // The first key holds the colour under test and the last is white. The single alpha key of
        // 0.3 shows whether alpha keys survive the shift.
        g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0.3f, 0.5f) });
        return g;
    }

    [Fact]
    public void ParticleColoursAreShiftedInEachModeKeepingTheMode()
    {
        Color p = Purple.Shift(Green);
        MinMaxGradient one = Purple.Shift(new MinMaxGradient(Green));
        Assert.Equal((ParticleSystemGradientMode.Color, p), (one.mode, one.color));
        MinMaxGradient two = Purple.Shift(new MinMaxGradient(Color.white, Green));
        Assert.Equal((ParticleSystemGradientMode.TwoColors, Color.white, p), (two.mode, two.colorMin, two.colorMax));
        MinMaxGradient grad = Purple.Shift(new MinMaxGradient(Gradient(Green)));
        // The fixed gradient mode must come through the shift along with the shifted first key.
        Assert.Equal((ParticleSystemGradientMode.Gradient, p, GradientMode.Fixed), (grad.mode, grad.gradient.colorKeys[0].color, grad.gradient.mode));
        Assert.Equal(0.3f, grad.gradient.alphaKeys.Single().alpha);
        Gradient white = Gradient(Color.white);
        MinMaxGradient grads = Purple.Shift(new MinMaxGradient(white, Gradient(Green)));
        Assert.Equal((ParticleSystemGradientMode.TwoGradients, p), (grads.mode, grads.gradientMax.colorKeys[0].color));
        // The min gradient has only white keys and comes back as the same instance.
        Assert.Same(white, grads.gradientMin);
        // RandomColor mode reads its colours from the gradient, and the shift must keep that mode.
        var random = new MinMaxGradient(Gradient(Green)) { mode = ParticleSystemGradientMode.RandomColor };
        MinMaxGradient shifted = Purple.Shift(random);
        Assert.Equal((ParticleSystemGradientMode.RandomColor, p), (shifted.mode, shifted.gradient.colorKeys[0].color));

        // Purple.All reaches only the modules that are on.
        var ps = new GameObject("fx").AddComponent<ParticleSystem>();
        var lifetime = ps.colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new MinMaxGradient(Green);
        var speed = ps.colorBySpeed;
        // The colour-by-speed module is given green but never enabled.
        speed.color = new MinMaxGradient(Green);
        Assert.True(Purple.All(ps.gameObject));
        Assert.Equal(p, ps.colorOverLifetime.color.color);
        // The disabled module keeps its green, which shows that All skips modules that are off.
        Assert.Equal(Green, ps.colorBySpeed.color.color);
    }
}
