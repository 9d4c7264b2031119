/*
 * Terminal prop data: a byte level index and an active flag.
 */
namespace Game.Gameplay.Props
{
    internal struct TerminalState
    {
        public byte mLevelIndex;
        public bool mIsTerminalActive;
    }
}
