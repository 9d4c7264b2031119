using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    public sealed partial class DynamicsScene
    {
        private partial class DynamicsEngine
        {
            /// <summary>
            /// Marks each collided pair in both collided-with masks and gathers, per collidable,
            /// how far the response moves it. Only Normal collidables move, by the whole
            /// translation against a fixed one or by half against another Normal one; a
            /// NoResponse side moves neither. Per axis, the largest move of any pair is kept.
            /// </summary>
            private unsafe void SetCollidableTranslations()
            {
                Vector2[] translations = mCollidables_CollisionTranslationArray;
                UInt16[] collidedWith = mScene.mCollidables_CollidedWithArray;
                Pile< CollidedPair > collidedPairs = mCollidedPairs;

                Array.Clear( translations, 0, translations.Length );

                for ( Int32 index = 0; index < collidedPairs.Count; ++index )
                {
                    CollidedPair pair = collidedPairs[ index ];
                    collidedWith[ pair.mCollidableA ] |= pair.mCollisionTypeB;
                    collidedWith[ pair.mCollidableB ] |= pair.mCollisionTypeA;

                    Boolean hasResponse = ( pair.mResponseTypeA != CollisionResponseType.NoResponse ) && ( pair.mResponseTypeB != CollisionResponseType.NoResponse );
                    Boolean movesA = hasResponse && ( pair.mResponseTypeA == CollisionResponseType.Normal );
                    Boolean movesB = hasResponse && ( pair.mResponseTypeB == CollisionResponseType.Normal );
                    Vector2 translation = pair.mTranslation * ( ( movesA && movesB ) ? 0.5f : 1.0f );

                    if ( movesA )
                    {
                        fixed ( Vector2* translationPtr = &translations[ pair.mCollidableA ] )
                        {
                            SetCollisionTranslationValue( &translation.X, &translationPtr->X );
                            SetCollisionTranslationValue( &translation.Y, &translationPtr->Y );
                        }
                    }

                    if ( movesB )
                    {
                        translation = -translation;

                        fixed ( Vector2* translationPtr = &translations[ pair.mCollidableB ] )
                        {
                            SetCollisionTranslationValue( &translation.X, &translationPtr->X );
                            SetCollisionTranslationValue( &translation.Y, &translationPtr->Y );
                        }
                    }
                }
            }
        }

        private sealed partial class CollisionResponseTask
        {
            /// <summary>
            /// Moves each attached dynamic object out by its collidable's translation. On an axis
            /// that was moved, the velocity is stopped when it pointed against the move, and
            /// otherwise limited to the speed of the move. An object pushed up stands on ground:
            /// unless an impulse drives it along X, friction of its weight slows it to rest.
            /// </summary>
            public unsafe void Execute()
            {
                Single velocityDeltaTime = mFixedDeltaTime * 0.001f * DynamicsScene.Meter;
                Single frictionDeltaTime = mFixedDeltaTime * 0.001f * mGravitationalAccel;
                Pile< CollidableAttachment > workPile = mWorkPile;
                Int32 count = workPile.Count;

                for ( Int32 index = mArrayStartIndex; index < count; index += 2 )
                {
                    CollidableAttachment attachment = workPile[ index ];
                    DynamicObject dynamicObject = attachment.mTransformedObject as DynamicObject;

                    if ( dynamicObject == null )
                    {
                        continue;
                    }

                    Vector2 translation = mTranslationArray[ attachment.mCollidable.mContainerIndex ];
                    dynamicObject.mInternalTransform.mTranslation.X += translation.X;
                    dynamicObject.mInternalTransform.mTranslation.Y += translation.Y;

                    fixed ( Vector2* velocityPtr = &dynamicObject.mVelocity )
                    {
                        Single* axisTranslation = &translation.X;
                        Single* axisVelocity = &velocityPtr->X;

                        for ( Int32 axis = 0; axis < 2; ++axis, ++axisTranslation, ++axisVelocity )
                        {
                            if ( BELRAVELUtil.IsNotZero( axisTranslation ) )
                            {
                                Single moveVelocity = *axisTranslation / velocityDeltaTime;
                                ResolveVelocity( axisVelocity, axisTranslation, &moveVelocity, out *axisVelocity );
                            }
                        }
                    }

                    if ( translation.Y > 0.0f && dynamicObject.mImpulse.mTimeLeftX <= 0.0f )
                    {
                        Single speed = Math.Max( Math.Abs( dynamicObject.mVelocity.X ) - frictionDeltaTime, 0.0f );
                        dynamicObject.mVelocity.X = Math.Sign( dynamicObject.mVelocity.X ) * speed;
                    }
                }
            }
        }
    }
}
