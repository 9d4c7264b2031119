/*
 * Lights the scene once per directional light by drawing a full-screen quad with a shader that
 * reads the normal/gloss and shadow textures bound at construction. The constructor loads the
 * effect, binds both textures once and caches the other parameter handles in EffectParameters.
 * RenderDirectionalLights then picks a technique and sets the camera values once per call. For
 * each light it sets colours and direction, applies the pass and draws.
 */
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework.Graphics;


namespace BELRAVEL.Graphics
{
  internal sealed class DirectionalLightRenderer
  {
    /// <summary>
    /// Looks up each parameter handle by name once, so the per-light loop does no string lookups.
    /// The field mColor binds to the shader name "mLightColor".
    /// </summary>
    private class EffectParameters
    {
      public readonly EffectParameter mInverseViewProjection;
      public readonly EffectParameter mColor;
      public readonly EffectParameter mAmbientColor;
      public readonly EffectParameter mLightDirection;
      public readonly EffectParameter mLayerValue;
      public readonly EffectParameter mCameraPosition;

      public EffectParameters(EffectParameterCollection _parameters)
      {
        mInverseViewProjection = _parameters["mInverseViewProjection"];
        mColor = _parameters["mLightColor"];
        mAmbientColor = _parameters["mAmbientColor"];
        mLightDirection = _parameters["mLightDirection"];
        mLayerValue = _parameters["mLayerValue"];
        mCameraPosition = _parameters["mCameraPosition"];
      }
    }



    private readonly QuadRenderer mQuadRenderer;

    private readonly Effect mDirLightEffect;
    private readonly EffectParameters mEffectParameters;



    public DirectionalLightRenderer(Texture2D _normalGlossMap, Texture2D _shadowMap,
      QuadRenderer _quadRenderer, AssetManager _assetManager)
    {
      mQuadRenderer = _quadRenderer;

      mDirLightEffect = _assetManager.Load<Effect>(
        @"BELRAVEL.Graphics.Content\Effects\Core\DirectionalLight", AssetSession.ShaderModel3);

      EffectParameterCollection p = mDirLightEffect.Parameters;
      // The two textures are bound only here, so they stay fixed for this renderer's lifetime;
      // using a different texture object needs a new renderer.
      p[@"mNormalGloss"].SetValue(_normalGlossMap);
      p[@"mShadow"].SetValue(_shadowMap);

      mEffectParameters = new EffectParameters(p);
    }



    public void RenderDirectionalLights(ref CameraRenderData _cameraData,
      PreAllocatedPile<RenderedDirectionalLight> _lights, bool _useShadowMap)
    {
      Effect lightEffect = mDirLightEffect;

      EffectParameters p = mEffectParameters;

      // The technique depends only on _useShadowMap; SceneRenderer passes true when the scene has
      // at least one shadow caster.
      if (_useShadowMap) { lightEffect.CurrentTechnique = lightEffect.Techniques["ShadowMap"]; }
      else { lightEffect.CurrentTechnique = lightEffect.Techniques["NoShadowMap"]; }

      // Camera and layer values are the same for every light, so they are set once, outside the
      // loop.
      p.mInverseViewProjection.SetValue(_cameraData.mInverseViewProjectionMatrix);
      p.mLayerValue.SetValue(Singleton<SceneRendererManager>.GetInstance().mLayerValue);
      p.mCameraPosition.SetValue(_cameraData.mPosition);

      EffectPass pass = lightEffect.CurrentTechnique.Passes[0];

      for (int len = _lights.Count, i = 0; i < len; i++)
      {
        RenderedDirectionalLight light = _lights[i];

        p.mColor.SetValue(light.mColor);
        p.mAmbientColor.SetValue(light.mAmbientColor);
        p.mLightDirection.SetValue(light.mDirection);

        // Apply runs after the per-light values are set so they reach the device before the quad
        // is drawn; each light costs one full-screen draw.
        pass.Apply();

        mQuadRenderer.RenderFullScreen();
      }
    }
  }
}
