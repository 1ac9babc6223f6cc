#version 330
// A handheld LCD over the finished screen: inside the game's rectangle each game pixel shows as a cell
// with a faint gap round it and red, green and blue stripes; outside it the screen is passed through.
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
    vec2 cell = (screen - GameRect.xy) / GameRect.zw * GameSize;
    if (any(lessThan(cell, vec2(0.0))) || any(greaterThanEqual(cell, GameSize)))
    {
        finalColor = colour;
        return;
    }
    vec2 pixel = GameRect.zw / GameSize;           // screen pixels a game pixel covers
    vec2 inCell = fract(cell);
    vec2 gap = smoothstep(vec2(0.0), 1.0 / pixel, inCell) * smoothstep(vec2(0.0), 1.0 / pixel, 1.0 - inCell);
    float grid = mix(1.0, 0.75 + 0.25 * gap.x * gap.y, clamp(min(pixel.x, pixel.y) / 3.0 - 0.3, 0.0, 1.0));
    int stripe = int(inCell.x * 3.0);
    vec3 mask = vec3(stripe == 0 ? 1.0 : 0.85, stripe == 1 ? 1.0 : 0.85, stripe == 2 ? 1.0 : 0.85);
    finalColor = vec4(colour.rgb * grid * mask, colour.a);
}
