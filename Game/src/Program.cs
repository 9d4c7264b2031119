using BELRAVEL.Framework;

namespace Game
{
    internal static class Program
    {
        private static void Main(string[] _arguments)
        {
            using (var game = new BELRAVELGame(MainState.CreateInstance, BELRAVELSettings.ReadSettings(), GetContentRoot(), _arguments))
            {
                game.Run();
            }
        }

        private static string GetContentRoot()
        {
            // An empty root makes content paths such as "Game.Content\..." resolve relative to the
            // application's directory.
            return string.Empty;
        }
    }
}
