namespace BELRAVEL.Framework.Worlds
{
    //! Callback to signal creation of animation data.
    public delegate void AnimationDataCreatedCallback(AnimationDataDefinition _definition);
}
