// STAND-IN for pass 2 of the libretro ScaleFX shader chain, which cannot be had here: together the five
// passes scale the picture 3x by the Scale3x (AdvMAME3x) rule, each doing one step of it, as
// PostProcessor.Prepare chains them. PostProcessor puts "#version 330" and "#define FRAGMENT" before it.
// Two flags share a channel as (a + 2b) / 3, so they survive 8-bit targets too.
// Step: which corners have an edge across them (the pair on that corner alike, the pairs beside it not),
// each with whether the pixel differs from the diagonal neighbour at that corner (from pass 0).
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
ivec2 here() { return ivec2(floor(fragTexCoord * TextureSize)); }
uniform sampler2D PassPrev2Texture;

float differs(ivec2 p, int channel)
{
    return texelFetch(PassPrev2Texture, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0)[channel];
}

void main()
{
    ivec2 p = here();
    vec4 eq = at(p);                       // D = B, B = F, D = H, H = F
    float tl = eq.x * (1.0 - eq.z) * (1.0 - eq.y);
    float tr = eq.y * (1.0 - eq.x) * (1.0 - eq.w);
    float bl = eq.z * (1.0 - eq.x) * (1.0 - eq.w);
    float br = eq.w * (1.0 - eq.z) * (1.0 - eq.y);
    float a = differs(p + ivec2(-1, -1), 2), c = differs(p + ivec2(1, -1), 3);
    float g = differs(p, 3), i = differs(p, 2);
    finalColor = vec4(tl + 2.0 * a, tr + 2.0 * c, bl + 2.0 * g, br + 2.0 * i) / 3.0;
}
