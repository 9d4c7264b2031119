/*
 * Drives a player's running animations each frame: footstep sounds for human players, play speed
 * scaled by horizontal velocity, and moves between the idle, idle-to-run start, RunStart and Run
 * clips. Control installs the shared instance and can start a start clip at once. Update then
 * chooses the next clip from whichever one is playing. Swaps between the looping clips happen only
 * near matching points of the cycle. The alternating start clip is remembered per container index.
 */
using BELRAVEL;
using BELRAVEL.Framework.Audio;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Gameplay.Players
{
	internal sealed class MoveAnimationController : IAnimationController
	{
		private const float FootStepDelayResetTime = 100.0f;
		
		private static MoveAnimationController mInstance = new MoveAnimationController();
		
		/// <summary>
		/// One flag per container index; with length 2, only indices 0 and 1 are valid.
		/// </summary>
		private int[] mIdleToRunAnimationFlags;
		
		private MoveAnimationController()
		{
			mIdleToRunAnimationFlags = new int[2];
		}
		
		public static void Control(Player _player, bool _hasFallAnimation)
		{
			_player.mAnimationController = mInstance;

			// Resetting the delay keeps a footstep from sounding right after control switches
			// here.
			_player.mAnimationControllerState.mMove.mFootStepDelay = FootStepDelayResetTime;

			if (_hasFallAnimation)
				_player.mAnimation.PlayClip(mInstance.ChooseIdleToRunStartAnimation(_player.mContainerIndex), false, 0.0f, 5.0f);
		}
		
		unsafe void IAnimationController.Update(Player _player, ref float _deltaTime)
		{
			Animation anim = _player.mAnimation;
			
			float percentComplete;
			anim.mMainClipState.GetProgress(out percentComplete);

			if (_player.mType == PlayerTypes.Human)
			{
				float footStepDelay = _player.mAnimationControllerState.mMove.mFootStepDelay - _deltaTime;
				// RunStart and Run are the running loops; footsteps play only while one of them is
				// playing.
				bool isRunning = anim.IsClipPlaying((int)PlayerAnimations.Run) || anim.IsClipPlaying((int)PlayerAnimations.RunStart);

				// The delay keeps counting below zero while not running, so the first window
				// reached once running again plays at once.
				if (footStepDelay < 0)
				{
					if (isRunning)
					{
						if (percentComplete > 0.15f && percentComplete < 0.25f)
						{
							// Each cue resets the delay to 100, so a window can sound again only
							// after that much time has passed.
							footStepDelay = FootStepDelayResetTime;
							_player.Play3DCue("FootStep");
						}
						else if (percentComplete > 0.65f && percentComplete < 0.75f)
						{
							footStepDelay = FootStepDelayResetTime;
							_player.Play3DCue("FootStep");
						}
					}
				}
				
				_player.mAnimationControllerState.mMove.mFootStepDelay = footStepDelay;
			}
	
			// The run-to-idle clips give way to the start clips of the other side, so the
			// idle-to-run order is reversed.
			if (anim.IsClipPlaying((int)PlayerAnimations.RunToIdleLeft))
			{
				anim.PlayClip((int)PlayerAnimations.IdleToRunStartRight, false, 0.0f, 300.0f);
			}
			else if (anim.IsClipPlaying((int)PlayerAnimations.RunToIdleRight))
				anim.PlayClip((int)PlayerAnimations.IdleToRunStartLeft, false, 0.0f, 300.0f);
			else
			{
				float absVelocityX;
				float xVelocity = _player.mDynamicObject.mVelocity.X;
				// Taking the address of a local is why Update is declared unsafe.
				BELRAVELUtil.AbsoluteValue(&xVelocity, out absVelocityX);
				float inverseMaxSpeed = 1.0f / MovingStateAgent.MaxMovingSpeed(_player.mType);
				float fractionOfMaxSpeed = inverseMaxSpeed * absVelocityX;
				float extraPlaySpeed = 1.05f * fractionOfMaxSpeed;
				// Speed runs from 0.95 at rest to 2.0 at full speed. At half of MaxMovingSpeed it
				// is 0.95 + 1.05 * 0.5 = 1.475.
				float playSpeed = 0.95f + extraPlaySpeed;
				anim.mMainClipState.mPlaySpeed = playSpeed;

				if (anim.IsClipPlaying((int)PlayerAnimations.Idle))
					anim.PlayClip(ChooseIdleToRunStartAnimation(_player.mContainerIndex), false, 0.0f, 5.0f);
				else if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartLeft))
				{
					if (percentComplete > 0.9f)
						anim.PlayClip((int)PlayerAnimations.RunStart, true, 0.5f, 50.0f);
				}
				else if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartRight))
				{
					if (percentComplete > 0.9f)
						anim.PlayClip((int)PlayerAnimations.RunStart, true, 0.0f, 50.0f);
				}
				else
				{
					// Below 1.4 units of speed it plays RunStart, otherwise Run.
					if (absVelocityX < 1.4f)
					{
						if (anim.IsClipPlaying((int)PlayerAnimations.Run))
						{
							// Switching only within 5% of the cycle's start, middle or end, and
							// passing percentComplete along, keeps the two loops in step.
							if (percentComplete < 0.05f || percentComplete > 0.95f || (percentComplete > 0.45f && percentComplete < 0.55f))
								anim.PlayClip((int)PlayerAnimations.RunStart, true, percentComplete, 500.0f);
						}
						else if (!anim.IsClipPlaying((int)PlayerAnimations.RunStart))
							anim.PlayClip((int)PlayerAnimations.RunStart, true, 0.0f, 300.0f);
					}
					else if (anim.IsClipPlaying((int)PlayerAnimations.RunStart))
					{
						if (percentComplete < 0.05f || percentComplete > 0.95f || (percentComplete > 0.45f && percentComplete < 0.55f))
							anim.PlayClip((int)PlayerAnimations.Run, true, percentComplete, 500.0f);
					}
					else if (!anim.IsClipPlaying((int)PlayerAnimations.Run))
						anim.PlayClip((int)PlayerAnimations.Run, true, percentComplete, 50.0f);
				}
			}
		}
		
		private int ChooseIdleToRunStartAnimation(int _playerIndex)
		{
			// flip back and forth between start clip 1 and 2
			int currentFlag = mIdleToRunAnimationFlags[_playerIndex];
			mIdleToRunAnimationFlags[_playerIndex] = (currentFlag + 1) % 2;
			if (currentFlag == 0)
				return (int)PlayerAnimations.IdleToRunStartLeft;
			else
				return (int)PlayerAnimations.IdleToRunStartRight;
		}
	}
}
