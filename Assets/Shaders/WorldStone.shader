// Blank placeholder: the project's own shader program is not in the repository. It names the shader
// and declares the properties the game sets and reads back; it draws nothing.
Shader "Jalrotec/WorldStone"
{
    Properties
    {
        _Color ("Color", Color) = (1, 1, 1, 1)
        _MainTex ("Albedo", 2D) = "white" {}
        _Glossiness ("Smoothness", Range(0, 1)) = 0.1
        _EmissionColor ("Emission", Color) = (0, 0, 0, 1)
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass { }
    }
}
