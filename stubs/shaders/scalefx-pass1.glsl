// STAND-IN for pass 1 of the libretro ScaleFX shader chain, which cannot be had here: together the five
// passes scale the picture 3x by the Scale3x (AdvMAME3x) rule, each doing one step of it, as
// PostProcessor.Prepare chains them. PostProcessor puts "#version 330" and "#define FRAGMENT" before it.
// Two flags share a channel as (a + 2b) / 3, so they survive 8-bit targets too.
// Step: round the pixel, with B above, D left, F right and H below, whether D = B, B = F, D = H and H = F.
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
ivec2 here() { return ivec2(floor(fragTexCoord * TextureSize)); }

void main()
{
    ivec2 p = here();
    finalColor = vec4(1.0) - vec4(at(p + ivec2(0, -1)).w, at(p + ivec2(0, -1)).z, at(p + ivec2(-1, 0)).z, at(p + ivec2(1, 0)).w);
}
