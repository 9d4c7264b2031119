/*
 * Plays a stored clip once the current clip is almost finished, then removes itself. Control
 * records the clip, looping flag, percent value and blend time in the player's own controller
 * state. One shared instance can therefore serve every player.
 */
using BELRAVEL.Framework.Graphics;

namespace Game.Gameplay.Players
{
	internal sealed class QueueAnimationController : IAnimationController
	{
		private static QueueAnimationController mInstance = new QueueAnimationController();
		
		private QueueAnimationController()
		{
		}
		
		public static void Control(Player _player, ushort _clipIndex, bool _loop, float _percentDelta, float _blendInTime = 0.0f)
		{
			_player.mAnimationControllerState.mDelay.mClipIndex = _clipIndex;
			_player.mAnimationControllerState.mDelay.mLoop = _loop;
			_player.mAnimationControllerState.mDelay.mPercentDelta = _percentDelta;
			_player.mAnimationControllerState.mDelay.mBlendInTime = _blendInTime;
			_player.mAnimationController = mInstance;
		}
		
		void IAnimationController.Update(Player _player, ref float _deltaTime)
		{
			Animation anim = _player.mAnimation;

			float percentComplete;
			anim.mMainClipState.GetProgress(out percentComplete);
	
			if (percentComplete > 0.95f)
			{
				anim.PlayClip(_player.mAnimationControllerState.mDelay.mClipIndex, _player.mAnimationControllerState.mDelay.mLoop, _player.mAnimationControllerState.mDelay.mPercentDelta, _player.mAnimationControllerState.mDelay.mBlendInTime);
				// Setting null leaves the player with no animation controller until another
				// Control call installs one.
				_player.mAnimationController = null;
			}
		}
	}
}
