using System;
using Microsoft.Xna.Framework ;
using BELRAVEL.Graphics ;
using BELRAVEL.Content ;

namespace BELRAVEL.Framework.Graphics
{
  //**************************************************************
  // shadow casters and skinning
  //**************************************************************
  public sealed partial class GraphicsScene
  {
    //**************************************************************
    // cascade one covers this share of each view frustum edge,
    // cascade two the rest
    //**************************************************************
    private const float CascadeSplit = 0.25f ;

    //**************************************************************
    //**************************************************************
    private void BuildCasterRenderLists( out Matrix _lightProjectionMatrixCascadeOne,
        out Matrix _lightProjectionMatrixCascadeTwo, out float _cascadedFrustumSplitDistance )
    {
      RenderedScene renderedScene = mSceneRenderer.mSceneChannel.WriteBuffer ;
      // The first light casts the shadows.
      Vector3 lightDirection = renderedScene.mDirectionalLights[0].mDirection ;
      Vector3[] corners = mViewFrustumCorners ;
      Vector3[] cascadeOne = mViewFrustumCorners_CascadeOne ;
      Vector3[] cascadeTwo = mViewFrustumCorners_CascadeTwo ;
      mViewFrustum.GetCorners( corners ) ;
      float split = CascadeSplit ;
      // Corners 0-3 lie on the near plane, 4-7 on the far plane behind them.
      for( int i=0; i<4; ++i )
      {
        Vector3 splitCorner ;
        ScaleSegment( ref corners[i], ref corners[i+4], ref split, out splitCorner ) ;
        cascadeOne[i] = corners[i] ;
        cascadeOne[i+4] = splitCorner ;
        cascadeTwo[i] = splitCorner ;
        cascadeTwo[i+4] = corners[i+4] ;
      }
      // View-space depth where cascade two takes over.
      _cascadedFrustumSplitDistance = 
        -Vector3.Transform( cascadeTwo[0], renderedScene.mCameraData.mViewMatrix ).Z ;
      BuildCascadeCasters( cascadeOne, ref lightDirection, mCasterRenderLists_CascadeOne,
          out _lightProjectionMatrixCascadeOne ) ;
      BuildCascadeCasters( cascadeTwo, ref lightDirection, mCasterRenderLists_CascadeTwo,
          out _lightProjectionMatrixCascadeTwo ) ;
    }

    //**************************************************************
    //**************************************************************
    private void BuildCascadeCasters( Vector3[] _corners, ref Vector3 _lightDirection, 
        RenderLists _casterRenderLists, out Matrix _lightViewProjection )
    {
      // An orthographic box round the sphere of the cascade's corners, seen from the light. It
      // reaches one radius further toward the light, so casters just outside the view still shade it.
      Vector3 center = Vector3.Zero ;
      for( int i=0; i<8; ++i )
      {
        center += _corners[i] ;
      }
      center /= 8.0f ;
      float radius = 0.0f ;
      for( int i=0; i<8; ++i )
      {
        radius = Math.Max( radius, Vector3.Distance( center, _corners[i] ) ) ;
      }
      Vector3 eye = center + _lightDirection * ( 2.0f * radius ) ;
      Vector3 up = ( Math.Abs( _lightDirection.Y ) > 0.99f ) ? Vector3.Forward : Vector3.Up ;
      Matrix lightView = Matrix.CreateLookAt( eye, center, up ) ;
      Matrix lightProjection = Matrix.CreateOrthographic( 2.0f * radius, 2.0f * radius, 
          0.0f, 3.0f * radius ) ;
      Matrix.Multiply( ref lightView, ref lightProjection, out _lightViewProjection ) ;
      mLightFrustum.Matrix = _lightViewProjection ;
      BuildRenderLists( mLightFrustum, _casterRenderLists, RenderOptions.CastShadow ) ;
    }

