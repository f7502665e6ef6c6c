// Blank placeholder: the project's own shader program is not in the repository. It names the shader
// and declares the properties the game sets and reads back; it draws nothing.
Shader "Jalrotec/ScreenGrade"
{
    Properties
    {
        _MainTex ("Source", 2D) = "white" {}
        _Bloom ("Bloom", Vector) = (1, 0.5, 0.5, 1)
        _Look ("Look", Vector) = (1, 1, 0, 0.5)
        _ShadowTint ("Shadow tint", Vector) = (1, 1, 1, 0)
        _LightTint ("Light tint", Vector) = (1, 1, 1, 0)
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass { }
    }
}
