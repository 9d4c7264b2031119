/*
 * Tests the 2D dynamics. PolygonCollision is checked directly on axis-aligned boxes built by Box,
 * which supplies vertices and edge vectors. A full DynamicsScene is checked twice: a box falls and
 * comes to rest on static ground, and one step finds every overlapping pair among five squares.
 * The scene tests register a Profiler singleton and a coworker thread before building the scene,
 * and run each step as PrepareSimulation, SimulateFixedStep, EndSimulation in that order.
 */
using BELRAVEL;
using BELRAVEL.Common;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using Xunit;

namespace Core.Tests
{
    public class DynamicsTests
    {
        /// <summary>
        /// Corners go counter-clockwise from the min corner, and edge i is the next corner minus
        /// corner i. For (0, 0, 2, 2) the edges are (2,0), (0,2), (-2,0), (0,-2).
        /// </summary>
        private static Pile< Vector2 > Box( float _minX, float _minY, float _maxX, float _maxY, out Pile< Vector2 > _edges )
        {
            Vector2[] points = { new Vector2( _minX, _minY ), new Vector2( _maxX, _minY ), new Vector2( _maxX, _maxY ), new Vector2( _minX, _maxY ) };
            Pile< Vector2 > polygon = new Pile< Vector2 >( 4 );
            _edges = new Pile< Vector2 >( 4 );
            for ( int index = 0; index < 4; ++index )
            {
                polygon.Push( points[ index ] );
                _edges.Push( points[ ( index + 1 ) % 4 ] - points[ index ] );
            }
            return polygon;
        }

        private static bool Collide( Pile< Vector2 > _a, Pile< Vector2 > _edgesA, Pile< Vector2 > _b, Pile< Vector2 > _edgesB, Vector2 _centerDelta, out Vector2 _translation )
        {
            // B always sits at the origin in these tests, so the centre delta they pass is just
            // A's min corner, A's offset from B.
            return PolygonCollisions.PolygonCollision( _a, _edgesA, _b, _edgesB, ref _centerDelta, out _translation );
        }

        [Fact]
        public void PolygonCollisionSeparatesApartTouchingAndOverlappingBoxes()
        {
            Pile< Vector2 > edgesB, edgesA;
            Pile< Vector2 > boxB = Box( 0, 0, 2, 2, out edgesB );
            Vector2 translation;

            // A one-unit gap between the boxes: no collision.
            Assert.False( Collide( Box( 3, 0, 5, 2, out edgesA ), edgesA, boxB, edgesB, new Vector2( 3, 0 ), out translation ) );
            // Boxes that only share the edge at x = 2 count as colliding, with a zero separation.
            Assert.True( Collide( Box( 2, 0, 4, 2, out edgesA ), edgesA, boxB, edgesB, new Vector2( 2, 0 ), out translation ) );
            Assert.Equal( Vector2.Zero, translation );

            // A overlaps B's top by 0.5 and its right side by 1.5: the shorter way out is up.
            Assert.True( Collide( Box( 0.5f, 1.5f, 2.5f, 3.5f, out edgesA ), edgesA, boxB, edgesB, new Vector2( 0.5f, 1.5f ), out translation ) );
            // Components are compared to 4 decimal places.
            Assert.Equal( 0.0f, translation.X, 4 );
            Assert.Equal( 0.5f, translation.Y, 4 );

            // A, sunk 0.002 into B's top, reaches 0.001 past B's left edge (a seam between two
            // level surfaces): it is lifted, not pushed back.
            Assert.True( Collide( Box( -1.999f, 1.998f, 0.001f, 3.998f, out edgesA ), edgesA, boxB, edgesB, new Vector2( -1.999f, 1.998f ), out translation ) );
            Assert.Equal( 0.0f, translation.X, 4 );
            Assert.Equal( 0.002f, translation.Y, 4 );
        }