    //**************************************************************
    //**************************************************************
    private sealed partial class PushSkinningTransformsTask
    {
      //**************************************************
      // pose every flagged animation: sample its clip (or
      // blend both clips), carry the bones into model space
      // and apply the inverse bind pose
      //**************************************************
      unsafe private void PoseAnimationBones( bool* _flaggedForPoseArrayPtr )
      {
        Animation[] animationWorkArray = mAnimationsWorkPile.mObjects ;
        int workCount = mAnimationsWorkPile.Count ;
        fixed( Transform* mainPose = mMainPoseBuffer, secondaryPose = mSecondaryPoseBuffer, 
            tempPose = mTempPoseBuffer )
        {
          for( int i=mArrayStartIndex; i<workCount ; i+=2 )
          {
            Animation animation = animationWorkArray[i] ;
            if( !_flaggedForPoseArrayPtr[animation.mContainerIndex+1] )
            {
              continue ;
            }
            AnimationData animationData = animation.mAnimationData ;
            ushort[] hierarchy = animationData.mSkeletonHierarchy ;
            int boneCount = hierarchy.Length ;
            KeyframeMapData keyframeMapData = animation.mKeyframeMapData ;
            SampleClip( keyframeMapData.mMainLeftMap, keyframeMapData.mMainRightMap, 
                animation.mMainClipState, boneCount, mainPose ) ;
            Transform* localPose = mainPose ;
            if( animation.mBlendTimeLeft > 0 )
            {
              SampleClip( keyframeMapData.mSecondaryLeftMap, keyframeMapData.mSecondaryRightMap, 
                  animation.mSecondaryClipState, boneCount, secondaryPose ) ;
              // The old clip fades out as the blend time runs down.
              float weight = 1.0f - animation.mBlendTimeLeft / animation.mBlendTime ;
              BlendPoses( secondaryPose, mainPose, boneCount, ref weight, tempPose ) ;
              localPose = tempPose ;
            }
            // Parents come before their children; a bone whose parent index is not below its
            // own is a root.
            Transform[] inverseBindPose = animationData.mInverseBindPose ;
            Transform[] skinningTransforms = animation.mSkinningTransforms ;
            for( int bone=0; bone<boneCount; ++bone )
            {
              int parent = hierarchy[bone] ;
              if( parent < bone )
              {
                Transform.Combine( ref localPose[bone], ref localPose[parent], ref localPose[bone] ) ;
              }
              Transform.Combine( ref inverseBindPose[bone], ref localPose[bone], 
                  ref skinningTransforms[bone] ) ;
            }
          }
        }
      }
      //**************************************************
      // each bone lies between its left key frame (at or before
      // the clip time) and its right one (at or before the next
      // 60hz sample)
      //**************************************************
      unsafe private static void SampleClip( ushort[] _leftMap, ushort[] _rightMap,
          ClipState _clipState, int _boneCount, Transform* _outPose )
      {
        AnimationClip clip = _clipState.mClip ;
        Keyframe[] keyframes = clip.mKeyframes ;
        float time = _clipState.mDeltaTime ;
        fixed( Transform* clipTransforms = clip.mTransforms )
        {
          for( int bone=0; bone<_boneCount; ++bone )
          {
            int left = _leftMap[bone] ;
            int right = _rightMap[bone] ;
            float leftTime = keyframes[left].mTime ;
            float span = keyframes[right].mTime - leftTime ;
            // With one key on both sides the key is held.
            float weight = ( span > 0 ) ? ( time - leftTime ) / span : 0.0f ;
            BlendPoses( clipTransforms+left, clipTransforms+right, 1, ref weight, _outPose+bone ) ;
          }
        }
      }
      //**************************************************
      // hand each flagged animation's skinning matrices to
      // the renderer
      //**************************************************
      unsafe private void PushSkinningTransforms( bool* _flaggedForPoseArrayPtr )
      {
        PreAllocatedPile<Matrix[]> renderedSkinningTransforms = mRenderedScene.mSkinningTransforms ;
        Animation[] animationWorkArray = mAnimationsWorkPile.mObjects ;
        int workCount = mAnimationsWorkPile.Count ;
        for( int i=mArrayStartIndex; i<workCount ; i+=2 )
        {
          Animation animation = animationWorkArray[i] ;
          int slot = animation.mContainerIndex+1 ;
          if( _flaggedForPoseArrayPtr[slot] )
          {
            Matrix[] skinningMatrices = null ;
            // A full pile leaves this task's remaining animations in the identity pose.
            if( !renderedSkinningTransforms.ThreadSafePush( ref skinningMatrices ) )
            {
              break ;
            }
            Transform[] skinningTransforms = animation.mSkinningTransforms ;
            for( int bone=0; bone<skinningTransforms.Length; ++bone )
            {
              skinningTransforms[bone].ToMatrix( ref skinningMatrices[bone] ) ;
            }
            mPushedSkinningTransforms[slot] = skinningMatrices ;
          }
        }
      }
      //**************************************************
      // point each bone's entry at its last key frame at or
      // before _time; key frames are sorted by time and
      // mSegmentIndices[n] is the first one at or after n
      // 60hz samples, so the walk ends a sample past _time
      //**************************************************
      private static void UpdateBoneKeyframeMap( ushort[] _keyframeMap, AnimationClip _clip,
          ref float _time )
      {
        Keyframe[] keyframes = _clip.mKeyframes ;
        ushort[] segmentIndices = _clip.mSegmentIndices ;
        int segment = (int)( _time / AnimationData.FrameTimeIncrement ) + 2 ;
        int keyframeEnd = ( segment < segmentIndices.Length ) ? segmentIndices[segment] : keyframes.Length ;
        for( int i=0; i<keyframeEnd; ++i )
        {
          if( keyframes[i].mTime <= _time )
          {
            _keyframeMap[keyframes[i].mBoneIndex] = (ushort)i ;
          }
        }
      }
    }
  }
}
