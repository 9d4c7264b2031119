using System;

namespace BELRAVEL
{
    /// <summary>
    /// Branch-free helpers: tests give 1 or 0 so callers can select by multiplying.
    /// </summary>
    public static unsafe class BELRAVELUtil
    {
        public static Int32 BoolToInt( Boolean* _value )
        {
            return *(Byte*) _value;
        }

        public static void IntBoolToFloat( Int32 _value, ref Single _result )
        {
            _result = _value;
        }

        public static Boolean IsNotZero( Single* _value )
        {
            return *_value != 0.0f;
        }

        /// <summary>
        /// 1 when the value is above zero, else 0 (zero itself is not positive).
        /// </summary>
        public static Int32 IsPositive( Single* _value )
        {
            Boolean isPositive = *_value > 0.0f;
            return BoolToInt( &isPositive );
        }

        public static Int32 IsLessThan( ref Single _value, ref Single _than )
        {
            Boolean isLess = _value < _than;
            return BoolToInt( &isLess );
        }

        public static Int32 IsMoreThan( ref Single _value, ref Single _than )
        {
            Boolean isMore = _value > _than;
            return BoolToInt( &isMore );
        }

        public static void AbsoluteValue( Single* _value, out Single _result )
        {
            _result = Math.Abs( *_value );
        }

        public static void AbsoluteValue( ref Single _value, out Single _result )
        {
            _result = Math.Abs( _value );
        }

        /// <summary>
        /// Velocity toward a target _distance away: _maxSpeed while farther than _range, then
        /// slowing in proportion to the distance left. For example, range 30 and max speed 10
        /// give 10 at 60 and 5 at 15.
        /// </summary>
        public static void Decelerate( Single* _distance, ref Single _range, ref Single _maxSpeed, ref Single _velocity )
        {
            Single ratio = Math.Min( 1.0f, Math.Max( -1.0f, *_distance / _range ) );
            _velocity = ratio * _maxSpeed;
        }

        /// <summary>
        /// Touching boxes count as overlapping.
        /// </summary>
        public static Boolean Overlaps( ref BoundingBox2D _boxA, ref BoundingBox2D _boxB )
        {
            return ( _boxA.mMinPoint.X <= _boxB.mMaxPoint.X ) & ( _boxB.mMinPoint.X <= _boxA.mMaxPoint.X )
                 & ( _boxA.mMinPoint.Y <= _boxB.mMaxPoint.Y ) & ( _boxB.mMinPoint.Y <= _boxA.mMaxPoint.Y );
        }

        public static Boolean Contains( ref BoundingBox2D _box, ref Single _x, ref Single _y )
        {
            return ( _box.mMinPoint.X <= _x ) & ( _x <= _box.mMaxPoint.X )
                 & ( _box.mMinPoint.Y <= _y ) & ( _y <= _box.mMaxPoint.Y );
        }
    }
}