        [Fact]
        public void FallingObjectComesToRestOnStaticCollidableAndBothReportTheOther()
        {
            // The Profiler singleton is set before the coworker and scene are created.
            Singleton< Profiler >.SetInstance( new Profiler( null ) );
            using ( ThreadWorker coworker = new ThreadWorker( ProfileThreadType.GameUpdateCoworkerThread ) )
            {
                // Room for four of each object kind; the test uses two dynamic objects at most.
                DynamicsSceneParams sceneParams = new DynamicsSceneParams { mMaxDynamicObjects = 4, mMaxCollidableObjects = 4, mMaxCollidableAttachments = 4 };
                BoundingBox2D bounds = new BoundingBox2D { mMinPoint = new Vector2( -200, -200 ), mMaxPoint = new Vector2( 200, 200 ) };
                // The scene spans 400 by 400 units around the origin.
                DynamicsScene scene = new DynamicsScene( ref sceneParams, ref bounds, coworker );

                // Types are single bits; the second argument of AddCollidable is the mask of types
                // a collidable responds to.
                const ushort groundType = 1, boxType = 2;
                Transform groundTransform = new Transform();
                Transform.GetIdentity( ref groundTransform );
                Transform boxTransform = groundTransform;
                boxTransform.mTranslation.X = -3.0f;
                boxTransform.mTranslation.Y = 10.0f;

                // The static ground is 100 by 2, so its top is at y = 1. Its mask is 0, yet it
                // still reports the box it was hit by.
                Collidable ground = scene.AddCollidable( groundType, 0, CollisionResponseType.Static,
                    new[] { new Vector2( -50, -1 ), new Vector2( 50, -1 ), new Vector2( 50, 1 ), new Vector2( -50, 1 ) }, ref groundTransform );
                DynamicObject box = scene.AddDynamicObject( true, 1.0f, ref boxTransform );
                // The 2 by 2 box starts at (-3, 10) and responds only to the ground type.
                Collidable boxCollidable = scene.AddCollidable( boxType, groundType, CollisionResponseType.Normal,
                    new[] { new Vector2( -1, -1 ), new Vector2( 1, -1 ), new Vector2( 1, 1 ), new Vector2( -1, 1 ) }, ref boxTransform );
                scene.AttachCollidable( boxCollidable, box );
                // Slides across the quad tree leaf edge at x = 0 while it falls and lands.
                box.mVelocity.X = 2.0f;

                float alpha = 1.0f;
                // 500 fixed steps are enough for the box to fall, land and stop sliding.
                for ( int step = 0; step < 500; ++step )
                {
                    scene.PrepareSimulation();
                    scene.SimulateFixedStep();
                    scene.EndSimulation( ref alpha );
                }

                // At rest height is the ground top (1) plus half the box (1).
                Assert.Equal( 2.0f, box.mInternalTransform.mTranslation.Y, 2 );
                // 0.57 s of fall at 2 m/s and 5 units a meter: it lands at x = 2.7, then friction of its
                // weight (9.8 m/s^2) stops it within 0.2 m (1 unit).
                Assert.InRange( box.mInternalTransform.mTranslation.X, 3.6f, 3.8f );
                Assert.Equal( Vector2.Zero, box.mVelocity );
                // Each side records the other's type: the box sees the ground, and the ground sees
                // the box.
                Assert.Equal( groundType, scene.GetCollidedWithTypes( boxCollidable ) );
                Assert.Equal( boxType, scene.GetCollidedWithTypes( ground ) );
            }
        }

        [Fact]
        public void EveryOverlappingPairInALeafIsFound()
        {
            Singleton< Profiler >.SetInstance( new Profiler( null ) );
            using ( ThreadWorker coworker = new ThreadWorker( ProfileThreadType.GameUpdateCoworkerThread ) )
            {
                DynamicsSceneParams sceneParams = new DynamicsSceneParams { mMaxDynamicObjects = 5, mMaxCollidableObjects = 5, mMaxCollidableAttachments = 5 };
                BoundingBox2D bounds = new BoundingBox2D { mMinPoint = new Vector2( -200, -200 ), mMaxPoint = new Vector2( 200, 200 ) };
                DynamicsScene scene = new DynamicsScene( ref sceneParams, ref bounds, coworker );
                Vector2[] square = { new Vector2( -1, -1 ), new Vector2( 1, -1 ), new Vector2( 1, 1 ), new Vector2( -1, 1 ) };

                // Five collidables in one leaf: 0 overlaps 4 and 1 overlaps 2; 3 is apart.
                float[] positions = { 10, 30, 31, 50, 11 };
                Collidable[] collidables = new Collidable[ 5 ];
                for ( int index = 0; index < 5; ++index )
                {
                    Transform transform = new Transform();
                    Transform.GetIdentity( ref transform );
                    transform.mTranslation.X = positions[ index ];
                    transform.mTranslation.Y = 10.0f;
                    DynamicObject dynamicObject = scene.AddDynamicObject( false, 1.0f, ref transform );
                    // Each square's type is its own bit (1 << index), and mask 31 covers bits 0 to
                    // 4, so each result is the OR of the bits it hit. NoResponse means overlaps
                    // are detected but nothing is moved.
                    collidables[ index ] = scene.AddCollidable( (ushort) ( 1 << index ), 31, CollisionResponseType.NoResponse, square, ref transform );
                    scene.AttachCollidable( collidables[ index ], dynamicObject );
                }

                float alpha = 1.0f;
                scene.PrepareSimulation();
                scene.SimulateFixedStep();
                scene.EndSimulation( ref alpha );

                // Square 0 sees only square 4, at position 11.
                Assert.Equal( 1 << 4, scene.GetCollidedWithTypes( collidables[ 0 ] ) );
                Assert.Equal( 1 << 2, scene.GetCollidedWithTypes( collidables[ 1 ] ) );
                Assert.Equal( 1 << 1, scene.GetCollidedWithTypes( collidables[ 2 ] ) );
                // Square 3 at 50 touches nothing, so no bits are set.
                Assert.Equal( 0, scene.GetCollidedWithTypes( collidables[ 3 ] ) );
            }
        }
    }
}
