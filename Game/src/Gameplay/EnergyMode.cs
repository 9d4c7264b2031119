/*
 * The two energy modes, stored in a byte: Red is 0 and Blue is 1.
 */
namespace Game.Gameplay
{
    internal enum EnergyMode : byte
    {
        Red,
        Blue,
    }
}
