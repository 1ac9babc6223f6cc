// STAND-IN for pass 0 of the libretro ScaleFX shader chain, which cannot be had here: together the five
// passes scale the picture 3x by the Scale3x (AdvMAME3x) rule, each doing one step of it, as
// PostProcessor.Prepare chains them. PostProcessor puts "#version 330" and "#define FRAGMENT" before it.
// Two flags share a channel as (a + 2b) / 3, so they survive 8-bit targets too.
// Step: whether the pixel differs from its right, lower, lower-right and lower-left neighbours.
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
ivec2 here() { return ivec2(floor(fragTexCoord * TextureSize)); }

float differs(vec4 a, vec4 b) { return dot(abs(a.rgb - b.rgb), vec3(0.299, 0.587, 0.114)) < 0.04 ? 0.0 : 1.0; }

void main()
{
    ivec2 p = here();
    vec4 e = at(p);
    finalColor = vec4(differs(e, at(p + ivec2(1, 0))), differs(e, at(p + ivec2(0, 1))),
                      differs(e, at(p + ivec2(1, 1))), differs(e, at(p + ivec2(-1, 1))));
}
