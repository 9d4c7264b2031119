/*
 * Holds the level still for a given time, then returns the state chosen by the caller. Option
 * flags decide whether effects and cameras keep running and whether the HUD scene updates.
 * Vibration and sprite-effect transforms update regardless. Physics is always skipped, and the
 * main and background graphics update with zero elapsed time.
 */
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;

namespace Game.Level
{
    internal sealed class LevelDelayState : GameState<LevelState>
    {
        private readonly GameState<LevelState> mResumedState;
        /// <summary>
        /// Counts down by each frame's delta, and the state ends on the first frame it goes below
        /// zero. For example, 200 with 16-per-frame deltas reaches 8 after 12 frames and -8 on the
        /// 13th, which is when it exits.
        /// </summary>
        private float mDelayTimeLeft;
        private LevelDelayOptions mOptions;

        public LevelDelayState(LevelState _parent, GameState<LevelState> _resumedState, float _delayTime,
                               LevelDelayOptions _options) : base(_parent)
        {
            mDelayTimeLeft = _delayTime;
            mResumedState = _resumedState;
            mOptions = _options;

            float zero = 0.0f;
            LevelGameplayContext levelContext = mParent.mGameplayContext;
            // Both cameras get one zero-time update on entry, even when UpdateCameras is not set.
            levelContext.mFollowXCamera.Update(ref zero);
            levelContext.mShakeCamera.Update(ref zero);
        }

        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            GameplayContext context = mParent.mGameplayContext;

            World mainWorld = context.GetWorld("Main");
            World backgroundWorld = context.GetWorld("Background");
            World hudWorld = context.GetWorld("HUD");

            SpriteEffectManager spriteEffectManager = context.GetManager<SpriteEffectManager>();
            LevelDelayOptions options = mOptions;

            // Effects advance only when the UpdateEffects flag is set; LevelDelayOptions.None
            // skips them.
            if ((options & LevelDelayOptions.UpdateEffects) != 0)
            {
                context.GetManager<ExplosionEffectManager>().Update(ref _deltaTime);
                spriteEffectManager.Update(ref _deltaTime);
            }
            if ((options & LevelDelayOptions.UpdateCameras) != 0)
            {
                context.mFollowXCamera.Update(ref _deltaTime);
                context.mShakeCamera.Update(ref _deltaTime);
            }


            // Vibration always advances with real time, whatever the options.
            context.Vibration.Update(ref _deltaTime);

            // Update visible sprite effect markers
            spriteEffectManager.UpdateTransforms();

            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            hudWorld.mDynamicsScene.NoSimulationUpdate();

            if ((options & LevelDelayOptions.ShowHUD) != 0)
            {
                hudWorld.mGraphicsScene.Update(ref _deltaTime);
            }

            // The main and background scenes update with zero elapsed time, while the HUD gets
            // real time when ShowHUD is set.
            float zeroTime = 0;
            mainWorld.mGraphicsScene.Update(ref zeroTime);
            backgroundWorld.mGraphicsScene.Update(ref zeroTime);

            mDelayTimeLeft -= _deltaTime;

            // A delay of exactly zero still lasts one frame, because the check runs after the
            // first subtraction and needs a negative value.
            if (mDelayTimeLeft < 0)
            {
                return mResumedState;
            }

            return this;
        }
    }
}
