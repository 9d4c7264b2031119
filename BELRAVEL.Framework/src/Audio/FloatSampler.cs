using System;

namespace BELRAVEL.Framework.Audio
{
	/// <summary>
	/// Keeps the last N values added. Until N values have come in since a reset, the spread reads
	/// as the big or small delta the reset chose.
	/// </summary>
	public sealed class FloatSampler
	{
		private readonly float[] mSamples;
		private int mNextIndex;
		private int mSampleCount;
		private float mResetDelta;

		public FloatSampler( int _sampleCount )
		{
			mSamples = new float[_sampleCount];
			ResetToSmallDelta();
		}

		public void AddSample( ref float _sample )
		{
			mSamples[mNextIndex] = _sample;
			mNextIndex = ( mNextIndex + 1 ) % mSamples.Length;
			++mSampleCount;
		}

		public void ResetToBigDelta()
		{
			Reset( float.MaxValue );
		}

		public void ResetToSmallDelta()
		{
			Reset( 0.0f );
		}

		/// <summary>
		/// The largest sample minus the smallest.
		/// </summary>
		public void GetMinMaxDelta( out float _minMaxDelta )
		{
			if( mSampleCount < mSamples.Length )
			{
				_minMaxDelta = mResetDelta;
				return;
			}

			float min = mSamples[0];
			float max = min;
			for( int i = 1; i < mSamples.Length; ++i )
			{
				min = Math.Min( min, mSamples[i] );
				max = Math.Max( max, mSamples[i] );
			}
			_minMaxDelta = max - min;
		}

		private void Reset( float _delta )
		{
			mResetDelta = _delta;
			mSampleCount = 0;
			mNextIndex = 0;
		}
	}
}
