using System;
using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// Writes the placeholder content the game loads into the folder given as the argument
	/// (Game.Content/... and BELRAVEL.Graphics.Content/...).
	/// </summary>
	static class Program
	{
		static int Main(string[] _args)
		{
			string outDir = Path.GetFullPath(_args.Length > 0 ? _args[0] : ".");
			string game = Path.Combine(outDir, "Game.Content");
			Models.Write(game);
			Animations.Write(game);
			Effects.Write(outDir);
			Audio.Write(game);
			Xnb t = new Xnb();
			t.Obj(Xnb.Pre + "Texture2DReader").Write(0);
			t.W.Write(1); t.W.Write(1); t.W.Write(1); t.W.Write(4); t.W.Write(0xFFFFFFFFu);
			t.Save(Xnb.PathOf(game, "Textures\\White"));
			Console.WriteLine("ContentBuilder: content written to " + outDir);
			return 0;
		}
	}
}
