using System;

namespace QuaroLia.Helpers
{
    /// <summary>
    /// Guard helpers that check each value passed in order and throw on the first one that fails,
    /// so later values are not examined; an empty argument list passes every check because the loop
    /// never runs.
    /// </summary>
    public static class ArgCheck
    {
        /// <summary>
        /// Value-type arguments arrive boxed and are never null, so only reference or nullable
        /// values can make this throw.
        /// </summary>
        public static void NotNull(params object[] args)
        {
            foreach (var arg in args)
            {
                if (arg is null)
                {
                    throw new ArgumentNullException(nameof(arg));
                }
            }
        }

        /// <summary>
        /// Both bounds are inclusive: with min 1 and max 12, the values 1 and 12 pass while 0 or 13
        /// throw. Each byte is widened to int before the comparison.
        /// </summary>
        public static void InRange(int min, int max, params byte[] args)
        {
            foreach (byte arg in args)
            {
                if (arg < min || arg > max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be in range {min}-{max}");
                }
            }
        }

        public static void InRange(int min, int max, params int[] args)
        {
            foreach (int arg in args)
            {
                if (arg < min || arg > max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be in range {min}-{max}");
                }
            }
        }

        /// <summary>
        /// Comparing uint with int widens both sides to long, so a negative min compares exactly;
        /// with min -5 and max 10, a value of 0 passes instead of the bound wrapping to a huge
        /// unsigned number.
        /// </summary>
        public static void InRange(int min, int max, params uint[] args)
        {
            foreach (uint arg in args)
            {
                if (arg < min || arg > max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be in range {min}-{max}");
                }
            }
        }

        /// <summary>
        /// Float bounds are inclusive as well, and the failing value goes into the exception's
        /// actual-value slot as a boxed float.
        /// </summary>
        public static void InRange(float min, float max, params float[] args)
        {
            foreach (float arg in args)
            {
                if (arg < min || arg > max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be in range {min}-{max}");
                }
            }
        }

        /// <summary>
        /// The upper bound is exclusive: with max 4, the value 3 passes and 4 throws.
        /// </summary>
        public static void LessThan(int max, params byte[] args)
        {
            foreach (byte arg in args)
            {
                if (arg >= max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be less than {max}");
                }
            }
        }

        public static void LessThan(int max, params int[] args)
        {
            foreach (int arg in args)
            {
                if (arg >= max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be less than {max}");
                }
            }
        }

        /// <summary>
        /// As in the uint InRange, both sides widen to long, so max 0 rejects every uint value
        /// given.
        /// </summary>
        public static void LessThan(int max, params uint[] args)
        {
            foreach (uint arg in args)
            {
                if (arg >= max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be less than {max}");
                }
            }
        }

        public static void LessThan(float max, params float[] args)
        {
            foreach (float arg in args)
            {
                if (arg >= max)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be less than {max}");
                }
            }
        }

        /// <summary>
        /// The lower bound is exclusive: with min 0, a byte of 0 throws and 1 passes, so min 0
        /// demands a positive value.
        /// </summary>
        public static void GreaterThan(int min, params byte[] args)
        {
            foreach (byte arg in args)
            {
                if (arg <= min)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be greater than {min}");
                }
            }
        }

        public static void GreaterThan(int min, params int[] args)
        {
            foreach (int arg in args)
            {
                if (arg <= min)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be greater than {min}");
                }
            }
        }

        public static void GreaterThan(int min, params uint[] args)
        {
            foreach (uint arg in args)
            {
                if (arg <= min)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be greater than {min}");
                }
            }
        }

        /// <summary>
        /// The comparison is strict: with min 0.5f, the value 0.5f itself throws while 0.51f
        /// passes.
        /// </summary>
        public static void GreaterThan(float min, params float[] args)
        {
            foreach (float arg in args)
            {
                if (arg <= min)
                {
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Value must be greater than {min}");
                }
            }
        }
    }
}
