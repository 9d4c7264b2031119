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
	
			// Start clips 1 and 2 run to 80% before leaving for falls 9 and 10.
			if (anim.IsClipPlaying(1))
			{
				if (percentComplete > 0.8f)
					anim.PlayClip(9, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying(2))
			{
				if (percentComplete > 0.8f)
					anim.PlayClip(10, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying(4))
			{
				// A run loop leaves only near 0%, 50% or 100% of its cycle so the fall clip
				// matches the foot pose; at any other point it waits for a later frame.
				if (percentComplete < 0.05f || percentComplete > 0.95f)
					anim.PlayClip(6, false, 0.0f, 0.0f);
				else if (percentComplete > 0.45f && percentComplete < 0.55f)
					anim.PlayClip(5, false, 0.0f, 0.0f);
				else
					return;
			}
			else if (percentComplete < 0.05f || percentComplete > 0.95f)
				anim.PlayClip(10, false, 0.0f, 0.0f);
			else if (percentComplete > 0.45f && percentComplete < 0.55f)
				anim.PlayClip(9, false, 0.0f, 0.0f);
			else
				return;

			// Reached only after a fall clip has started; clip 11 is queued to loop once that fall
			// clip is near its end.
			QueueAnimationController.Control(_player, 11, true, 0.0f, 10.0f);
		}
	}
}
