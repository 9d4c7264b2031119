/*
 * Drives cannon props through one shared agent instance. ControlProp attaches that instance to a
 * prop and seeds its cannon state. Each Update then advances the prop's shot timer. When the timer
 * passes the interval, a projectile is fired, but only if the projectile pool has room and the
 * closest human player is within a squared distance of 200. A shot spawns the projectile at a
 * muzzle transform built from fixed offsets, along with a cloud sprite effect, an animation and a
 * sound. Every mEnergyFlipInterval elapsed intervals, the energy mode toggles between its two
 * values. The glow tint follows that mode.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using Game.Gameplay.Players;
using Game.Gameplay.NPCs;

namespace Game.Gameplay.Props
{
    internal sealed class CannonStateAgent : IStateAgent<Prop>
    {
        #region Private, Constant, Static Fields

        /// <summary>
        /// The agent has no per-prop fields, so one instance serves every cannon; each cannon's
        /// data lives in its own _prop.mState.mCannon.
        /// </summary>
        private static readonly CannonStateAgent mInstance = new CannonStateAgent();

        #endregion

        #region Construction

        private CannonStateAgent()
        {}

        #endregion

        #region Private, Static Methods

        /// <summary>
        /// _startElapsedTime staggers cannons that share an interval. With an interval of 2 and a
        /// start of 1, the first shot fires once about 1 more unit has elapsed, because Update
        /// fires only when elapsed time exceeds the interval.
        /// </summary>
        public static void ControlProp( Prop _prop, Vector2 _shootVelocity, float _shootInterval, ushort _energyFlipInterval, EnergyMode _energyMode, float _startElapsedTime )
        {
            _prop.mStateAgent = mInstance;
            _prop.mState.mCannon.mShootVelocity = _shootVelocity;
            _prop.mState.mCannon.mShootInterval = _shootInterval;
            _prop.mState.mCannon.mShootElapsedTime = _startElapsedTime;
            _prop.mState.mCannon.mEnergyFlipCount = 0;
            _prop.mState.mCannon.mEnergyFlipInterval = _energyFlipInterval;
            _prop.mState.mCannon.mEnergyMode = _energyMode;
            _prop.mOrientationLerpData.mLerpAmount = 0.0f;
            
            // Set starting animation.
            Animation animation = _prop.mAnimation;
            // Any vertical component selects the upward clip, and pure horizontal velocity selects
            // the side clip. This is the same split Update makes per shot, except that Update also
            // looks at the sign.
            if ( _shootVelocity.Y != 0.0f )
            {
                animation.PlayClip( "ShootUp", false, 1.0f, 0.0f );
            }
            else
            {
                animation.PlayClip( "Shoot", false, 1.0f, 0.0f );
            }

            // Sets the tint for the starting energy mode straight away. Update only refreshes it
            // in the second half of each interval.
            UpdateGlowMaterial( _prop );
        }

        void IStateAgent<Prop>.Update( Prop _prop, ref float _deltaTime )
        {
            _prop.mState.mCannon.mShootElapsedTime += _deltaTime;
            // This is the fraction of the interval that has elapsed. For example, 1.2 elapsed of a
            // 2.0 interval gives 0.6.
            float percent = _prop.mState.mCannon.mShootElapsedTime / _prop.mState.mCannon.mShootInterval;
            
            // The glow is rebound only past the halfway point. After a mode flip at the end of an
            // interval, the old tint therefore stays through the first half of the next interval,
            // and the new tint appears from the midpoint on.
            if ( percent > 0.5f )
            {
                UpdateGlowMaterial( _prop );
            }

            // Is it time to shoot?
            if ( _prop.mState.mCannon.mShootElapsedTime > _prop.mState.mCannon.mShootInterval )
            {
                GameplayContext gameplayContext = _prop.mGameplayContext;
                
                // Is the player within a valid projectile spawn distance?
                PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
                float distanceSquared;
                // Only the squared distance output is used. It is measured from the cannon's model
                // translation to the closest human player.
                playerManager.GetClosestPlayer( ref ((StaticModel)_prop.mSceneModel).mTransform.mTranslation, PlayerTypes.Human, out distanceSquared );

                ProjectileManager projectileManager = gameplayContext.GetManager<ProjectileManager>();

                // With a full projectile pool or no human player within a squared distance of 200
                // the shot is skipped, but the timer and energy flip count still advance below.
                if ( !projectileManager.IsFull() && distanceSquared < 200.0f )
                {
                    Animation animation = _prop.mAnimation;

                    // Define the transform from prop to bone parent.
                    Transform transformA;
                    transformA.mOrientation = Quaternion.Identity;
                    transformA.mTranslation = new Vector3( 0.0f, 1.6f, -2.5f );
                    transformA.mScale = 0.45f;

                    // Define the transform from projectile spawn location to bone parent.
                    Transform transformB;
                    transformB.mScale = 1.0f;
                    // Horizontal shooters spawn right at the bone parent. Any other velocity, such
                    // as pure vertical, uses a pitched and offset spawn point.
                    if ( _prop.mState.mCannon.mShootVelocity.X != 0.0f )
                    {
                        transformB.mOrientation = Quaternion.Identity;
                        transformB.mTranslation = Vector3.Zero;
                    }
                    else
                    {
                        transformB.mOrientation = Quaternion.CreateFromYawPitchRoll( 0.0f, MathHelper.PiOver2, 0.0f );
                        transformB.mTranslation = new Vector3( 0.0f, 1.62f, -1.74f );
                    }

                    // Combine transforms.
                    Transform transformC = new Transform();
                    Transform.Combine( ref transformA, ref transformB, ref transformC );

                    // Combine with prop transform.
                    Transform transform = new Transform();
                    // The local chain is combined first and the prop's model transform applied
                    // last, which yields the spawn transform in world space.
                    Transform.Combine( ref transformC, ref ((StaticModel)_prop.mSceneModel).mTransform, ref transform ); // bone to  projectile

                    // Calculate projectile roll.
                    float spriteRoll = (float)System.Math.Atan2(
                        -_prop.mState.mCannon.mShootVelocity.X, 
                        _prop.mState.mCannon.mShootVelocity.Y );

                    // This replaces the combined orientation with a roll-only one aimed along the
                    // velocity. For example, velocity (0,1) gives roll 0, (1,0) gives -π/2 and
                    // (-1,0) gives π/2. These match the effect rolls chosen below.
                    Quaternion.CreateFromYawPitchRoll( 0.0f, 0.0f, spriteRoll, out transform.mOrientation );

                    // Create projectile.
                    projectileManager.AddProjectile( ref _prop.mState.mCannon.mShootVelocity, ref transform, _prop.mState.mCannon.mEnergyMode );

                    // Determine sprite effect roll and clip name.
                    float roll;
                    string clipName;
                    // Y is tested before X, so any velocity with a nonzero Y uses the upward clip
                    // and a vertical roll, even if X is also nonzero.
                    if ( _prop.mState.mCannon.mShootVelocity.Y < 0.0f )
                    {
                        roll = MathHelper.Pi;
                        clipName = "ShootUp";
                    }
                    else if ( _prop.mState.mCannon.mShootVelocity.Y > 0.0f )
                    {
                        roll = 0.0f;
                        clipName = "ShootUp";
                    }
                    else if ( _prop.mState.mCannon.mShootVelocity.X < 0.0f )
                    {
                        roll = MathHelper.PiOver2;
                        clipName = "Shoot";
                    }
                    else
                    {
                        roll = -MathHelper.PiOver2;
                        clipName = "Shoot";
                    }

                    // Combine muzzle flare effect transforms.
                    Transform transformD;
                    transformD.mOrientation = Quaternion.Identity;
                    transformD.mTranslation = new Vector3( 0.0f, 0.0f, -0.6f );
                    transformD.mScale = 1.5f;

                    Transform transformE = new Transform();
                    // The flare sits 0.6 along local -Z of the projectile transform, at 1.5 times
                    // its scale. That transform now carries the roll-only orientation set above.
                    Transform.Combine( ref transformD, ref transform, ref transformE );

                    // Create muzzle flare sprite.
                    gameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffect( "Cloud", ref transformE.mTranslation, ref transformE.mScale, ref roll );

                    // Play animation.
                    animation.ClearClips();
                    // Clearing the clips first makes each shot restart the shoot clip from the
                    // beginning.
                    animation.PlayClip( clipName, false, 0.0f, 0.0f );
            
                    // Play shoot sound.
                    _prop.Play3DCue( "CannonFire" );
                }

                // Reset elapsed time - in case of overflow.
                do
                {
                    // Subtracts one interval per pass until the remainder fits, while at most one
                    // shot is fired per update. For example, an interval of 1 and an elapsed time
                    // of 2.3 take two passes, leave 0.3 and add 2 to the flip count.
                    _prop.mState.mCannon.mShootElapsedTime -= _prop.mState.mCannon.mShootInterval;
                    _prop.mState.mCannon.mEnergyFlipCount++;

                    // The count runs 1 through the flip interval and resets on equality, so with
                    // an interval of 3 the mode toggles after every third elapsed interval.
                    if ( _prop.mState.mCannon.mEnergyFlipCount == _prop.mState.mCannon.mEnergyFlipInterval )
                    {
                        _prop.mState.mCannon.mEnergyFlipCount = 0;
                        // Adding one modulo 2 toggles between the enum values 0 and 1: 0 becomes
                        // 1, and 1 becomes 0.
                        _prop.mState.mCannon.mEnergyMode = (EnergyMode)( ( (byte)_prop.mState.mCannon.mEnergyMode + 1 ) % 2 );
                    }
                }
                while ( _prop.mState.mCannon.mShootElapsedTime > _prop.mState.mCannon.mShootInterval );
            }
        }

        /// <summary>
        /// Clears the Glow bindings and binds the material again, setting its first input to a
        /// reddish tint in Red mode and a cyan tint in any other mode. Update calls this every
        /// frame during the second half of an interval.
        /// </summary>
        private static void UpdateGlowMaterial( Prop _prop )
        {
            SceneModel sceneModel = _prop.mSceneModel;
            sceneModel.ClearMaterials( "Glow" );

            if ( _prop.mState.mCannon.mEnergyMode == EnergyMode.Red )
            {
                Vector4[] inputs = sceneModel.BindMaterial( "Glow", "SkinnedColoredOpaque" );
                inputs[ 0 ] = new Vector4( 1.0f, 0.5f, 0.5f, 0.0f );
            }
            else
            {
                Vector4[] inputs = sceneModel.BindMaterial( "Glow", "SkinnedColoredOpaque" );
                inputs[ 0 ] = new Vector4( 0.2f, 1.0f, 1.0f, 0.0f );
            }
        }

        #endregion
    }
}
