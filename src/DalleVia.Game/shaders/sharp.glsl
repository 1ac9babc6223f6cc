#version 330
// Sharp bilinear: each game pixel is scaled by the largest whole factor with nearest sampling, and only
// the remaining fraction of a pixel at its edges is blended (the texture is sampled bilinearly).
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform vec2 TextureSize;
uniform vec2 OutputSize;

out vec4 finalColor;

void main()
{
    vec2 texel = fragTexCoord * TextureSize;
    vec2 scale = max(floor(OutputSize / TextureSize), vec2(1.0));
    vec2 range = 0.5 - 0.5 / scale;
    vec2 centre = fract(texel) - 0.5;
    vec2 f = (centre - clamp(centre, -range, range)) * scale + 0.5;
    finalColor = texture(texture0, (floor(texel) + f) / TextureSize) * colDiffuse * fragColor;
}
