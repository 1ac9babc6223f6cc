#version 330
// The vertex stage of every display filter, in raylib's attribute names. TEXSCALE is replaced when the
// shader is built: 1.0, or 1.0001 for the passes that sample texel centres exactly.
in vec3 vertexPosition;
in vec2 vertexTexCoord;
in vec4 vertexColor;

uniform mat4 mvp;

out vec2 fragTexCoord;
out vec4 fragColor;

void main()
{
    fragTexCoord = vertexTexCoord * TEXSCALE;
    fragColor = vertexColor;
    gl_Position = mvp * vec4(vertexPosition, 1.0);
}
