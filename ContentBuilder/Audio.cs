/*
 * Writes the XACT audio files the game loads: one settings file, two sound banks and three wave
 * banks. Each is built in memory with a BinaryWriter and saved through Xnb.WriteFile. Each builder
 * first computes its section offsets from fixed entry sizes, then writes the sections in that same
 * order. The offsets stay right only while the bytes written match the sizes assumed. Effects
 * holds simple and looping cues in category 0, and Music holds only looping cues in category 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ContentBuilder
{
	/// <summary>
	/// XACT files for MonoGame's AudioEngine, SoundBank and WaveBank. Every cue plays the one silent
	/// wave of the in-memory bank Common; looping cues are complex sounds whose play-wave event loops
	/// forever. Music.xwb is streamed by the game and holds no entries (DesktopGL cannot stream).
	/// </summary>
	static class Audio
	{
		static readonly string[] sEffectCues =
		{
			"MenuConfirm", "MenuCancel", "MenuToggle", "Win", "Warp", "FullyCharged", "PlayerSwitchColor", "Thud",
			"PlayerJump", "EvilPlayerJump", "Hit", "FootStep", "HerbyAttack", "HerbyRun", "HerbyDie", "TroyAttack", "BuzzGrunt",
			"BuzzStomp", "CannonFire", "PlatformRotate", "IotaOrange", "IotaYellow", "1Up", "ExplosionLong", "ExplosionShort",
		};
		static readonly string[] sLoopingEffectCues = { "PlayerDash", "PlayerShield" };
		static readonly string[] sMusicCues = { "Main", "GameBeat", "LevelCollect", "LevelDefeat", "LevelRace" };

		public static void Write(string _gameContent)
		{
			string dir = Path.Combine(_gameContent, "Audio");
			Xnb.WriteFile(Path.Combine(dir, "Project.xgs"), Settings());
			Xnb.WriteFile(Path.Combine(dir, "Effects.xsb"), SoundBank(sEffectCues, sLoopingEffectCues, 0));
			Xnb.WriteFile(Path.Combine(dir, "Music.xsb"), SoundBank(new string[0], sMusicCues, 1));
			Xnb.WriteFile(Path.Combine(dir, "Common.xwb"), WaveBank("Common", 1, false));
			Xnb.WriteFile(Path.Combine(dir, "InGame.xwb"), WaveBank("InGame", 1, false));
			Xnb.WriteFile(Path.Combine(dir, "Music.xwb"), WaveBank("Music", 0, true));
		}

		/// <summary>.xgs: categories Default (0) and Music (1); the cue variables Apply3D sets.</summary>
		static byte[] Settings()
		{
			var w = new BinaryWriter(new MemoryStream());
			string[] categories = { "Default", "Music" }, variables = { "Distance", "OrientationAngle" };
			// The offsets follow the 77-byte header: two 10-byte categories (20), then two 13-byte
			// variables of one byte and three floats each (26), then the names Default\0 and
			// Music\0 (14).
			int cats = 77, vars = cats + 20, catNames = vars + 26, varNames = catNames + 14;
			w.Write(Encoding.ASCII.GetBytes("XGSF")); w.Write((ushort)45); w.Write((ushort)42); w.Write((ushort)0);
			w.Write(0L); w.Write((byte)1);
			w.Write((ushort)2); w.Write((ushort)2); w.Write((ushort)0); w.Write((ushort)0);
			w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0);
			foreach (int offset in new[] { cats, vars, 0, 0, 0, 0, catNames, varNames, 0, 0, 0 }) { w.Write(offset); }
			for (int i = 0; i < 2; i++)
			{
				w.Write((byte)0xFF); w.Write((ushort)0); w.Write((ushort)0); w.Write((byte)0); w.Write((ushort)0);
				w.Write((byte)0xB4); w.Write((byte)(2 + i));
			}
			w.Write((byte)5); w.Write(0f); w.Write(0f); w.Write(1000000f);
			w.Write((byte)5); w.Write(0f); w.Write(0f); w.Write(180f);
			foreach (string s in categories.Concat(variables)) { w.Write(Encoding.ASCII.GetBytes(s + "\0")); }
			return ((MemoryStream)w.BaseStream).ToArray();
		}

		/// <summary>.xsb: simple cues (one simple sound each) then looping complex cues, all on wave 0 of Common.</summary>
		static byte[] SoundBank(string[] _simple, string[] _looping, int _category)
		{
			int n = _simple.Length + _looping.Length;
			byte[] names = Encoding.ASCII.GetBytes(string.Join("\0", _simple.Concat(_looping)) + "\0");
			// Section offsets come from fixed sizes: a 64-byte bank name, 5-byte simple cue
			// entries, 15-byte complex cue entries, the joined names, then 12-byte simple sounds
			// and 19-byte looping sounds. For Effects (25 simple, 2 looping), complex = 138 + 125
			// = 263 and cueNames = 293.
			int banks = 74, simple = banks + 64, complex = simple + 5 * _simple.Length, cueNames = complex + 15 * _looping.Length;
			int sounds = cueNames + names.Length, loopSounds = sounds + 12 * _simple.Length, clips = loopSounds + 19 * _looping.Length;
			var w = new BinaryWriter(new MemoryStream());
			w.Write(Encoding.ASCII.GetBytes("SDBK")); w.Write((ushort)46); w.Write((ushort)43); w.Write((ushort)0);
			w.Write(0L); w.Write((byte)1);
			w.Write((ushort)_simple.Length); w.Write((ushort)_looping.Length); w.Write((ushort)0); w.Write((ushort)n);
			w.Write((byte)1); w.Write((ushort)n); w.Write((ushort)names.Length); w.Write((ushort)0);
			foreach (int offset in new[] { simple, complex, cueNames, 0, 0, 0, banks, 0, 0, sounds }) { w.Write(offset); }
			w.Write(Encoding.ASCII.GetBytes("Common".PadRight(64, '\0')));
			// Each simple cue points at its own sound record, and the records sit 12 bytes apart.
			for (int i = 0; i < _simple.Length; i++) { w.Write((byte)0); w.Write(sounds + 12 * i); }
			for (int i = 0; i < _looping.Length; i++)
			{
				w.Write((byte)4); w.Write(loopSounds + 19 * i); w.Write(0);
				w.Write((byte)0xFF); w.Write((ushort)0); w.Write((ushort)0); w.Write((byte)0);
			}
			w.Write(names);
			for (int i = 0; i < n; i++)
			{
				bool loop = i >= _simple.Length;
				w.Write((byte)(loop ? 1 : 0)); w.Write((ushort)_category); w.Write((byte)0xB4); w.Write((short)0);
				w.Write((byte)0); w.Write((ushort)0);
				// A simple sound ends here at 12 bytes, while a looping sound goes on with its
				// clip fields to 19 bytes.
				if (!loop) { w.Write((ushort)0); w.Write((byte)0); continue; }
				// One clip at 0 dB whose single event plays track 0 of bank 0, loop count 255 (forever).
				w.Write((byte)1); w.Write((byte)0xB4); w.Write(clips); w.Write((ushort)0); w.Write((ushort)0);
			}
			// The clip block is written only when there are looping cues, and every looping sound
			// shares it through the same clips offset.
			if (_looping.Length > 0)
			{
				w.Write((byte)1); w.Write(1); w.Write((ushort)0);
				w.Write((byte)0); w.Write((byte)0); w.Write((ushort)0); w.Write((byte)0); w.Write((byte)255); w.Write(0);
			}
			return ((MemoryStream)w.BaseStream).ToArray();
		}

		/// <summary>.xwb v46: _entries silent 0.1 s waves (PCM 16-bit mono 22050 Hz).</summary>
		static byte[] WaveBank(string _name, int _entries, bool _streaming)
		{
			const int samples = 2205, bytes = samples * 2, bank = 52, meta = bank + 96;
			// Sample data starts at the next multiple of 4 after the entry table. One entry gives
			// seek = 148 + 24 = 172, which is already aligned, and no entries give 148.
			int seek = meta + 24 * _entries, data = (seek + 3) & ~3;
			var w = new BinaryWriter(new MemoryStream());
			w.Write(Encoding.ASCII.GetBytes("WBND")); w.Write(46); w.Write(44);
			foreach (int v in new[] { bank, 96, meta, 24 * _entries, seek, 0, 0, 0, data, bytes * _entries }) { w.Write(v); }
			w.Write(_streaming ? 1 : 0); w.Write(_entries); w.Write(Encoding.ASCII.GetBytes(_name.PadRight(64, '\0')));
			w.Write(24); w.Write(0); w.Write(4); w.Write(0); w.Write(0L);
			for (int i = 0; i < _entries; i++)
			{
				// Each entry holds its sample count shifted left by 4, a packed format word, its
				// data offset bytes * i and its length 4410, that is 2205 samples of 2 bytes.
				w.Write(samples << 4); w.Write((1 << 2) | (22050 << 5) | (2 << 23));
				w.Write(bytes * i); w.Write(bytes); w.Write(0); w.Write(0);
			}
			// Zero bytes pad up to the aligned data start and then fill every wave, so all waves
			// are silent.
			w.Write(new byte[data - seek + bytes * _entries]);
			return ((MemoryStream)w.BaseStream).ToArray();
		}
	}
}
