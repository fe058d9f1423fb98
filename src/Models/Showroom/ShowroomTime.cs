using System;

namespace BRIREREL.Models.Showroom
{
    /// <summary>
    /// UTC normalisation for the showroom's DateTime comparisons, so that
    /// timestamps of different kinds are compared as the same instant.
    /// </summary>
    public static class ShowroomTime
    {
        /// <summary>
        /// Two update timestamps closer than this count as EQUAL.
        /// </summary>
        public static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(2);

        /// <summary>
        /// Normalises <paramref name="value"/> to an UTC-kind DateTime.
        /// </summary>
        /// <param name="value">The timestamp to normalise. It may be UTC-kind,
        /// Local-kind, or unspecified.</param>
        /// <returns><paramref name="value"/> with kind Utc.</returns>
        public static DateTime AsUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

        /// <summary>
        /// Compares two update timestamps: EQUAL within <see cref="Tolerance"/>,
        /// else chronological — BOTH UTC-normalised.
        /// </summary>
        /// <param name="a">The first timestamp.</param>
        /// <param name="b">The second timestamp.</param>
        /// <returns>0 when they differ by less than <see cref="Tolerance"/>;
        /// -1 when <paramref name="a"/> is earlier; 1 when it is later.</returns>
        public static int Compare(DateTime a, DateTime b)
        {
            // The tolerance check runs first, so stamps 1 ms apart compare as 0. An
            // Unspecified-kind value is relabelled as UTC without shifting its clock time.
            if ((AsUtc(a) - AsUtc(b)).Duration() < Tolerance) return 0;

            // This line is reached only when the gap is at least Tolerance.
            return AsUtc(a).CompareTo(AsUtc(b));
        }
    }
}
