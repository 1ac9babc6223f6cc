// STAND-IN for the libretro "xbrz-freescale" shader, which cannot be had here: a small edge-directed
// upscale of its own, at any output scale. PostProcessor puts "#version 330" and "#define FRAGMENT"
// before it. Each output point looks at the quarter of its game pixel it falls in: where the two
// neighbours on that side match each other but not the pixel, and the diagonal one does not close a
// square of the pixel's colour, the corner beyond the diagonal takes their colour, so stairs of
// pixels become slopes and corners round off. The cut is smoothed over one output pixel.
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 TextureSize;
uniform vec2 OutputSize;

out vec4 finalColor;

vec4 at(ivec2 p) { return texelFetch(texture0, clamp(p, ivec2(0), ivec2(TextureSize) - 1), 0); }
bool same(vec4 a, vec4 b) { return dot(abs(a.rgb - b.rgb), vec3(0.299, 0.587, 0.114)) < 0.08; }

void main()
{
    vec2 pos = fragTexCoord * TextureSize;
    ivec2 p = ivec2(floor(pos));
    vec2 f = fract(pos) - 0.5;
    ivec2 side = ivec2(f.x < 0.0 ? -1 : 1, f.y < 0.0 ? -1 : 1);
    vec4 e = at(p), h = at(p + ivec2(side.x, 0)), v = at(p + ivec2(0, side.y)), d = at(p + side);
    vec4 colour = e;
    if (same(h, v) && !same(e, h) && !same(e, d))
    {
        float beyond = abs(f.x) + abs(f.y) - 0.5;                   // past the corner's diagonal
        float aa = max(TextureSize.x / OutputSize.x, TextureSize.y / OutputSize.y);
        colour = mix(e, mix(h, v, 0.5), smoothstep(-aa, aa, beyond));
    }
    finalColor = colour;
}
