/*
 * Flag prop data holding two float patrol targets, with no behaviour.
 */
namespace Game.Gameplay.Props
{
    internal struct FlagState
    {
        public float mPatrolTargetA;
        public float mPatrolTargetB;
    }
}
