/*
 * Holds what the gameplay code shares: managers found by their type, world layers found by name,
 * the cameras, input, vibration and saved positions. Subclasses fill the world layers in
 * CreateWorldLayers. PollWorldLoading and AreWorldsLoading then drive and test their loading, and
 * Play3DCue plays a sound placed relative to a layer's camera.
 */
using System;
using System.Collections.Generic;

using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Gameplay
{
    abstract class GameplayContext
    {

        /// <summary>
        /// Holds one instance per manager type. GetManager throws KeyNotFoundException for a type
        /// never added and returns null if the stored object is not a T.
        /// </summary>
        protected readonly Dictionary<Type, object> mManagers;
        protected readonly Dictionary<string, WorldLayer> mWorldLayers;

        public readonly FollowXCamera mFollowXCamera;
        /// <summary>
        /// Constructed around mFollowXCamera, so both cameras share that one follow camera
        /// instance.
        /// </summary>
        public readonly ShakeCamera mShakeCamera;

        readonly SoundManager mSoundManager;

        protected GameplayInput mInput;
        protected ControllerVibration mVibration;

        /// <summary>
        /// Both start at float.MaxValue for X and Y until a position is stored.
        /// </summary>
        public Vector2 mSavedSafePosition;
        public Vector2 mSavedDiedPosition;

        public GameplayContext(
            SoundManager _soundManager)
        {

            mSoundManager = _soundManager;

            mManagers = new Dictionary<Type, object>();
            mWorldLayers = new Dictionary<string, WorldLayer>();

            mSavedSafePosition = new Vector2(float.MaxValue, float.MaxValue);
            mSavedDiedPosition = new Vector2(float.MaxValue, float.MaxValue);

            mFollowXCamera = new FollowXCamera();
            mShakeCamera = new ShakeCamera(mFollowXCamera);

        }

        public GameplayInput Input
        {
            get
            {
                return (mInput);
            }
        }

        public ControllerVibration Vibration
        {
            get
            {
                return (mVibration);
            }
        }

        public T GetManager<T>()
            where T : class
        {
            return (mManagers[typeof(T)] as T);
        }

        public World GetWorld(
            string _layerName)
        {
            // An unknown layer name throws KeyNotFoundException from the dictionary.
            return (mWorldLayers[_layerName].mWorld);
        }

        public WorldLayer GetWorldLayer(
            string _layerName)
        {
            return (mWorldLayers[_layerName]);
        }

        public void PollWorldLoading()
        {

            Dictionary<string, WorldLayer>.ValueCollection worldLayers = this.mWorldLayers.Values;
            // Works the same as a foreach over the layers, polling each one in dictionary order.
            using (Dictionary<string, WorldLayer>.ValueCollection.Enumerator e = worldLayers.GetEnumerator())
            {
                if (e.MoveNext())
                {
                    do
                    {
                        e.Current.mWorld.PollLoading();
                    } while (e.MoveNext());
                }
            }

        }

        public bool AreWorldsLoading()
        {

            Dictionary<string, WorldLayer>.ValueCollection worldLayers = this.mWorldLayers.Values;
            using (Dictionary<string, WorldLayer>.ValueCollection.Enumerator e = worldLayers.GetEnumerator())
            {
                if (e.MoveNext())
                {
                    do
                    {
                        // Stops at the first layer that is still loading; with no layers the
                        // result is false.
                        if (e.Current.mWorld.IsLoading())
                        {
                            return (true);
                        }
                    } while (e.MoveNext());
                }
            }

            return (false);
        }

        public void Apply3DToCue(Cue _cue, string _worldLayer, ref Transform _emmiterTransform)
        {
            Vector3 cameraPosition = default(Vector3);
            Quaternion cameraOrientation = default(Quaternion);
            // The named layer's camera acts as the listener: its position and orientation are
            // passed along with the emitter's translation and orientation.
            SceneCamera camera = mWorldLayers[_worldLayer].mWorld.mGraphicsScene.mCamera;
            camera.GetPosition(out cameraPosition);
            camera.GetOrientation(out cameraOrientation);
            mSoundManager.Apply3DToCue(_cue, ref cameraPosition, ref cameraOrientation, ref _emmiterTransform.mTranslation, ref _emmiterTransform.mOrientation);
        }

        public Cue Play3DCue(string _cueName, string _worldLayer, ref Transform _emmiterTransform)
        {

            Cue cue = mSoundManager.mEffectsBank.GetCue(_cueName);
            // 3D settings are applied before Play so the cue starts at the right place. The cue is
            // returned so the caller can keep updating it or stop it.
            Apply3DToCue(cue, _worldLayer, ref _emmiterTransform);
            cue.Play();
            return (cue);

        }

        public abstract void CreateWorldLayers(
            GraphicsDevice _graphicsDevice,
            ThreadWorker _threadCoworker,
            AssetSession _assetSession);

    }

}
