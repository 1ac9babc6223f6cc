// STAND-IN for pass 4 of the libretro ScaleFX shader chain, which cannot be had here: together the five
// passes scale the picture 3x by the Scale3x (AdvMAME3x) rule, each doing one step of it, as
// PostProcessor.Prepare chains them. PostProcessor puts "#version 330" and "#define FRAGMENT" before it.
// Two flags share a channel as (a + 2b) / 3, so they survive 8-bit targets too.
// Step: the 3x picture. Each output pixel is one of the 3x3 parts of its game pixel, and takes the
// colour of the neighbour pass 3 chose for it, else the pixel's own, from the original (PassPrev5).
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
ivec2 here() { return ivec2(floor(fragTexCoord * TextureSize)); }
uniform sampler2D PassPrev5Texture;

void main()
{
    vec2 pos = fragTexCoord * TextureSize;
    ivec2 p = ivec2(floor(pos)), part = clamp(ivec2(fract(pos) * 3.0), ivec2(0), ivec2(2));
    ivec4 n = ivec4(round(at(p) * 3.0));
    ivec4 corner = n & 1, edge = n >> 1;   // tl, tr, bl, br; top, left, right, bottom
    ivec2 from = ivec2(0);
    if (part == ivec2(0, 0) && corner.x == 1 || part == ivec2(0, 1) && edge.y == 1 || part == ivec2(0, 2) && corner.z == 1)
        from = ivec2(-1, 0);
    else if (part == ivec2(2, 0) && corner.y == 1 || part == ivec2(2, 1) && edge.z == 1 || part == ivec2(2, 2) && corner.w == 1)
        from = ivec2(1, 0);
    else if (part == ivec2(1, 0) && edge.x == 1)
        from = ivec2(0, -1);
    else if (part == ivec2(1, 2) && edge.w == 1)
        from = ivec2(0, 1);
    finalColor = texelFetch(PassPrev5Texture, clamp(p + from, ivec2(0), ivec2(TextureSize) - 1), 0);
}
