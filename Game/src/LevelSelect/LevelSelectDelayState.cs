/*
 * Freezes the hub for a set time. Each frame the three worlds get NoSimulationUpdate instead of a
 * physics step, and the main and background graphics scenes are updated with zero time. Vibration
 * and sprite-effect transforms still run, and the state it was given comes back once the time runs
 * out.
 */
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;

namespace Game.LevelSelect
{
    /// <summary>
    /// Timed pause that freezes the hub, drawing the main and background worlds without advancing
    /// them, then returns the resumed state.
    /// </summary>
    internal sealed class LevelSelectDelayState : GameState<LevelSelectState>
    {
        private readonly GameState<LevelSelectState> mResumedState;
        private float mDelayTimeLeft;

        public LevelSelectDelayState(LevelSelectState _parent, GameState<LevelSelectState> _resumedState, float _delayTime)
            : base(_parent)
        {
            mDelayTimeLeft = _delayTime;
            mResumedState = _resumedState;
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            GameplayContext context = mParent.mGameplayContext;

            World mainWorld = context.GetWorld("Main");
            World backgroundWorld = context.GetWorld("Background");
            World hudWorld = context.GetWorld("HUD");

            // Vibration gets the real frame time, so rumble keeps counting down during the pause.
            context.Vibration.Update(ref _deltaTime);
            context.GetManager<SpriteEffectManager>().UpdateTransforms();

            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            hudWorld.mDynamicsScene.NoSimulationUpdate();

            // Passing zero redraws the scenes in their current pose without advancing them. The
            // HUD's graphics scene is not updated here.
            float zeroTime = 0;
            mainWorld.mGraphicsScene.Update(ref zeroTime);
            backgroundWorld.mGraphicsScene.Update(ref zeroTime);

            // With a delay of 0.5 and frames of 0.2, the time left goes 0.3, 0.1, then -0.1, so
            // the resumed state is returned on the third frame.
            mDelayTimeLeft -= _deltaTime;

            // As in LevelDelayState, a delay of 0 still lasts one frame.
            if (mDelayTimeLeft < 0)
            {
                return mResumedState;
            }

            return this;
        }
    }
}
