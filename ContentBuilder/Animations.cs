using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// AnimationData XNBs (AnimationDataReader) and the SpriteAnimationData XNB
	/// (SpriteSheetAnimationDataReader). One animation holding every clip name serves every URL.
	/// </summary>
	static class Animations
	{
		/// <summary>PlayerAnimations order 0..18 first (indices are used), then names looked up by string.</summary>
		static readonly string[] sClips =
		{
			"Idle", "IdleToRunStartLeft", "IdleToRunStartRight", "RunStart", "Run", "RunToFallLeft", "RunToFallRight",
			"RunToIdleLeft", "RunToIdleRight", "RunStartToFallLeft", "RunStartToFallRight", "Fall", "Jump", "JumpToFall",
			"Dash", "DashToFall", "Absorb", "HeadScratch", "Celebrate",
			"JumpStart", "JumpFalling", "Revive", "Walk", "Flee", "Attack", "HandStomp", "Shoot", "ShootUp", "Drop", "Raise",
			"Shake", "Float", "SmallFloat", "Smash",
		};

		static readonly string[] sUrls = { "Animations\\Universal", "Animations\\Life", "Animations\\RockSmash" };

		/// <summary>Sprite clip names (CONTENT.md 7).</summary>
		static readonly string[] sSprites =
		{
			"Cloud", "Smash", "FlashCircleRed", "SparkRed", "FlashCircleBlue", "SparkBlue", "FlashCircleWhite", "SparkWhite",
			"FlashCircleBlack", "SparkBlack", "SparkleYellow", "SparkleWhite", "ExplosionWhite", "ExplosionRed", "ExplosionBlue",
		};

		const string TransformT = "BELRAVEL.Transform, BELRAVEL", Transform = "BELRAVEL.Content.TransformReader";

		public static void Write(string _gameContent)
		{
			var x = new Xnb();
			x.Obj(Xnb.Own("BELRAVEL.Content.AnimationDataReader"));
			x.Strings(sClips);
			x.Obj(Xnb.Arr(Xnb.Own("BELRAVEL.Content.AnimationClip"))).Write((uint)sClips.Length);
			foreach (string c in sClips)
			{
				// 1000 ms; 2 bones (bone 1 a child of bone 0) each rise 0.1 at mid-clip and return.
				// Key frames are sorted by time; segment index n is the first key frame at or after
				// n 60 Hz samples (n * 16.666666 ms).
				x.Obj(Xnb.Own("BELRAVEL.Content.AnimationClipReader"));
				x.Obj(Xnb.Single).Write(1000f);
				x.ValueArray(Xnb.UInt16T, Xnb.UInt16, 61);
				for (int n = 0; n <= 60; n++) { float t = n * 16.666666f; x.W.Write((ushort)(t <= 0 ? 0 : t <= 500 ? 2 : 4)); }
				x.ValueArray(Xnb.Own("BELRAVEL.Content.Keyframe"), Xnb.Own("BELRAVEL.Content.KeyframeReader"), 6);
				for (int k = 0; k < 6; k++) { x.Obj(Xnb.Single).Write(k / 2 * 500f); x.Obj(Xnb.UInt16).Write((ushort)(k % 2)); }
				x.ValueArray(TransformT, Xnb.Own(Transform), 6);
				for (int k = 0; k < 6; k++) { Pose(x, k / 2 == 1 ? 0.1f : 0); }
			}
			x.ValueArray(TransformT, Xnb.Own(Transform), 2); Pose(x, 0); Pose(x, 0);
			x.ValueArray(TransformT, Xnb.Own(Transform), 2); Pose(x, 0); Pose(x, 0);
			x.ValueArray(Xnb.UInt16T, Xnb.UInt16, 2).Write((ushort)0); x.W.Write((ushort)0);
			foreach (string url in sUrls) { x.Save(Xnb.PathOf(_gameContent, url)); }

			// Sprites: one 1x1 sheet sample; each clip fades its colour out and doubles in 400 ms.
			var s = new Xnb();
			s.Obj(Xnb.Own("BELRAVEL.Content.SpriteSheetAnimationDataReader"));
			s.Obj(Xnb.Pre + "DictionaryReader`2[[" + Xnb.StrT + "],[" + Xnb.Own("BELRAVEL.Content.SpriteAnimationClip") + "]]").Write(sSprites.Length);
			foreach (string name in sSprites)
			{
				s.Obj(Xnb.Str).Write(name);
				s.Obj(Xnb.Own("BELRAVEL.Content.SpriteSheetAnimationReader"));
				s.ValueArray(Xnb.Own("BELRAVEL.Content.SpriteAnimationFrame"), Xnb.Own("BELRAVEL.Content.SpriteAnimationFrameReader"), 2);
				float r = name.Contains("Red") || name.Contains("Yellow") ? 1 : 0.2f, g = name.Contains("Yellow") ? 1 : 0.2f, b = name.Contains("Blue") ? 1 : 0.2f;
				if (name.Contains("White") || name == "Cloud" || name == "Smash") { r = g = b = 1; }
				for (int f = 0; f < 2; f++)
				{
					s.Obj(Xnb.UInt16).Write((ushort)0); s.Obj(Xnb.Single).Write(f * 400f);
					s.Obj(Xnb.Vec2); s.Floats(0, 0); s.Obj(Xnb.Vec4); s.Floats(r, g, b, 1 - f);
					s.Obj(Xnb.Single).Write(1f + f); s.Obj(Xnb.Single).Write(0f);
				}
				s.Obj(Xnb.Single).Write(400f);
			}
			s.ValueArray(Xnb.Own("BELRAVEL.Content.SpriteSheetSample"), Xnb.Own("BELRAVEL.Content.SpriteSheetSampleReader"), 1);
			s.Obj(Xnb.Vec2); s.Floats(0, 0); s.Obj(Xnb.Vec2); s.Floats(1, 1);
			s.Save(Xnb.PathOf(_gameContent, "SpriteAnimations\\SpriteEffects"));
		}

		/// <summary>A Transform as TransformReader reads it: scale, orientation, translation.</summary>
		static void Pose(Xnb _x, float _y)
		{
			_x.Obj(Xnb.Single).Write(1f);
			_x.Obj(Xnb.Quat); _x.Floats(0, 0, 0, 1);
			_x.Obj(Xnb.Vec3); _x.Floats(0, _y, 0);
		}
	}
}
