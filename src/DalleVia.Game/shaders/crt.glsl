#version 330
// A CRT over the finished screen: inside the game's rectangle, scanlines through each row of game
// pixels, an aperture mask across the screen's columns and a soft vignette; outside it the screen
// is passed through.
in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform vec2 Resolution;
uniform vec4 GameRect;
uniform vec2 GameSize;

out vec4 finalColor;

void main()
{
    vec4 colour = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    vec2 screen = vec2(gl_FragCoord.x, Resolution.y - gl_FragCoord.y);
    vec2 uv = (screen - GameRect.xy) / GameRect.zw;
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThanEqual(uv, vec2(1.0))))
    {
        finalColor = colour;
        return;
    }
    float row = fract(uv.y * GameSize.y);
    float scanline = 0.65 + 0.35 * sin(row * 3.14159265);
    int column = int(mod(gl_FragCoord.x, 3.0));
    vec3 mask = vec3(column == 0 ? 1.0 : 0.8, column == 1 ? 1.0 : 0.8, column == 2 ? 1.0 : 0.8);
    vec2 edge = uv * (1.0 - uv);
    float vignette = clamp(pow(edge.x * edge.y * 16.0, 0.15), 0.0, 1.0);
    finalColor = vec4(colour.rgb * scanline * mask * vignette * 1.15, colour.a);
}
