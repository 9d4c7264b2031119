using BELRAVEL.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework
{
    //! Callback to create game update.
    public delegate GameUpdate CreateGameUpdateCallback(
        BELRAVELGame _game,
        GraphicsDevice _graphicsDevice,
        ThreadWorker _threadCoworker,
        string[] _arguments);
}
