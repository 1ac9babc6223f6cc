// STAND-IN for pass 3 of the libretro ScaleFX shader chain, which cannot be had here: together the five
// passes scale the picture 3x by the Scale3x (AdvMAME3x) rule, each doing one step of it, as
// PostProcessor.Prepare chains them. PostProcessor puts "#version 330" and "#define FRAGMENT" before it.
// Two flags share a channel as (a + 2b) / 3, so they survive 8-bit targets too.
// Step: of the 3x3 parts of the pixel, which take a neighbour's colour: the four corners, and the four
// edges between them.
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
ivec2 here() { return ivec2(floor(fragTexCoord * TextureSize)); }

void main()
{
    ivec4 n = ivec4(round(at(here()) * 3.0));
    ivec4 corner = n & 1, unlike = n >> 1;   // tl, tr, bl, br and E != A, C, G, I
    int top = corner.x * unlike.y | corner.y * unlike.x;
    int left = corner.x * unlike.z | corner.z * unlike.x;
    int right = corner.y * unlike.w | corner.w * unlike.y;
    int bottom = corner.z * unlike.w | corner.w * unlike.z;
    finalColor = vec4(vec4(corner) + 2.0 * vec4(top, left, right, bottom)) / 3.0;
}
