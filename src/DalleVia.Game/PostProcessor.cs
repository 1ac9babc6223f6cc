/*
 * Loads GLSL shaders from embedded resources, caches each one by key (failures included), and uses
 * them to filter the game picture on its way to the screen. Effective picks the filter that
 * actually runs and demotes a filter whose shaders fail to Nearest for the rest of the session.
 * For ScaleFX, Prepare must run before Present in the same frame, because DrawPicture only draws
 * the output target that Prepare fills. The ScaleFX targets and the scene target are kept between
 * frames and rebuilt only when the game or screen size changes, and Dispose frees them with every
 * cached shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using DalleVia.Core;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace DalleVia.Game;

/// <summary>Full-screen display post-processing.
///
/// Sharp and xBRZ are applied while the picture is drawn onto its final
/// rectangle, ScaleFX runs as a chain of shader passes before that, and
/// CRT and LCD run over a scene render target holding the finished screen.</summary>
internal sealed class PostProcessor : IDisposable
{
    /// <summary>
    /// Shader per cache key, where null records a load or compile failure so it is not retried or
    /// logged again.
    /// </summary>
    private readonly Dictionary<string, Shader?> _shaders = new();
    /// <summary>
    /// Filters already found unusable, so Effective can answer without touching the cache again.
    /// </summary>
    private readonly HashSet<DisplayFilter> _broken = new();

    private static string Resource(string name)
    {
        // A missing resource throws FileNotFoundException, an IOException, which Get catches and
        // logs.
        using var stream = typeof(PostProcessor).Assembly
            .GetManifestResourceStream("shader-" + name + ".glsl")
            ?? throw new FileNotFoundException("shader resource " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The xBRZ and ScaleFX passes are built with true, which puts a scale of 1.0001 in place of
    /// 1.0 in the vertex source.
    /// </summary>
    private static string Vertex(bool scaleFix) =>
        Resource("vertex").Replace("TEXSCALE", scaleFix ? "1.0001" : "1.0");

    /// <summary>
    /// Turns a GLSL 130 libretro fragment shader into 330 with FRAGMENT defined: it swaps out every
    /// "#version 130" line, or prepends the header when the source has none.
    /// </summary>
    private static string Libretro(string name)
    {
        string source = Resource(name);
        return source.Contains("#version 130")
            ? source.Replace("#version 130", "#version 330\n#define FRAGMENT\n")
            : "#version 330\n#define FRAGMENT\n" + source;
    }

    private Shader? Get(string key, Func<(string Vertex, string Fragment)> source)
    {
        if (_shaders.TryGetValue(key, out var cached)) return cached;
        Shader? shader = null;
        try
        {
            var (vertex, fragment) = source();
            var loaded = LoadShaderFromMemory(vertex, fragment);
            // A loaded shader that fails IsShaderReady is dropped rather than cached.
            if (IsShaderReady(loaded)) shader = loaded;
            else LogConsole.Log($"shader '{key}' did not compile");
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            LogConsole.Log($"shader '{key}': {exception.Message}");
        }
        _shaders[key] = shader;
        return shader;
    }

    private Shader? Sharp() => Get("sharp",
        () => (Vertex(false), Resource("sharp")));
    private Shader? Xbrz() => Get("xbrz",
        () => (Vertex(true), Libretro("xbrz-freescale")));
    private Shader? Lcd() => Get("lcd",
        () => (Vertex(false), Resource("lcd")));
    private Shader? Crt() => Get("crt",
        () => (Vertex(false), Resource("crt")));
    private Shader? ScaleFxPass(int i) => Get("scalefx" + i,
        () => (Vertex(true), Libretro("scalefx-pass" + i)));

    /// <summary>The requested filter if its assets are available, otherwise
    /// nearest-neighbour for the rest of the session with a console warning.</summary>
    public DisplayFilter Effective(DisplayFilter wanted)
    {
        // Once a filter is in this set it is never tried again, even if its shaders could later be
        // loaded.
        if (_broken.Contains(wanted)) return DisplayFilter.Nearest;
        bool available = wanted switch
        {
            DisplayFilter.Sharp => Sharp() is not null,
            DisplayFilter.XBRZ => Xbrz() is not null,
            DisplayFilter.LCD => Lcd() is not null,
            DisplayFilter.CRT => Crt() is not null,
            DisplayFilter.ScaleFX => Enumerable.Range(0, 5).All(i => ScaleFxPass(i) is not null),
            _ => true,
        };
        if (!available)
        {
            _broken.Add(wanted);
            LogConsole.Log($"filter {wanted} unavailable: using nearest");
        }
        return available ? wanted : DisplayFilter.Nearest;
    }

    private static void Set(Shader sh, string name, Vector2 v)
    {
        // A uniform the shader lacks, or that its compiler removed, gives -1 and is skipped. These
        // setters are therefore safe to call on shaders that ignore some names.
        int loc = GetShaderLocation(sh, name);
        if (loc >= 0) SetShaderValue(sh, loc, v, ShaderUniformDataType.Vec2);
    }

    private static void Set(Shader sh, string name, Vector4 v)
    {
        int loc = GetShaderLocation(sh, name);
        if (loc >= 0) SetShaderValue(sh, loc, v, ShaderUniformDataType.Vec4);
    }

    private static void Set(Shader sh, string name, int v)
    {
        int loc = GetShaderLocation(sh, name);
        if (loc >= 0) SetShaderValue(sh, loc, v, ShaderUniformDataType.Int);
    }

    /// <summary>The size and frame uniforms of the libretro shader convention.</summary>
    private static void LibretroUniforms(Shader sh, Vector2 source, Vector2 output)
    {
        // The whole source texture counts as the input, so TextureSize and InputSize are equal.
        // The frame counter stays at 0 and the direction stays forward.
        Set(sh, "TextureSize", source);
        Set(sh, "InputSize", source);
        Set(sh, "OutputSize", output);
        Set(sh, "FrameCount", 0);
        Set(sh, "FrameDirection", 1);
    }

    /// <summary>A render target with a 32-bit float colour buffer, or an
    /// ordinary render texture where that cannot be set up.</summary>
    private static unsafe RenderTexture2D FloatTarget(int w, int h, out bool isFloat)
    {
        RenderTexture2D target = default;
        uint framebuffer = Rlgl.LoadFramebuffer(w, h);
        // Creates an uninitialised RGBA32F texture with one mipmap level to serve as the only
        // colour attachment.
        uint colour = Rlgl.LoadTexture(null, w, h,
            PixelFormat.UncompressedR32G32B32A32, 1);
        Rlgl.FramebufferAttach(framebuffer, colour,
            FramebufferAttachType.ColorChannel0,
            FramebufferAttachTextureType.Texture2D, 0);
        // The attach above runs even when either handle is 0, so this check is what decides
        // success.
        if (framebuffer != 0 && colour != 0 && Rlgl.FramebufferComplete(framebuffer))
        {
            isFloat = true;
            target.Id = framebuffer;
            target.Texture = new Texture2D
            {
                Id = colour, Width = w, Height = h, Mipmaps = 1,
                Format = PixelFormat.UncompressedR32G32B32A32,
            };
            return target;
        }
        // On failure, whichever half was created is freed before falling back to an 8-bit render
        // texture.
        if (colour != 0) Rlgl.UnloadTexture(colour);
        if (framebuffer != 0) Rlgl.UnloadFramebuffer(framebuffer);
        isFloat = false;
        return LoadRenderTexture(w, h);
    }

    // ----- ScaleFX ------------------------------------------------------

    private RenderTexture2D[]? _scaleFx;
    private int _scaleFxW, _scaleFxH;
    private bool _scaleFxFloat;

    private void UnloadScaleFx()
    {
        if (_scaleFx is null) return;
        for (int i = 0; i < _scaleFx.Length; i++)
        {
            // The first four targets come from FloatTarget. When all of them were float they are
            // freed as a raw texture and framebuffer pair, and otherwise through
            // UnloadRenderTexture.
            if (_scaleFxFloat && i < 4)
            {
                Rlgl.UnloadTexture(_scaleFx[i].Texture.Id);
                Rlgl.UnloadFramebuffer(_scaleFx[i].Id);
            }
            else UnloadRenderTexture(_scaleFx[i]);
        }
        _scaleFx = null;
    }

    private void EnsureScaleFx(int gw, int gh)
    {
        // Rebuilt only when the game texture size changes, not every frame.
        if (_scaleFx != null && _scaleFxW == gw && _scaleFxH == gh) return;
        UnloadScaleFx();
        _scaleFx = new RenderTexture2D[5];
        _scaleFxFloat = true;
        for (int i = 0; i < 4; i++)
        {
            _scaleFx[i] = FloatTarget(gw, gh, out bool isFloat);
            // A single non-float target clears the flag for the whole set, and the flag decides
            // how UnloadScaleFx frees them.
            _scaleFxFloat &= isFloat;
            SetTextureFilter(_scaleFx[i].Texture, TextureFilter.Point);
            SetTextureWrap(_scaleFx[i].Texture, TextureWrap.Clamp);
        }
        if (!_scaleFxFloat)
            LogConsole.Log("float render targets unavailable: ScaleFX runs with 8-bit intermediates");
        // Only the last pass scales up, to three times the game size (320×240 becomes 960×720). It
        // is filtered bilinearly because DrawPicture stretches it again onto the screen rectangle.
        _scaleFx[4] = LoadRenderTexture(gw * 3, gh * 3);
        SetTextureFilter(_scaleFx[4].Texture, TextureFilter.Bilinear);
        _scaleFxW = gw;
        _scaleFxH = gh;
    }

    /// <summary>Draws one shader pass of the ScaleFX chain into its target.</summary>
    private void RunPass(int i, Texture2D source, Texture2D? extra, string? extraName)
    {
        // Relies on Prepare's Effective check having confirmed that all five passes loaded.
        var sh = ScaleFxPass(i)!.Value;
        var target = _scaleFx![i];
        int w = target.Texture.Width;
        int h = target.Texture.Height;
        BeginTextureMode(target);
        ClearBackground(Color.Black);
        // Blending is off so the pass writes its values, alpha included, unchanged.
        Rlgl.DisableColorBlend();
        BeginShaderMode(sh);
        LibretroUniforms(sh, new Vector2(source.Width, source.Height), new Vector2(w, h));
        if (extra.HasValue)
        {
            // The second input is bound only when the shader declares a uniform with that name.
            int loc = GetShaderLocation(sh, extraName!);
            if (loc >= 0) SetShaderValueTexture(sh, loc, extra.Value);
        }
        // Framebuffer colours are stored bottom-up.
        DrawTexturePro(source,
            new Rectangle(0, 0, source.Width, -source.Height),
            new Rectangle(0, 0, w, h), Vector2.Zero, 0, Color.White);
        EndShaderMode();
        Rlgl.EnableColorBlend();
        EndTextureMode();
    }

    /// <summary>Runs the whole ScaleFX chain onto its output target.</summary>
    public void Prepare(Texture2D game, DisplayFilter filter)
    {
        // This call also marks ScaleFX broken if its shaders fail. Present then falls back to
        // Nearest, so the missing targets are never read.
        if (Effective(filter) != DisplayFilter.ScaleFX) return;
        EnsureScaleFx(game.Width, game.Height);
        SetTextureFilter(game, TextureFilter.Point);
        RunPass(0, game, null, null);
        RunPass(1, _scaleFx![0].Texture, null, null);
        // Pass 2 reads pass 1's output and also pass 0's output under PassPrev2Texture.
        RunPass(2, _scaleFx![1].Texture, _scaleFx[0].Texture, "PassPrev2Texture");
        RunPass(3, _scaleFx![2].Texture, null, null);
        // The last pass combines pass 3's output with the original game texture under
        // PassPrev5Texture and writes to the 3× target.
        RunPass(4, _scaleFx![3].Texture, game, "PassPrev5Texture");
    }

    // ----- Compositing --------------------------------------------------

    private RenderTexture2D _scene;
    private int _sceneW, _sceneH;
    private bool _haveScene;

    /// <summary>Draws the game onto the screen rectangle, runs the overlay and
    /// applies the CRT/LCD shader over the whole finished screen.</summary>
    public void Present(Texture2D game, DisplayFilter wanted, Rectangle dest, Action overlay)
    {
        // Effective runs again here. If Prepare ran with the same filter this gives the same
        // answer, since broken filters and the cache persist.
        var filter = Effective(wanted);
        int sw = GetScreenWidth();
        int sh = GetScreenHeight();
        if (filter is DisplayFilter.CRT or DisplayFilter.LCD)
        {
            // Scene pass: the picture on the same rectangle, plus the overlay,
            // one render-target pixel per screen pixel.
            EnsureScene(sw, sh);
            BeginTextureMode(_scene);
            ClearBackground(Color.Black);
            // The scene pass only uses Nearest. CRT and LCD replace the per-pixel filters rather
            // than stacking on them.
            DrawPicture(game, DisplayFilter.Nearest, dest);
            overlay();
            EndTextureMode();

            // Shader pass over the finished screen.
            ClearBackground(Color.Black);
            // Safe to dereference, because Effective only returned CRT or LCD after that shader
            // loaded.
            var shader = (filter == DisplayFilter.LCD ? Lcd() : Crt())!.Value;
            BeginShaderMode(shader);
            Set(shader, "Resolution", new Vector2(sw, sh));
            // The shader receives the picture's on-screen rectangle and the game resolution, since
            // the scene holds both the picture and the overlay.
            Set(shader, "GameRect", new Vector4(dest.X, dest.Y, dest.Width, dest.Height));
            Set(shader, "GameSize", new Vector2(game.Width, game.Height));
            // Framebuffer colours are stored bottom-up.
            DrawTexturePro(_scene.Texture,
                new Rectangle(0, 0, sw, -sh),
                new Rectangle(0, 0, sw, sh), Vector2.Zero, 0, Color.White);
            EndShaderMode();
            return;
        }

        ClearBackground(Color.Black);
        DrawPicture(game, filter, dest);
        overlay();
    }

    /// <summary>The picture at its on-screen rectangle with the per-pixel filters.</summary>
    private void DrawPicture(Texture2D game, DisplayFilter filter, Rectangle dest)
    {
        var src = new Rectangle(0, 0, game.Width, game.Height);
        switch (filter)
        {
            case DisplayFilter.Nearest:
                // The texture's filter mode is set on every draw, because the same game texture
                // may have been switched to another mode by an earlier filter or by Prepare.
                SetTextureFilter(game, TextureFilter.Point);
                DrawTexturePro(game, src, dest, Vector2.Zero, 0, Color.White);
                return;
            case DisplayFilter.Bilinear:
                SetTextureFilter(game, TextureFilter.Bilinear);
                DrawTexturePro(game, src, dest, Vector2.Zero, 0, Color.White);
                return;
            case DisplayFilter.Sharp:
            {
                // Sharp samples with bilinear filtering and uses the sizes below inside its
                // shader.
                SetTextureFilter(game, TextureFilter.Bilinear);
                var sh = Sharp()!.Value;
                BeginShaderMode(sh);
                Set(sh, "TextureSize", new Vector2(game.Width, game.Height));
                Set(sh, "OutputSize", new Vector2(dest.Width, dest.Height));
                DrawTexturePro(game, src, dest, Vector2.Zero, 0, Color.White);
                EndShaderMode();
                return;
            }
            case DisplayFilter.XBRZ:
            {
                SetTextureFilter(game, TextureFilter.Point);
                var sh = Xbrz()!.Value;
                BeginShaderMode(sh);
                LibretroUniforms(sh, new Vector2(game.Width, game.Height), new Vector2(dest.Width, dest.Height));
                DrawTexturePro(game, src, dest, Vector2.Zero, 0, Color.White);
                EndShaderMode();
                return;
            }
            case DisplayFilter.ScaleFX:
            {
                // Draws the output of the last Prepare call, so Prepare must run first with this
                // game texture.
                var result = _scaleFx![4].Texture;
                DrawTexturePro(result,
                    new Rectangle(0, 0, result.Width, result.Height),
                    dest, Vector2.Zero, 0, Color.White);
                return;
            }
            // Any filter without its own case, including CRT and LCD if they reach here, falls
            // back to a plain nearest draw.
            default:
                SetTextureFilter(game, TextureFilter.Point);
                DrawTexturePro(game, src, dest, Vector2.Zero, 0, Color.White);
                return;
        }
    }

    private void EnsureScene(int w, int h)
    {
        // The scene matches the screen size pixel for pixel and is recreated when the window is
        // resized.
        if (_haveScene && _sceneW == w && _sceneH == h) return;
        if (_haveScene) UnloadRenderTexture(_scene);
        _scene = LoadRenderTexture(w, h);
        SetTextureFilter(_scene.Texture, TextureFilter.Point);
        _sceneW = w;
        _sceneH = h;
        _haveScene = true;
    }

    public void Dispose()
    {
        UnloadScaleFx();
        if (_haveScene) UnloadRenderTexture(_scene);
        // Null cache entries from failed loads have nothing to free and are skipped.
        foreach (var shader in _shaders.Values)
            if (shader is Shader s) UnloadShader(s);
        _shaders.Clear();
    }
}
