/*
 * Shows the level's last trinket being enabled by sending the follow camera to it and then back to
 * the player. The camera follows a new object whose transform is taken from the trinket model.
 * Once the squared distance to the target drops below 1, the trinket is enabled and a fixed hold
 * begins. A fresh press of Start skips ahead at any time, and Back opens the pause screen.
 * ExitState returns the camera to the player and enables the trinket if it's still inactive. It
 * then goes through a short LevelDelayState before resuming the running level.
 */
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    internal sealed class LevelEnableTrinketState : GameState<LevelState>
    {
        /// <summary>
        /// Hold time after the trinket is enabled, counted down by the same deltas Update receives.
        /// </summary>
        private const float DelayAtTrinketTime = 1000f;

        /// <summary>
        /// Length of the LevelDelayState entered after leaving, before the running level resumes.
        /// </summary>
        private const float DelayAtPlayerTime = 200f;

        private readonly LevelRunningState mResumedState;

        private SubState mSubState;

        private float mDelayTimeLeft;

        /// <summary>
        /// Start's state on the previous frame, seeded in the constructor so a Start already held
        /// on entry doesn't count as a press.
        /// </summary>
        private bool mButtonIsHeld;

        private enum SubState : byte
        {
            MovingToTrinket = 0, DelayAtTrinket
        }

        public LevelEnableTrinketState(LevelState _parent, LevelRunningState _resumedState, bool _snapCamera)
            : base(_parent)
        {
            mResumedState = _resumedState;
            mSubState = SubState.MovingToTrinket;
            mDelayTimeLeft = 0.0f;
            mButtonIsHeld = _parent.mGameplayContext.Input.IsAnyInBuffer(GameInputs.Start);

            // Set camera to look at the last trinket
            GameplayContext context = mParent.mGameplayContext;
            FollowXCamera camera = context.mFollowXCamera;

            // A fresh follow target is used so the camera tracks the trinket model's transform
            // instead of the player.
            camera.mFollowTarget = new TransformedObject(0);
            camera.mFollowTarget.mInternalTransform =
                context.GetManager<TrinketManager>().mLastTrinket.mStaticModel.mTransform;

            // When snapping, the camera first jumps to a far offset of (0, -5, 26). The nearer (0,
            // 4, 16) offset then becomes its goal. Without snapping, it heads for that goal from
            // wherever it was.
            if (_snapCamera)
            {
                camera.mTargetOffset = new Vector3(0, -5, 26);
                camera.SnapToTarget();
            }

            camera.mTargetOffset = new Vector3(0, 4, 16);
        }

        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            float zero = 0;
            GameplayContext context = mParent.mGameplayContext;

            // Update game play elements
            context.GetManager<SpriteEffectManager>().UpdateTransforms();

            FollowXCamera camera = context.mFollowXCamera;
            camera.Update(ref _deltaTime);
            context.mShakeCamera.Update(ref _deltaTime);

            // No simulation
            World mainWorld = context.GetWorld("Main");
            World backgroundWorld = context.GetWorld("Background");
            World hudWorld = context.GetWorld("HUD");

            hudWorld.mDynamicsScene.NoSimulationUpdate();
            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            // The HUD advances with real time, but the main and background scenes get zero time
            // while physics is skipped.
            mainWorld.mGraphicsScene.Update(ref zero);
            backgroundWorld.mGraphicsScene.Update(ref zero);

            // Check for input
            bool buttonIsDown = context.Input.IsAnyInBuffer(GameInputs.Start);
            // Only a rising edge of Start exits: the button must be up on one frame and down on
            // the next.
            if (!mButtonIsHeld && buttonIsDown)
            {
                return ExitState();
            }

            mButtonIsHeld = buttonIsDown;

            if (mSubState == SubState.DelayAtTrinket)
            {
                mDelayTimeLeft -= _deltaTime;

                if (mDelayTimeLeft < 0.0f)
                {
                    return ExitState();
                }
            }
            else
            {
                float distance = 0;
                // The distance is squared, so the threshold of 1 also means one unit of real
                // distance.
                camera.GetDistanceFromTargetSquared(ref distance);
                if (distance < 1.0f)
                {
                    // The trinket is enabled on the arrival frame; switching sub-state keeps this
                    // branch from running again.
                    context.GetManager<TrinketManager>().EnableLastTrinket();
                    mSubState = SubState.DelayAtTrinket;
                    mDelayTimeLeft = DelayAtTrinketTime;
                }
            }

            // Back opens the pause, as in the running level, which returns to this state; a held
            // Start is ignored.
            if (context.Input.IsAnyInBuffer(GameInputs.Back))
            {
                return new LevelPausedState(mParent, this);
            }

            return this;
        }

        private GameState<LevelState> ExitState()
        {
            // Set camera back to player
            GameplayContext context = mParent.mGameplayContext;
            Player humanPlayer = context.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);

            FollowXCamera camera = context.mFollowXCamera;
            camera.mFollowTarget = humanPlayer.mDynamicObject;
            camera.mTargetOffset = new Vector3(0, 4, 16);
            camera.SnapToTarget();

            TrinketManager trinketManager = context.GetManager<TrinketManager>();
            // This covers a Start press before the camera arrived, when the trinket was never
            // enabled.
            if (trinketManager.LastTrinketState == TrinketState.Inactive)
            {
                trinketManager.EnableLastTrinket();
            }

            // Delay for a little while
            return new LevelDelayState(mParent, mResumedState, DelayAtPlayerTime, LevelDelayOptions.None);
        }
    }
}
