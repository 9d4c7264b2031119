/*
 * Holds a Troy NPC frozen and recolored after a hit, then either sends it back to attacking or
 * destroys it. ControlNPC installs the shared stateless instance and resets the daze timer kept in
 * the NPC's own state. It also stops the animation, swaps the materials and plays the hit sound.
 * Update adds each frame's time to that timer. Once the timer passes DazeTime, Update chooses by
 * remaining life points, checked only at that moment.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace Game.Gameplay.NPCs
{
	internal sealed class TroyDazedStateAgent : IStateAgent<NPC>
	{
		/// <summary>
		/// Compared against a sum of the _deltaTime values passed to Update, so it uses their
		/// units.
		/// </summary>
		private const float DazeTime = 500f;
		
		private static readonly TroyDazedStateAgent mInstance = new TroyDazedStateAgent();
		
		private TroyDazedStateAgent()
		{
		}
		
		public static void ControlNPC(NPC _npc)
		{
			_npc.mStateAgent = mInstance;
			// Drops any child agent left by the previous state.
			_npc.mChildStateAgent = null;
			_npc.mState.mDazed.mElapsedTime = 0.0f;
			_npc.mOrientationLerpData.mLerpAmount = 0.0f;
			_npc.mAnimation.SetPlayState(false);
			DynamicModel model = _npc.mSceneModel as DynamicModel;
			model.ClearMaterials("Troy");
			// Slot 0 of the returned array gets the color: white with alpha 0 on the body here and
			// alpha 1 on the glow below.
			model.BindMaterial("Troy", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
			model.ClearMaterials("Glow");
			model.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
			_npc.Play3DCue("Hit");
		}

		void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
		{
			float elapsedTime = _npc.mState.mDazed.mElapsedTime + _deltaTime;
			
			// Past the limit the timer is not saved, since the NPC leaves this state on either
			// branch.
			if (elapsedTime > DazeTime)
			{
				if (_npc.mLifePoints > 0)
				{
					_npc.mAnimation.SetPlayState(true);

					NPCMaterialHelper.SetTroyMaterials(_npc.mEnergyMode, _npc.mSceneModel);

					TroyAttackingStateAgent.ControlNPC(_npc);
				}
				else
				{
					GameplayContext gameplayContext = _npc.mGameplayContext;

					// An offset of 1 unit up at scale 0.6 is combined with the NPC's display
					// transform to place the explosion on the model.
					Transform positionTransform;
					positionTransform.mOrientation = Quaternion.Identity;
					positionTransform.mTranslation = new Vector3(0, 1, 0);
					positionTransform.mScale = 0.6f;
					Transform displayTransform = default(Transform);
					Transform.Combine(ref positionTransform, ref _npc.mDynamicObject.mDisplayTransform, ref displayTransform);

					ExplosionEffectManager explosionManager = gameplayContext.GetManager<ExplosionEffectManager>();
					explosionManager.AddExplosion(ref displayTransform.mTranslation, ref displayTransform.mScale, 3);

					World world = gameplayContext.GetWorld("Main");
					GraphicsScene graphicsScene = world.mGraphicsScene;
					// The model and animation leave the graphics scene, and the collision and
					// dynamics objects leave the physics scene, before the NPC is dropped from its
					// manager.
					graphicsScene.Remove(_npc.mSceneModel as DynamicModel);
					graphicsScene.Remove(_npc.mAnimation);

					DynamicsScene dynamicsScene = world.mDynamicsScene;
					dynamicsScene.DetachCollidable(_npc.mCollidableAttachment);
					dynamicsScene.Remove(_npc.mCollidable);
					dynamicsScene.Remove(_npc.mDynamicObject);

					gameplayContext.GetManager<NPCManager>().RemoveNPC(_npc);
				}
			}
			else
			{
				_npc.mState.mDazed.mElapsedTime = elapsedTime;
			}
		}
	}
}
