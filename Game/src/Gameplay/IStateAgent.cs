/*
 * Contract for an object that advances a class-typed state object by a frame delta passed by
 * reference.
 */
namespace Game.Gameplay
{
    internal interface IStateAgent<T> where T : class
    {
        void Update(T _stateObject, ref float _deltaTime);
    }
}
