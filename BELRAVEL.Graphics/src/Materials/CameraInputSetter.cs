/*
 * Copies one field of CameraRenderData into one shader parameter, and each subclass picks the
 * field. UniqueEffect builds an array of these only for the camera parameters its effect declares,
 * then calls SetValue on each of them once per frame.
 */
using System.Xml.Serialization;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework.Graphics;


namespace BELRAVEL.Graphics.Materials
{
  internal abstract class CameraInputSetter
  {
    /// <summary>
    /// Handle of the shader parameter that SetValue writes; it is fixed at construction.
    /// </summary>
    protected readonly EffectParameter mParameter;



    public CameraInputSetter(EffectParameter _parameter) { mParameter = _parameter; }



    /// <summary>
    /// Writes a single value and keeps no state, so calling it again with the same data gives the
    /// same result.
    /// </summary>
    public abstract void SetValue(ref CameraRenderData _cameraData);
  }



  internal sealed class CameraPositionSetter : CameraInputSetter
  {
    public CameraPositionSetter(EffectParameter _parameter) : base(_parameter) { }



    public override void SetValue(ref CameraRenderData _cameraData)
    { mParameter.SetValue(_cameraData.mPosition); }
  }



  internal sealed class FarClipZSetter : CameraInputSetter
  {
    public FarClipZSetter(EffectParameter _parameter) : base(_parameter) { }



    public override void SetValue(ref CameraRenderData _cameraData)
    { mParameter.SetValue(_cameraData.mFarClipZ); }
  }



  internal sealed class InverseFarClipZSetter : CameraInputSetter
  {
    public InverseFarClipZSetter(EffectParameter _parameter) : base(_parameter) { }



    public override void SetValue(ref CameraRenderData _cameraData)
    { mParameter.SetValue(_cameraData.mInverseFarClipZ); }
  }



  internal sealed class ViewMatrixSetter : CameraInputSetter
  {
    public ViewMatrixSetter(EffectParameter _parameter) : base(_parameter) { }



    public override void SetValue(ref CameraRenderData _cameraData)
    { mParameter.SetValue(_cameraData.mViewMatrix); }
  }
}
