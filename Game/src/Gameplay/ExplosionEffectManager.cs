/*
 * Spawns explosions made of sprite effects and positional sounds, some as bursts spread over time.
 * AddExplosion plays the first blast at once. When more than one emission is asked for, it also
 * takes an emitter from a pool of four. Update, called each frame, counts down each used emitter
 * and fires further blasts after random delays of 200 to 300 in delta-time units, offset from the
 * base by entries from a table of ten precomputed random offsets and scales. An emitter is freed
 * after its last blast, and Reset frees all of them.
 */
using System;

using BELRAVEL;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Gameplay
{
    sealed class ExplosionEffectManager
    {

        /// <summary>
        /// State of one delayed burst; the container index lets Update return it to the pool.
        /// </summary>
        sealed class ExplosionEmitter : ContainedObject
        {

            /// <summary>
            /// Countdown to the next blast, reduced by the delta time on each Update.
            /// </summary>
            public float mNextEffectTimeLeft;
            /// <summary>
            /// Blasts still to come after the one AddExplosion plays itself.
            /// </summary>
            public ushort mEffectsLeft;
            public Vector3 mBaseTranslation;
            public float mBaseScale;

            public ExplosionEmitter(
                ushort _containerIndex)
                : base(_containerIndex)
            {
            }

        }

        const float NextEffectTimeStart = 200f;
        const float NextEffectTimeEnd = 300f;

        readonly GameplayContext mGameplayContext;
        readonly Random mRandom;
        readonly PreAllocatedContainer<ExplosionEmitter> mEmitters;
        /// <summary>
        /// Ten precomputed entries shared by all emitters: X and Y offset the position, and Z is
        /// added to the scale.
        /// </summary>
        readonly Vector3[] mRandomOffsetsAndScales;
        int mRandomOffsetsAndScalesIndex;

        public ExplosionEffectManager(
            GameplayContext _gameplayContext)
        {
            mGameplayContext = _gameplayContext;
            mEmitters = new PreAllocatedContainer<ExplosionEmitter>(CreateEmitter, 4);
            mRandom = new Random();
            mRandomOffsetsAndScales = CreateRandomOffsetsAndScales(mRandom, 10);
            mRandomOffsetsAndScalesIndex = 0;
        }

        public void AddExplosion(
            ref Vector3 _baseTranslation,
            ref float _baseScale,
            ushort _emissionCount)
        {

            PreAllocatedContainer<ExplosionEmitter> emitters = mEmitters;
            // When all four emitters are busy, the whole explosion is dropped, even a single blast
            // that would need no emitter.
            if (emitters.IsFull())
            {
                return;
            }

            string cueName;

            if (_emissionCount <= 1)
            {

                // There will be only one particle explosion, so don't have to create a
                // particle emitter to manage the explosions.
                cueName = "ExplosionLong";

            }
            else
            {
                
                ExplosionEmitter emitter = emitters.GetFreeObject();
                emitter.mBaseTranslation = _baseTranslation;
                emitter.mBaseScale = _baseScale;
                // The first blast plays below, so an emission count of 3 leaves 2 for Update.
                emitter.mEffectsLeft = (ushort)(_emissionCount - 1);
                // NextDouble gives a value in [0, 1), so the first delay falls in [200, 300); a
                // draw of 0.5 gives 250.
                ExplosionEffectManager.InterpolateFloat(
                    (float)mRandom.NextDouble(),
                    NextEffectTimeStart,
                    NextEffectTimeEnd,
                    out emitter.mNextEffectTimeLeft);

                // The short cue marks blasts with more to follow; the last or only blast uses the
                // long cue.
                cueName = "ExplosionShort";

            }

            // Spawn first explosion sprite effect
            mGameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffectRandomRoll("ExplosionWhite", ref _baseTranslation, ref _baseScale);

            // Spawn first explosion sound
            Transform explosion;
            // Only the translation is set; orientation and scale keep their default zeros for the
            // 3D placement.
            explosion = default(Transform);
            explosion.mTranslation = _baseTranslation;
            mGameplayContext.Play3DCue(cueName, "Main", ref explosion);

        }

        public void Reset()
        {

            PreAllocatedContainer<ExplosionEmitter> emitters = mEmitters;
            ExplosionEmitter[] emitterObjs = emitters.mObjects;

            unsafe
            {
                // Pins the used flags so they can be read through a pointer; flag i belongs to
                // emitter i.
                fixed (bool* usedListPtr = emitters.mUsedList)
                {
                    for (int i = 0; i < emitterObjs.Length; i++)
                    {

                        if (usedListPtr[i])
                        {
                            emitters.FreeObject((ushort)i);
                        }

                    }
                }
            }

        }

        public void Update(
            ref float _deltaTime)
        {

            GameplayContext context = mGameplayContext;
            SpriteEffectManager spriteEffectManager = context.GetManager<SpriteEffectManager>();

            PreAllocatedContainer<ExplosionEmitter> emitters = mEmitters;

            ExplosionEmitter[] emitterObjs = emitters.mObjects;
            unsafe
            {
                fixed (bool* usedListPtr = emitters.mUsedList)
                {
                    for (int i = 0; i < emitterObjs.Length; i++)
                    {
                        
                        if (usedListPtr[i])
                        {
                            
                            ExplosionEmitter curEmitter = emitterObjs[i];
                            curEmitter.mNextEffectTimeLeft -= _deltaTime;

                            // On expiry the next delay is drawn fresh rather than added to the
                            // overshoot, so time past zero in this frame is not carried into the
                            // next countdown.
                            if (curEmitter.mNextEffectTimeLeft < 0f)
                            {

                                curEmitter.mEffectsLeft--;

                                Vector3 offsetAndScale;
                                GetNextRandomOffsetAndScale(out offsetAndScale);

                                // The Z position stays at the base value. For example, base (1, 2,
                                // 3) with scale 1 and table entry (0.4, 0.2, -0.05) gives position
                                // (1.4, 2.2, 3) and scale 0.95.
                                Vector3 translation = new Vector3(
                                    curEmitter.mBaseTranslation.X + offsetAndScale.X,
                                    curEmitter.mBaseTranslation.Y + offsetAndScale.Y,
                                    curEmitter.mBaseTranslation.Z);
                                float scale = curEmitter.mBaseScale + offsetAndScale.Z;

                                spriteEffectManager.AddSpriteEffectRandomRoll(
                                    "ExplosionWhite",
                                    ref translation,
                                    ref scale);

                                string cueName;
                                if (curEmitter.mEffectsLeft == 0)
                                {
                                    
                                    // All the explosions have happened, clean up the particle emitter
                                    emitters.FreeObject(curEmitter.mContainerIndex);
                                    cueName = "ExplosionLong";

                                }
                                else
                                {

                                    // The emitter still has particles that need to be exploded, setup.
                                    InterpolateFloat((float)mRandom.NextDouble(), NextEffectTimeStart, NextEffectTimeEnd, out curEmitter.mNextEffectTimeLeft);
                                    cueName = "ExplosionShort";

                                }

                                // Spawn an explosion sound at the explosion position.
                                Transform transform;
                                transform = default(Transform);
                                transform.mTranslation = translation;
                                context.Play3DCue(cueName, "Main", ref transform);

                            }
                        }

                    }
                }
            }

        }

        void GetNextRandomOffsetAndScale(
            out Vector3 _offsetAndScale)
        {

            // Hands out entries in order and wraps after the last one, so the pattern repeats
            // every ten blasts across all emitters.
            _offsetAndScale = mRandomOffsetsAndScales[mRandomOffsetsAndScalesIndex];
            mRandomOffsetsAndScalesIndex++;
            if (mRandomOffsetsAndScalesIndex == mRandomOffsetsAndScales.Length)
            {

                // Wrap
                mRandomOffsetsAndScalesIndex = 0;

            }

        }

        static void InterpolateFloat(
            float _value,
            float _min,
            float _max,
            out float _result)
        {

            // Linear blend: a _value of 0 gives _min and 1 gives _max; 0.5 with 200 and 300 gives
            // 250.
            _result = _min + (_max - _min) * _value;

        }

        static Vector3[] CreateRandomOffsetsAndScales(
            Random _random,
            int _size)
        {

            // Creates a random array of offsets and scales for each explosion that will happen. To make it more dynamic,
            // wanted to make sure to avoid random values that would cause two or more consecutive effects to be very similar to
            // each other. This uses a range of values for each component, and excludes a range of values for each component
            // based off the most recent result. The thresholds where the value would be excluded is arbituary, but seems to
            // produce decent results.

            Vector3 nextValue;
            nextValue = default(Vector3);
            // Starts at float.MaxValue so the first draw of each component is never rejected.
            nextValue.X = float.MaxValue;
            nextValue.Y = float.MaxValue;
            nextValue.Z = float.MaxValue;

            Vector3[] result = new Vector3[_size];
            for (int i = 0; i < result.Length; i++)
            {

                float x;
                do
                {
                    // X lies in [-1, 1) and must differ from the previous X by at least 0.5. Y
                    // lies in [0, 0.5) with a minimum gap of 0.125, and Z lies in [-0.1, 0.1) with
                    // a minimum gap of 0.1.
                    ExplosionEffectManager.InterpolateFloat((float)_random.NextDouble(), -1f, 1f, out x);
                }
                while (Math.Abs(x - nextValue.X) < 0.5f);

                float y;
                do
                {
                    ExplosionEffectManager.InterpolateFloat((float)_random.NextDouble(), 0f, 0.5f, out y);
                }
                while (Math.Abs(y - nextValue.Y) < 0.125f);

                float z;
                do
                {
                    ExplosionEffectManager.InterpolateFloat((float)_random.NextDouble(), -0.1f, 0.1f, out z);
                }
                while (Math.Abs(z - nextValue.Z) < 0.1f);

                nextValue = default(Vector3);
                nextValue.X = x;
                nextValue.Y = y;
                nextValue.Z = z;
                result[i] = nextValue;

            }

            return (result);

        }

        /// <summary>
        /// Factory handed to the pool; it receives the index of the slot it fills.
        /// </summary>
        static ExplosionEmitter CreateEmitter(
            ushort _containerIndex)
        {
            return (new ExplosionEmitter(_containerIndex));
        }

    }

}
