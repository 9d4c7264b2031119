/*
 * Owns the audio engine, its sound and wave banks, and one reusable listener and emitter pair. The
 * banks load in the constructor, while the in-game wave bank loads on demand. Apply3DToCue
 * positions a cue by turning the camera and emitter quaternions into forward and up vectors.
 * Dispose releases the wave banks, then the sound banks, then the engine.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Game
{ 
    internal sealed class SoundManager : IDisposable
    {       
        public readonly AudioEngine mAudioEngine;

        public readonly SoundBank mEffectsBank;
        public readonly SoundBank mMusicBank; 

        private readonly WaveBank mMusicWaveBank;
        private readonly WaveBank mCommonWaveBank;

        private WaveBank mInGameWaveBank;
        
        private readonly AudioEmitter mEmitter;
        private readonly AudioListener mListener;

        public SoundManager()
        {
            mAudioEngine = new AudioEngine(@"Game.Content\Audio\Project.xgs");
            mEffectsBank = new SoundBank(mAudioEngine, @"Game.Content\Audio\Effects.xsb");
            mMusicBank = new SoundBank(mAudioEngine, @"Game.Content\Audio\Music.xsb");
            // This overload creates a streaming wave bank that reads from offset 0 with a packet
            // size of 16.
            mMusicWaveBank = new WaveBank(mAudioEngine, @"Game.Content\Audio\Music.xwb", 0, 16);
            mCommonWaveBank = new WaveBank(mAudioEngine, @"Game.Content\Audio\Common.xwb");

            mEmitter = new AudioEmitter();
            mListener = new AudioListener();

            // First engine update after the banks are created; MainState.Execute keeps calling
            // Update every frame.
            mAudioEngine.Update();
        }

        /// <summary>
        /// Repeated calls keep the first bank.
        /// </summary>
        public void LoadInGameWaveBank()
        {
            if (mInGameWaveBank == null)
            {
                mInGameWaveBank = new WaveBank(mAudioEngine, @"Game.Content\Audio\InGame.xwb");
            }
        }

        /// <summary>
        /// Reuses the single listener and emitter, overwriting both on each call before Apply3D.
        /// </summary>
        public void Apply3DToCue(Cue _cue, ref Vector3 _cameraPosition, ref Quaternion _cameraOrientation, ref Vector3 _emitterPosition, ref Quaternion _emitterOrientation)
        {
            AudioListener listener = mListener;
            listener.Position = _cameraPosition;
            listener.Forward = GetForwardVector(ref _cameraOrientation);
            listener.Up = GetUpVector(ref _cameraOrientation);

            AudioEmitter emitter = mEmitter;
            emitter.Position = _emitterPosition;
            emitter.Forward = GetForwardVector(ref _emitterOrientation);
            emitter.Up = GetUpVector(ref _emitterOrientation);

            _cue.Apply3D(listener, emitter);
        }

        public void Dispose()
        {
            // Null when LoadInGameWaveBank was never called.
            if (mInGameWaveBank != null)
            {
                mInGameWaveBank.Dispose();
            }
            mCommonWaveBank.Dispose();
            mMusicWaveBank.Dispose();
            mMusicBank.Dispose();
            mEffectsBank.Dispose();
            mAudioEngine.Dispose();
        }

        /// <summary>
        /// Rotates the -Z axis by the quaternion, XNA's forward convention; the identity quaternion
        /// (0,0,0,1) gives (0,0,-1).
        /// </summary>
        private static Vector3 GetForwardVector(ref Quaternion _orientation)
        {
            return new Vector3(
                -2f * (_orientation.X * _orientation.Z + _orientation.W * _orientation.Y),
                -2f * (_orientation.Y * _orientation.Z - _orientation.W * _orientation.X),
                -(1f - 2f * (_orientation.X * _orientation.X + _orientation.Y * _orientation.Y)));
        }

        /// <summary>
        /// Rotates the +Y axis by the quaternion; the identity quaternion gives (0,1,0).
        /// </summary>
        private static Vector3 GetUpVector(ref Quaternion _orientation)
        {
            return new Vector3(
                2f * (_orientation.X * _orientation.Y - _orientation.W * _orientation.Z),
                1f - 2f * (_orientation.X * _orientation.X + _orientation.Z * _orientation.Z),
                2f * (_orientation.Y * _orientation.Z + _orientation.W * _orientation.X));
        }
    }
}
