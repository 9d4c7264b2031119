/*
 * Copies camera values from a CameraRenderData into effect parameters: the projection matrix, the
 * view-projection matrix and the cascaded frustum split distance. Each class writes exactly one
 * field.
 */
using Microsoft.Xna.Framework.Graphics;



namespace BELRAVEL.Graphics.Materials
{
    internal sealed class ProjectionMatrixSetter : CameraInputSetter
    {
        public ProjectionMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {
          
        }



        /// <summary>
        /// The camera data comes in by ref, so the setter reads the caller's variable directly.
        /// </summary>
        public override void SetValue(ref CameraRenderData _cameraData)
        {
            mParameter.SetValue(_cameraData.mProjectionMatrix);
        }
    }



    internal sealed class ViewProjectionMatrixSetter : CameraInputSetter
    {
        public ViewProjectionMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {
          
        }



        public override void SetValue(ref CameraRenderData _cameraData)
        {
            mParameter.SetValue(_cameraData.mViewProjectionMatrix);
        }
    }



    internal sealed class CascadedFrustumSplitDistanceSetter : CameraInputSetter
    {
        public CascadedFrustumSplitDistanceSetter(EffectParameter _parameter) : base(_parameter)
        {
         
        }



        public override void SetValue(ref CameraRenderData _cameraData)
        {
            mParameter.SetValue(_cameraData.mCascadedFrustumSplitDistance);
        }
    }
}
