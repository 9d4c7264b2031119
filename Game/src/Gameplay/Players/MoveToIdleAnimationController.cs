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

			// Start clips play almost to the end (95%) before moving to stop clips 7 and 8.
			if (anim.IsClipPlaying(1))
			{
				if (percentComplete > 0.95f)
					anim.PlayClip(7, false, 0.0f, 10.0f);
				else
					return;
			}
			else if (anim.IsClipPlaying(2))
			{
				if (percentComplete > 0.95f)
					anim.PlayClip(8, false, 0.0f, 10.0f);
				else
					return;
			}
			else if (percentComplete < 0.05f || percentComplete > 0.95f)
				anim.PlayClip(8, false, 0.0f, 10.0f);
			else if (percentComplete > 0.45f && percentComplete < 0.55f)
				anim.PlayClip(7, false, 0.0f, 10.0f);
			else
				return;

			// Queues clip 0 to loop once the stop clip finishes.
			QueueAnimationController.Control(_player, 0, true, 0.0f, 0.0f);
		}
	}
}
