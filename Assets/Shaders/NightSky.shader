// Blank placeholder: the project's own shader program is not in the repository. It names the shader
// and declares the properties the game sets and reads back; it draws nothing.
Shader "Jalrotec/NightSky"
{
    Properties
    {
        _Zenith ("Zenith", Color) = (0, 0, 0, 1)
        _Horizon ("Horizon", Color) = (0, 0, 0, 1)
        _Glow ("Glow", Color) = (0, 0, 0, 1)
        _Cloud ("Cloud", Color) = (0, 0, 0, 1)
        _Ground ("Ground", Color) = (0, 0, 0, 1)
        _Stars ("Stars", Range(0, 1)) = 1
    }
    SubShader
    {
        Tags { "Queue"="Background" "RenderType"="Background" "PreviewType"="Skybox" }
        Pass { }
    }
}
