// Blank placeholder: the project's own shader program is not in the repository. It names the shader
// and declares the properties the game sets and reads back; it draws nothing.
Shader "Jalrotec/AnimeCharacter"
{
    Properties
    {
        _Color ("Color", Color) = (1, 1, 1, 1)
        _MainTex ("Albedo", 2D) = "white" {}
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass { }
    }
}
