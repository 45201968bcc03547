/*
 * Keeps a window of 30 RacingSpan entries ahead, with index 0 the nearest, plus the span last
 * passed. Callers advance it with PassedSpan, which copies slot 0 into the passed slot, and then
 * ShuffleDown, which moves every entry down one place. The order matters: reversing it would
 * record the old slot 1 as passed.
 */
namespace QuaroLia
{
    public class RacingLine
    {
        public const int k_length = 30;
        private RacingSpan m_passedLine;
        private RacingSpan[] m_racingSpans = new RacingSpan[k_length];
        public RacingLine() { }
        public RacingSpan GetPrev()
        {
            return m_passedLine;
        }

        public int GetPrevSpanIndex()
        {
            return m_passedLine.TrackSpan;
        }

        public float GetPrevSpanLine()
        {
            return m_passedLine.Line;
        }

        public void PassedSpan()
        {
            m_passedLine = m_racingSpans[ 0 ];
        }

        public void SetPrev( RacingSpan span )
        {
            m_passedLine = span;
        }

        /// <summary>
        /// Returns the live array, so writes through it change this line.
        /// </summary>
        public RacingSpan[] GetRacingLine()
        {
            return m_racingSpans;
        }

        /// <summary>
        /// The index must be 0 to k_length - 1.
        /// </summary>
        public void Set( int index, RacingSpan value )
        {
            m_racingSpans[ index ] = value;
        }

        public void SetLine( int index, float line )
        {
            m_racingSpans[ index ].Line = line;
        }

        public void SetTime( int index, float time )
        {
            m_racingSpans[ index ].Time = time;
        }

        public RacingSpan Get( int index )
        {
            return m_racingSpans[ index ];
        }

        public int GetSpanIndex( int index )
        {
            return m_racingSpans[ index ].TrackSpan;
        }

        public float GetMaxSpeed( int index )
        {
            return m_racingSpans[ index ].MaxSpeed;
        }

        public float GetLine( int index )
        {
            return m_racingSpans[ index ].Line;
        }

        public ServerCar.SpanBlockers GetBlockers( int index )
        {
            return m_racingSpans[ index ].Blocked;
        }

        public RacingSpan Next
        {
            get { return m_racingSpans[ 0 ]; }
        }
        public RacingSpan NextNext
        {
            get { return m_racingSpans[ 1 ]; }
        }

        public RacingSpan Last
        {
            get { return m_racingSpans[ k_length - 1 ];  }
        }

        /// <summary>
        /// The last slot keeps its old value, so after a shuffle slots 28 and 29 hold the same
        /// entry until the caller sets slot 29.
        /// </summary>
        public void ShuffleDown()
        {
            for ( int ii = 1; ii < k_length; ++ii )
            {
                m_racingSpans[ ii - 1 ] = m_racingSpans[ ii ];
            }
        }

        /// <summary>
        /// Checks the first min(numSpans, 30) spans and stops at the first whose MaxSpeed is below
        /// speed; e.g. speed 50 with spans of 60 then 45 returns true at index 1, and a numSpans of
        /// 0 gives false.
        /// </summary>
        public bool IsRacingLineSlowerThanSpeed( float speed, int numSpans )
        {
            // Is our racing line ahead lowering our top speed ( and therefore we don't need to look at everything that's going faster than us )
            for ( int ii = 0; ii < k_length && ii < numSpans; ++ii )
            {
                if ( m_racingSpans[ ii ].MaxSpeed < speed )
                    return true;
            }
            return false;
        }
    }
}
