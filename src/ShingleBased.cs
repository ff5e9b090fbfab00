using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// A similarity of two strings on a 0..1 scale; Distance is 1 - Similarity.
    /// </summary>
    internal interface INormalizedStringSimilarity
    {
        double Similarity(string s1, string s2);

        double Distance(string s1, string s2);
    }

    /// <summary>
    /// Base of the measures that compare strings by their k-character shingles (k-grams).
    /// </summary>
    internal abstract class ShingleBased
    {
        private const int DefaultK = 3;

        /// <summary>
        /// Length of each shingle.
        /// </summary>
        protected readonly int k;

        /// <exception cref="ArgumentOutOfRangeException">k is zero or negative.</exception>
        protected ShingleBased(int k)
        {
            if (k <= 0)
            {
                throw new ArgumentOutOfRangeException("k", "k should be positive.");
            }

            this.k = k;
        }

        protected ShingleBased()
            : this(DefaultK)
        {
        }

        /// <summary>
        /// The string's shingles in order of position: one for each start from 0 to Length - k.
        /// A string shorter than k gives an empty list.
        /// </summary>
        public IList<string> GetProfile3(string s)
        {
            int count = Math.Max(0, s.Length - k + 1);
            List<string> shingles = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                shingles.Add(s.Substring(i, k));
            }

            return shingles;
        }
    }
}
