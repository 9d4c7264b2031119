using System;
using System.Collections.Generic;
using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// One XNB file: readers are listed as they are first used, the body holds the primary object
	/// followed by mSharedCount shared objects.
	/// </summary>
	sealed class Xnb
	{
		public const string Pre = "Microsoft.Xna.Framework.Content.";
		public const string Str = Pre + "StringReader", Single = Pre + "SingleReader", UInt16 = Pre + "UInt16Reader",
			Bool = Pre + "BooleanReader", Vec2 = Pre + "Vector2Reader", Vec3 = Pre + "Vector3Reader",
			Vec4 = Pre + "Vector4Reader", Quat = Pre + "QuaternionReader";
		public const string StrT = "System.String, mscorlib", UInt16T = "System.UInt16, mscorlib",
			Vec2T = "Microsoft.Xna.Framework.Vector2, Microsoft.Xna.Framework";

		readonly List<string> mReaders = new List<string>();
		public readonly BinaryWriter W = new BinaryWriter(new MemoryStream());
		public int mSharedCount;

		public static string Arr(string _type) { return Pre + "ArrayReader`1[[" + _type + "]]"; }
		public static string Own(string _name) { return _name + ", BELRAVEL"; }

		/// <summary>Lists a reader without writing its index (value-type elements read raw).</summary>
		public int Declare(string _reader)
		{
			int i = mReaders.IndexOf(_reader);
			if (i < 0) { mReaders.Add(_reader); i = mReaders.Count - 1; }
			return i + 1;
		}

		/// <summary>Starts an object read by _reader: its 7-bit reader index.</summary>
		public BinaryWriter Obj(string _reader) { W.Write7BitEncodedInt(Declare(_reader)); return W; }

		public void Null() { W.Write7BitEncodedInt(0); }

		/// <summary>An array whose elements are value types: reader of the array, reader of the element, count.</summary>
		public BinaryWriter ValueArray(string _elementType, string _elementReader, int _count)
		{
			Obj(Arr(_elementType)).Write((uint)_count);
			Declare(_elementReader);
			return W;
		}

		public void Strings(IList<string> _strings)
		{
			Obj(Arr(StrT)).Write((uint)_strings.Count);
			foreach (string s in _strings) { Obj(Str).Write(s); }
		}

		public void Floats(params float[] _values) { foreach (float f in _values) { W.Write(f); } }

		public void Save(string _path)
		{
			var head = new BinaryWriter(new MemoryStream());
			head.Write7BitEncodedInt(mReaders.Count);
			foreach (string r in mReaders) { head.Write(r); head.Write(0); }
			head.Write7BitEncodedInt(mSharedCount);
			byte[] a = ((MemoryStream)head.BaseStream).ToArray(), b = ((MemoryStream)W.BaseStream).ToArray();
			var f = new BinaryWriter(new MemoryStream());
			f.Write(new byte[] { (byte)'X', (byte)'N', (byte)'B', (byte)'d', 5, 0 });
			f.Write(10 + a.Length + b.Length);
			f.Write(a);
			f.Write(b);
			WriteFile(_path, ((MemoryStream)f.BaseStream).ToArray());
		}

		/// <summary>
		/// Writes _bytes unless the file already holds them (then only its time is renewed), so a
		/// running game that has the file open does not stop the build.
		/// </summary>
		public static void WriteFile(string _path, byte[] _bytes)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			if (File.Exists(_path) && File.ReadAllBytes(_path).AsSpan().SequenceEqual(_bytes)) { File.SetLastWriteTimeUtc(_path, DateTime.UtcNow); }
			else { File.WriteAllBytes(_path, _bytes); }
		}

		/// <summary>Asset URL with '\' to a file path under _root.</summary>
		public static string PathOf(string _root, string _url, string _ext = ".xnb")
		{
			return Path.Combine(_root, Path.Combine(_url.Split('\\'))) + _ext;
		}
	}
}
