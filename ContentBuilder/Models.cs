using System;
using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// BELRAVELModel XNBs (BELRAVELModelReader: Model, part names, bounding sphere, collision polygon,
	/// skinned flag). Each model is a box of size X x Y x Z (Z 0 gives a quad) cut into one
	/// horizontal slab per mesh part; the polygon is the box outline in XY.
	/// </summary>
	static class Models
	{
		/// <summary>Name under Game.Content\Models\, parts in order, polygon or not, size X, Y, Z.</summary>
		static readonly (string mUrl, string mParts, bool mPoly, float mX, float mY, float mZ)[] sModels =
		{
			("Aiden_Shield", "ABShield", true, 2.4f, 2.4f, 2.4f),
			("Sphere", "Sphere", false, 1f, 1f, 1f),
			("UnitFace", "UnitFace", false, 1f, 1f, 0f),
			("Torpedo", "Sphere,PointLight", true, 0.6f, 0.6f, 0.6f),
			("RockSmash", "Rock", false, 1f, 1f, 1f),
			("Aiden_Head", "Head,Glow", true, 0.8f, 0.8f, 0.8f),
			("Aiden_Parts", "Parts", false, 0.8f, 0.8f, 0.8f),
			("Box", "Material,Glow,FlagMat", true, 1f, 0.25f, 0.5f),
			("Aiden", "Aiden,Glow", true, 0.8f, 1.8f, 0.6f),
			("Enemy", "Herby,Troy,Glow", true, 1f, 1.2f, 0.6f),
			("Terminal", "Equip2,Button,Material", true, 1f, 1f, 1f),
			("Trinket", "Neutron,Sphere", true, 0.8f, 0.8f, 0.8f),
			("Sign", "icon,PressSTart", false, 2f, 0.5f, 0f),
		};

		public static void Write(string _gameContent)
		{
			foreach (var m in sModels)
			{
				Write(Xnb.PathOf(_gameContent, "Models\\" + m.mUrl), m.mParts.Split(','), m.mPoly, m.mX / 2, m.mY / 2, m.mZ / 2);
			}
		}

		static void Write(string _path, string[] _parts, bool _poly, float _hx, float _hy, float _hz)
		{
			int n = _parts.Length;
			float radius = (float)Math.Sqrt(_hx * _hx + _hy * _hy + _hz * _hz);
			var x = new Xnb();
			x.Obj(Xnb.Own("BELRAVEL.Content.BELRAVELModelReader"));
			BinaryWriter w = x.Obj(Xnb.Pre + "ModelReader");
			// One bone (no name, identity), no parent, no children.
			w.Write(1u); x.Null(); x.Floats(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
			w.Write((byte)0); w.Write(0u);
			// One mesh on bone 1 with n parts; part i draws box i from shared buffers 1 and 2.
			w.Write(1); x.Null(); w.Write((byte)1); x.Floats(0, 0, 0, radius); x.Null();
			w.Write(n);
			for (int i = 0; i < n; i++)
			{
				w.Write(8 * i); w.Write(8); w.Write(36 * i); w.Write(12); x.Null();
				w.Write7BitEncodedInt(1); w.Write7BitEncodedInt(2); w.Write7BitEncodedInt(0);
			}
			w.Write((byte)1); x.Null();
			x.Strings(_parts);
			x.Obj(Xnb.Pre + "BoundingSphereReader"); x.Floats(0, 0, 0, radius);
			x.ValueArray(Xnb.Vec2T, Xnb.Vec2, _poly ? 4 : 0);
			if (_poly) { x.Floats(-_hx, -_hy, _hx, -_hy, _hx, _hy, -_hx, _hy); }
			x.Obj(Xnb.Bool).Write(false);
			// Shared 1: Position-only vertex buffer, 8 corners per slab.
			x.mSharedCount = 2;
			x.Obj(Xnb.Pre + "VertexBufferReader").Write(12);
			x.Declare(Xnb.Pre + "VertexDeclarationReader");
			w.Write(1); w.Write(0); w.Write(2); w.Write(0); w.Write(0);
			w.Write((uint)(8 * n));
			for (int i = 0; i < n; i++)
			{
				float y0 = -_hy + 2 * _hy * i / n, y1 = -_hy + 2 * _hy * (i + 1) / n;
				for (int v = 0; v < 8; v++) { x.Floats((v & 1) != 0 ? _hx : -_hx, (v & 2) != 0 ? y1 : y0, (v & 4) != 0 ? _hz : -_hz); }
			}
			// Shared 2: 16-bit indices, 12 clockwise (XNA front-facing) triangles per slab.
			x.Obj(Xnb.Pre + "IndexBufferReader").Write(true);
			w.Write(72 * n);
			for (int i = 0; i < n; i++)
			{
				for (int a = 0; a < 3; a++)
				{
					for (int s = -1; s <= 1; s += 2)
					{
						int u = 1 << ((a + 1) % 3), v = 1 << ((a + 2) % 3), c = s > 0 ? 1 << a : 0;
						if (s < 0) { (u, v) = (v, u); }
						int c0 = c, c1 = c | u, c2 = c | u | v, c3 = c | v;
						foreach (int k in new[] { c0, c2, c1, c0, c3, c2 }) { w.Write((ushort)k); }
					}
				}
			}
			x.Save(_path);
		}
	}
}
