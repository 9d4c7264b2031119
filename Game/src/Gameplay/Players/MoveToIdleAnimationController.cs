/*
 * Brings a moving player to a stop by playing a run-to-idle clip at a fitting point, then queues
 * Idle through QueueAnimationController. Until the current clip reaches such a point, each update
 * returns and the check repeats next frame.
 */
using BELRAVEL.Framework.Graphics;

namespace Game.Gameplay.Players
{
	internal sealed class MoveToIdleAnimationController : IAnimationController
	{
		private static MoveToIdleAnimationController mInstance = new MoveToIdleAnimationController();
		
		public static void Control(Player _player)
		{
			_player.mAnimationController = mInstance;
		}
		
		void IAnimationController.Update(Player _player, ref float _deltaTime)
		{
			Animation anim = _player.mAnimation;
			
			float percentComplete;
			anim.mMainClipState.GetProgress(out percentComplete);

			// Start clips play almost to the end (95%) before moving to the run-to-idle clips.
			if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartLeft))
			{
				if (percentComplete > 0.95f)
					anim.PlayClip((int)PlayerAnimations.RunToIdleLeft, false, 0.0f, 10.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartRight))
			{
				if (percentComplete > 0.95f)
					anim.PlayClip((int)PlayerAnimations.RunToIdleRight, false, 0.0f, 10.0f);
				else
					return;
			}
			else if (percentComplete < 0.05f || percentComplete > 0.95f)
				anim.PlayClip((int)PlayerAnimations.RunToIdleRight, false, 0.0f, 10.0f);
			else if (percentComplete > 0.45f && percentComplete < 0.55f)
				anim.PlayClip((int)PlayerAnimations.RunToIdleLeft, false, 0.0f, 10.0f);
			else
				return;

			// Queues Idle to loop once the stop clip finishes.
			QueueAnimationController.Control(_player, (int)PlayerAnimations.Idle, true, 0.0f, 0.0f);
		}
	}
}
