/*
 * Grades the camera image and adds bloom in OnRenderImage. Shader pass 0 writes source into the
 * first half-size texture. Each further level is downsampled from the previous one, and every
 * level is blurred with pass 1. Pass 2 folds levels back up from the smallest, and pass 3
 * composites source with the result, bound as _BloomTex. If the shader is missing or unsupported,
 * frames are copied through unchanged and the shader lookup is never retried.
 */
using UnityEngine;

namespace Jalrotec
{
    /// Cinematic colour grading and subtle anamorphic bloom for the world camera.
    [RequireComponent(typeof(Camera))]
    public class ScreenGrade : MonoBehaviour
    {
        public float Threshold=1.16f,Knee=.5f,Intensity=.55f,Exposure=1.46f;
        public float Contrast=1.03f,Saturation=1.03f,Vignette=.28f,VignetteRadius=.56f;
        public Color ShadowTint=new Color(.9f,.96f,1.13f),HighlightTint=new Color(1.07f,1.01f,.93f);
        public float ShadowStrength=.5f,HighlightStrength=.4f,Spread=1.25f;
        Material mat;bool unavailable;RenderTextureDescriptor descriptor;
        /// <summary>
        /// The material is rebuilt lazily on the next render after re-enable.
        /// </summary>
        void OnDisable(){if(mat){DestroyImmediate(mat);mat=null;}}
        void OnRenderImage(RenderTexture source,RenderTexture destination)
        {
            if(!unavailable&&!mat){var shader=Shader.Find("Jalrotec/ScreenGrade");if(shader&&shader.isSupported)mat=new Material(shader){hideFlags=HideFlags.HideAndDontSave};else unavailable=true;}
            if(unavailable||!mat){Graphics.Blit(source,destination);return;}
            // Knee is kept above zero before it reaches the shader.
            mat.SetVector("_Bloom",new Vector4(Threshold,Mathf.Max(Knee,.001f),Intensity,Exposure));
            mat.SetVector("_Look",new Vector4(Contrast,Saturation,Vignette,VignetteRadius));
            mat.SetVector("_ShadowTint",new Vector4(ShadowTint.r,ShadowTint.g,ShadowTint.b,ShadowStrength));
            mat.SetVector("_LightTint",new Vector4(HighlightTint.r,HighlightTint.g,HighlightTint.b,HighlightStrength));
            // Kept in a field so Blur can reuse the same format and only change the size.
            descriptor=source.descriptor;descriptor.depthBufferBits=0;descriptor.msaaSamples=1;descriptor.useMipMap=false;
            // A 1080-pixel source gives floor(log2(135)) = 7, which is clamped to 5 levels. A
            // 32-pixel source gives 2, and anything at or below 16 pixels gives 1.
            int levels=Mathf.Clamp(Mathf.FloorToInt(Mathf.Log(Mathf.Max(source.height,16)/8f,2)),1,5);
            RenderTexture[] bloom=new RenderTexture[levels];int width=source.width,height=source.height;
            for(int i=0;i<levels;i++){width=Mathf.Max(1,width/2);height=Mathf.Max(1,height/2);descriptor.width=width;descriptor.height=height;
                bloom[i]=RenderTexture.GetTemporary(descriptor);bloom[i].filterMode=FilterMode.Bilinear;}
            try
            {
                Graphics.Blit(source,bloom[0],mat,0);Blur(bloom[0]);
                for(int i=1;i<levels;i++){Graphics.Blit(bloom[i-1],bloom[i]);Blur(bloom[i]);}
                // Each smaller level is blended into the next larger one, ending in bloom[0].
                for(int i=levels-1;i>0;i--)Graphics.Blit(bloom[i],bloom[i-1],mat,2);
                mat.SetTexture("_BloomTex",bloom[0]);Graphics.Blit(source,destination,mat,3);
            }
            finally{for(int i=0;i<levels;i++)if(bloom[i])RenderTexture.ReleaseTemporary(bloom[i]);}
        }
        /// <summary>
        /// Separable blur: horizontal into a scratch texture, then vertical back into the target,
        /// with the step being Spread texels of the target size.
        /// </summary>
        void Blur(RenderTexture target)
        {
            descriptor.width=target.width;descriptor.height=target.height;
            var scratch=RenderTexture.GetTemporary(descriptor);scratch.filterMode=FilterMode.Bilinear;
            try
            {
                mat.SetVector("_BlurStep",new Vector4(Spread/target.width,0,0,0));Graphics.Blit(target,scratch,mat,1);
                mat.SetVector("_BlurStep",new Vector4(0,Spread/target.height,0,0));Graphics.Blit(scratch,target,mat,1);
            }
            finally{RenderTexture.ReleaseTemporary(scratch);}
        }
    }
}
