/*
 * Builds one MGFX effect blob per table entry and wraps it in an XNB whose body is the blob's
 * length followed by its bytes. Mgfx reads a parameter string and a technique string and collects
 * each distinct shader stage once. It then writes constant buffers, shaders with their GLSL from
 * sGlsl, parameters through Parameter, and techniques, in that order. Indices written in the later
 * sections point back into the shader and parameter lists built at the start.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ContentBuilder
{
	/// <summary>
	/// Effect XNBs (EffectReader: size + MGFX v10 with GLSL). Each effect lists its parameters
	/// ("name:kind", kinds t texture, f/f2/f3/f4 floats, m float4x4, m20 float4x4[20], f2x7, fx7) and its
	/// techniques ("Name=vertex/pixel"): vertex "quad" (full-screen VertexPositionTexture) or
	/// "model:P" (position times matrix P); pixel "tex:P" (samples texture P), "col:P" (float4 P),
	/// "rgb:P" (float3 P, alpha 1), "zero" (transparent black) or "depth".
	/// </summary>
	static class Effects
	{
		/// <summary>
		/// The URL doubles as the output path, because PathOf splits it on each backslash into
		/// folders.
		/// </summary>
		const string Core = "BELRAVEL.Graphics.Content\\Effects\\Core\\";

		/// <summary>
		/// Parameter order in mParams fixes each parameter's index, and the index is what constant
		/// buffers and samplers refer to.
		/// </summary>
		static readonly (string mUrl, string mParams, string mTechniques)[] sEffects =
		{
			(Core + "ClearDepth", "", "ClearDepth=quad/zero"),
			(Core + "FillDepthWithLayer", "mDepthLayer:t mClearColor:f4", "FillDepthWithLayer=quad/col:mClearColor"),
			(Core + "Final", "mColorMap:t mInverseFinalViewportSize:f2 ConsoleSharpness:f4 ConsoleOpt1:f4 ConsoleOpt2:f4", "Final=quad/tex:mColorMap"),
			(Core + "LightMap", "mBones:m20 mWorldLightProjection:m", "Basic=model:mWorldLightProjection/depth Skinned=model:mWorldLightProjection/depth"),
			(Core + "DirectionalLight", "mNormalGloss:t mShadow:t mInverseViewProjection:m mLightColor:f3 mAmbientColor:f3 mLightDirection:f3 mLayerValue:f mCameraPosition:f3",
				"ShadowMap=quad/rgb:mLightColor NoShadowMap=quad/rgb:mLightColor"),
			(Core + "Bloom", "mColorMap:t mBlurredColorMapA:t mBlurredColorMapB:t mThreshold:f", "Combine=quad/tex:mColorMap ExtractBrights=quad/tex:mColorMap"),
			(Core + "GaussianBlur", "mColorMap:t mSampleOffsets:f2x7 mSampleWeights:fx7",
				"FiveSamplesOneChannel=quad/tex:mColorMap SevenSamplesOneChannel=quad/tex:mColorMap FiveSamples=quad/tex:mColorMap " +
				"SevenSamples=quad/tex:mColorMap DownSampleOneChannel=quad/tex:mColorMap DownSample=quad/tex:mColorMap"),
			(Core + "DebugQuad", "mColorMap:t", "DebugQuad=quad/tex:mColorMap"),
			("Game.Content\\Effects\\Flat", "mWorldViewProjection:m mBones:m20 mColor:f4 mLayerValue:f",
				"Flat=model:mWorldViewProjection/col:mColor Skinned=model:mWorldViewProjection/col:mColor"),
		};

		/// <summary>
		/// Ends every vertex shader, closing main's brace. It scales y by posFixup.y, shifts xy by
		/// posFixup.zw times w, and maps z from 0..w to -w..w.
		/// </summary>
		const string Fixup = "\tgl_Position.y = gl_Position.y * posFixup.y;\n\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
			"\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";

		/// <summary>
		/// Keyed by the stage kind, the part before ':'. The vertex entries leave main open for
		/// Fixup to close.
		/// </summary>
		static readonly Dictionary<string, string> sGlsl = new Dictionary<string, string>
		{
			["quad"] = "uniform vec4 posFixup;\nattribute vec4 vs_v0;\nattribute vec4 vs_v1;\nvarying vec4 vTexCoord0;\n" +
				"void main()\n{\n\tgl_Position = vs_v0;\n\tvTexCoord0 = vs_v1;\n" + Fixup,
			["model"] = "uniform vec4 posFixup;\nuniform vec4 vs_uniforms_vec4[4];\nattribute vec4 vs_v0;\nvoid main()\n{\n" +
				"\tgl_Position = vec4(dot(vs_v0, vs_uniforms_vec4[0]), dot(vs_v0, vs_uniforms_vec4[1]), dot(vs_v0, vs_uniforms_vec4[2]), dot(vs_v0, vs_uniforms_vec4[3]));\n" + Fixup,
			["tex"] = "uniform sampler2D ps_s0;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy);\n}\n",
			["col"] = "uniform vec4 ps_uniforms_vec4[1];\nvoid main()\n{\n\tgl_FragColor = ps_uniforms_vec4[0];\n}\n",
			["rgb"] = "uniform vec4 ps_uniforms_vec4[1];\nvoid main()\n{\n\tgl_FragColor = vec4(ps_uniforms_vec4[0].xyz, 1.0);\n}\n",
			["zero"] = "void main()\n{\n\tgl_FragColor = vec4(0.0);\n}\n",
			["depth"] = "void main()\n{\n\tgl_FragColor = vec4(gl_FragCoord.z);\n}\n",
		};

		public static void Write(string _outDir)
		{
			foreach (var e in sEffects)
			{
				byte[] code = Mgfx(e.mUrl, e.mParams, e.mTechniques);
				var x = new Xnb();
				// EffectReader first reads this int length, then that many MGFX bytes.
				x.Obj(Xnb.Pre + "EffectReader").Write(code.Length);
				x.W.Write(code);
				x.Save(Xnb.PathOf(_outDir, e.mUrl));
			}
		}

		/// <summary>The MGFX bytes that new Effect(device, bytes) reads.</summary>
		public static byte[] Mgfx(string _url, string _params, string _techniques)
		{
			// names and kinds are parallel lists. RemoveEmptyEntries makes an empty _params give
			// zero parameters, and every token must have the form name:kind.
			var names = new List<string>();
			var kinds = new List<string>();
			foreach (string p in _params.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
			{
				names.Add(p.Split(':')[0]);
				kinds.Add(p.Split(':')[1]);
			}
			// Shaders in first-use order; a shader with a parameter has its own constant buffer.
			var shaders = new List<string>();
			var techniques = new List<(string, int, int)>();
			// Stages are matched by their full string, so Bloom's two techniques share shaders
			// [quad, tex:mColorMap] and both become (name, 0, 1).
			foreach (string t in _techniques.Split(' '))
			{
				string[] stages = t.Split('=')[1].Split('/');
				if (!shaders.Contains(stages[0])) { shaders.Add(stages[0]); }
				if (!shaders.Contains(stages[1])) { shaders.Add(stages[1]); }
				techniques.Add((t.Split('=')[0], shaders.IndexOf(stages[0]), shaders.IndexOf(stages[1])));
			}
			var buffers = new List<int>();
			// Only model, col and rgb stages get a constant buffer, which holds the single
			// parameter named after the colon. All other stages get -1.
			foreach (string s in shaders) { buffers.Add(s.StartsWith("model:") || s.StartsWith("col:") || s.StartsWith("rgb:") ? names.IndexOf(s.Split(':')[1]) : -1); }

			var w = new BinaryWriter(new MemoryStream());
			// A 32-bit FNV-1a hash of the URL's UTF-16 chars, with the usual offset basis and
			// prime, becomes the effect key. The multiply wraps in C#'s default unchecked context.
			uint key = 2166136261;
			foreach (char c in _url) { key = (key ^ c) * 16777619; }
			w.Write(Encoding.ASCII.GetBytes("MGFX")); w.Write((byte)10); w.Write((byte)0); w.Write((int)key);
			int bufferCount = 0;
			foreach (int b in buffers) { bufferCount += b >= 0 ? 1 : 0; }
			w.Write(bufferCount);
			for (int i = 0; i < shaders.Count; i++)
			{
				if (buffers[i] < 0) { continue; }
				bool vertex = shaders[i].StartsWith("model");
				w.Write(vertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4");
				// The buffer size is 64 bytes for the float4x4 behind vs_uniforms_vec4[4] and 16
				// bytes for the one float4 behind ps_uniforms_vec4[1]. Each buffer holds one
				// parameter, given by its index, at offset 0.
				w.Write((short)(vertex ? 64 : 16)); w.Write(1); w.Write(buffers[i]); w.Write((ushort)0);
			}
			w.Write(shaders.Count);
			int buffer = 0;
			foreach (string s in shaders)
			{
				string kind = s.Split(':')[0];
				bool vertex = kind == "quad" || kind == "model";
				w.Write(vertex);
				w.Write(sGlsl[kind].Length); w.Write(Encoding.ASCII.GetBytes(sGlsl[kind]));
				if (kind == "tex")
				{
					// Writes one sampler: type 0, texture slot 0, sampler slot 0, no sampler
					// state, the name ps_s0 matching the GLSL uniform, and the index of the
					// texture parameter.
					w.Write((byte)1); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(false);
					w.Write("ps_s0"); w.Write((byte)names.IndexOf(s.Split(':')[1]));
				}
				else { w.Write((byte)0); }
				// buffer++ numbers the buffers in shader order. This matches the order they were
				// written above, because both loops pick the same stages.
				if (s.Contains(':') && kind != "tex") { w.Write((byte)1); w.Write((byte)buffer++); } else { w.Write((byte)0); }
				string[] attributes = kind == "quad" ? new[] { "vs_v0", "vs_v1" } : kind == "model" ? new[] { "vs_v0" } : new string[0];
				w.Write((byte)attributes.Length);
				// Each attribute gets its name, a usage (0 for position on vs_v0, 2 for texture
				// coordinate on vs_v1), usage index 0 and location a.
				for (int a = 0; a < attributes.Length; a++) { w.Write(attributes[a]); w.Write((byte)(a == 0 ? 0 : 2)); w.Write((byte)0); w.Write((short)a); }
			}
			w.Write(names.Count);
			for (int i = 0; i < names.Count; i++) { Parameter(w, names[i], kinds[i]); }
			w.Write(techniques.Count);
			foreach (var (name, vs, ps) in techniques)
			{
				// Each technique has no annotations and one pass, P0, with no annotations, its
				// vertex and pixel shader indices, and no blend, depth-stencil or rasterizer
				// state.
				w.Write(name); w.Write(0); w.Write(1);
				w.Write("P0"); w.Write(0); w.Write(vs); w.Write(ps); w.Write(false); w.Write(false); w.Write(false);
			}
			w.Write(Encoding.ASCII.GetBytes("MGFX"));
			return ((MemoryStream)w.BaseStream).ToArray();
		}

		static void Parameter(BinaryWriter _w, string _name, string _kind)
		{
			// The kind is parsed into an element count and an element kind. m20 gives 20 elements
			// of m, and f2x7 gives 7 of f2, which has cols 2 from the digit.
			int count = _kind == "m20" ? 20 : _kind.EndsWith("x7") ? 7 : 0;
			string element = count == 0 ? _kind : _kind == "m20" ? "m" : _kind.Substring(0, _kind.Length - 2);
			int cols = element == "t" ? 0 : element == "m" ? 4 : element == "f" ? 1 : element[1] - '0';
			int rows = element == "t" ? 0 : element == "m" ? 4 : 1;
			// The class is 3 for a texture, 2 for a matrix, 0 for a scalar and 1 for a vector. The
			// type is 7, a 2D texture, or 3, a single.
			_w.Write((byte)(element == "t" ? 3 : element == "m" ? 2 : element == "f" ? 0 : 1));
			_w.Write((byte)(element == "t" ? 7 : 3));
			_w.Write(_name); _w.Write(""); _w.Write(0); _w.Write((byte)rows); _w.Write((byte)cols);
			_w.Write(count);
			// Array elements are written as nameless parameters. For an array, only the elements
			// carry default data, rows times cols zero floats each.
			for (int i = 0; i < count; i++) { Parameter(_w, "", element); }
			_w.Write(0);
			if (count == 0 && element != "t") { for (int i = 0; i < rows * cols; i++) { _w.Write(0f); } }
		}
	}
}
