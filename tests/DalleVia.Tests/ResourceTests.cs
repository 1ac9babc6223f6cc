/*
 * Checks that the shader sources and images the program loads by name are embedded in the assembly
 * that holds PostProcessor.
 */
using DalleVia.Game;
using Xunit;

namespace DalleVia.Tests;

public class ResourceTests
{
    private static readonly System.Reflection.Assembly Program = typeof(PostProcessor).Assembly;

    private static string Read(string name)
    {
        // A missing resource name fails the test before any text is read.
        using var stream = Program.GetManifestResourceStream(name);
        Assert.NotNull(stream);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void Every_resource_the_filters_and_the_launcher_load_is_in_the_program()
    {
        string[] shaders = ["sharp", "lcd", "crt", "xbrz-freescale", "scalefx-pass0", "scalefx-pass1",
            "scalefx-pass2", "scalefx-pass3", "scalefx-pass4"];
        string vertex = Read("shader-vertex.glsl");
        Assert.Contains("TEXSCALE", vertex);
        foreach (string name in shaders)
        {
            string fragment = Read("shader-" + name + ".glsl");
            Assert.Contains("in vec2 fragTexCoord;", fragment);   // what the vertex stage writes
            // Hyphenated names, the xbrz and scalefx passes, must not start with #version; sharp,
            // lcd and crt must.
            Assert.Equal(name.Contains('-'), !fragment.StartsWith("#version"));   // libretro ones get theirs from PostProcessor
        }
        // The vertex shader declares fragTexCoord as its output, matching the input every fragment
        // shader declares.
        Assert.Contains("out vec2 fragTexCoord;", vertex);
        Assert.NotNull(Program.GetManifestResourceStream("splash.png"));
        Assert.NotNull(Program.GetManifestResourceStream("collectionlogo.png"));
    }
}
