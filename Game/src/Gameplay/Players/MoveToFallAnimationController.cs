/*
 * Moves a player from a movement clip into a matching fall clip, then hands over to
 * QueueAnimationController to loop Fall. Each update returns without acting until the current clip
 * reaches a switch point. The controller may therefore stay installed over several frames.
 */
using BELRAVEL.Framework.Graphics;

namespace Game.Gameplay.Players
{
	internal sealed class MoveToFallAnimationController : IAnimationController
	{
		private static MoveToFallAnimationController mInstance = new MoveToFallAnimationController();
		
		public static void Control(Player _player)
		{
			_player.mAnimationController = mInstance;
		}
		
		void IAnimationController.Update(Player _player, ref float _deltaTime)
		{
			Animation anim = _player.mAnimation;

			float percentComplete;
			anim.mMainClipState.GetProgress(out percentComplete);
	
			// The idle-to-run start clips run to 80% before leaving for the run-start falls.
			if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartLeft))
			{
				if (percentComplete > 0.8f)
					anim.PlayClip((int)PlayerAnimations.RunStartToFallLeft, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying((int)PlayerAnimations.IdleToRunStartRight))
			{
				if (percentComplete > 0.8f)
					anim.PlayClip((int)PlayerAnimations.RunStartToFallRight, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying((int)PlayerAnimations.Run))
			{
				// Near the cycle's start or end the right fall clip is used, near the middle the
				// left one; any other progress waits.
				if (percentComplete < 0.05f || percentComplete > 0.95f)
					anim.PlayClip((int)PlayerAnimations.RunToFallRight, false, 0.0f, 0.0f);
				else if (percentComplete > 0.45f && percentComplete < 0.55f)
					anim.PlayClip((int)PlayerAnimations.RunToFallLeft, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (percentComplete < 0.05f || percentComplete > 0.95f)
				anim.PlayClip((int)PlayerAnimations.RunStartToFallRight, false, 0.0f, 0.0f);
			else if (percentComplete > 0.45f && percentComplete < 0.55f)
				anim.PlayClip((int)PlayerAnimations.RunStartToFallLeft, false, 0.0f, 0.0f);
			else
				return;

			// Reached only after a fall clip has started; Fall is queued to loop once that fall
			// clip is near its end.
			QueueAnimationController.Control(_player, (int)PlayerAnimations.Fall, true, 0.0f, 10.0f);
		}
	}
}
