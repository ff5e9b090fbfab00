/*
 * Scores how alike two strings are on a 0 to 1 scale, with Distance as its complement. The string
 * overload compares the two profile lists position by position and divides twice the matches by
 * the combined length of both lists. The dictionary overload computes cosine similarity from count
 * profiles through DotProduct and Norm, and the list-of-dictionary helpers do the same over
 * index-paired dictionaries.
 */
using System;
using System.Collections.Generic;

namespace MakeDiffs
{
    /// <summary>
    /// Like Cosine similarity, but simpler without TF/IDF and rounting to preserve memory
    /// </summary>
    class StringSimilarity : ShingleBased, INormalizedStringSimilarity
    {
        /// <summary>
        /// Set length of k-shingle (k-gram)
        /// </summary>
        /// <param name="k">length of each shingle</param>
        public StringSimilarity(int k) : base(k) { }



        /// <summary>
        /// Set length of k-shingle (k-gram) to default value
        /// </summary>
        public StringSimilarity() : base() { }

        /// <summary>
        /// Calculate similarity between two strings
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns>Similarity value from 0 to 1</returns>
        public double Similarity(string s1, string s2)
        {
            if (s1 == null) throw new ArgumentNullException("s1");
            if (s2 == null) throw new ArgumentNullException("s2");
			// Equal strings return 1.0 here, before the length check, so even equal strings
			// shorter than k score 1.
			if (s1.Equals(s2)) return 1.0;

            // Differing strings where either is shorter than k score 0.
            if (s1.Length < k || s2.Length < k)
                return 0;
			var profile1 = GetProfile3(s1);
			var profile2 = GetProfile3(s2);
            // E.g. lists of 3 and 4 entries agreeing at 2 positions give 4 / 7, about 0.571.
            return DotProduct3(profile1, profile2) / (profile1.Count + profile2.Count);
        }

        /// <summary>
        /// Euclidean length of the count vector, e.g. counts 2 and 1 give the square root of 5.
        /// </summary>
        static double Norm(IDictionary<string, int> profile)
        {
            double agg = 0;
            foreach (var pair in profile)
            {
                agg += 1.0 * pair.Value * pair.Value;
            }

            return Math.Sqrt(agg);
        }

        /// <summary>
        /// Treats every dictionary in the list as one vector, summing squared counts across all of
        /// them before taking the square root.
        /// </summary>
        static double Norm2(List<Dictionary<string, int>> profile)
        {
            double agg = 0;
            for (int i = 0; i < profile.Count; i++)
            {
                foreach (var pair in profile[i])
                {
                    agg += 1.0 * pair.Value * pair.Value;
                }
            }
            return Math.Sqrt(agg);
        }

        static double DotProduct(
			IDictionary<string, int> profile1,
			IDictionary<string, int> profile2
		)
        {
			var firstProfile = profile2;
			var secondProfile = profile1;

            // Iterates the smaller dictionary and looks its keys up in the larger; on a tie
            // profile2 is iterated.
            if (profile1.Count<profile2.Count)
            {
				firstProfile = profile1;
				secondProfile = profile2;
			}
             
			double agg = 0;
            foreach (var pair in firstProfile)
            {
                if (secondProfile.TryGetValue(pair.Key, out var value2))
                {
                    agg += 1.0 * pair.Value  * value2;
                }
            }
            return agg;
        }

        public double Distance(string s1, string s2)
        {
            return 1.0 - Similarity(s1, s2);
        }

        /// <summary>
        /// Cosine similarity: e.g. {ab:2, bc:1} and {ab:1, cd:1} give 2 / (sqrt 5 * sqrt 2), about
        /// 0.632.
        /// </summary>
        public double Similarity(IDictionary<string, int> profile1, IDictionary<string,int> profile2)
        {
            return DotProduct(profile1, profile2) / (Norm(profile1) * Norm(profile2));
		}

        static double DotProduct2(List<Dictionary<string, int>> profile1, List<Dictionary<string, int>> profile2)
        {
            double agg = 0;
            // Dictionaries are paired by index only up to the shorter list, so extra entries in
            // the longer list add nothing.
            for (int i = 0; i < Math.Min(profile1.Count, profile2.Count); i++)
            {
                Dictionary<string, int> firstProfile = profile2[i];
                Dictionary<string, int> secondProfile = profile1[i];

                if (profile1[i].Count < profile2[i].Count)
                {
                    firstProfile = profile1[i];
                    secondProfile = profile2[i];
                }

                foreach (var pair in firstProfile)
                {
                    if (secondProfile.TryGetValue(pair.Key, out int value2))
                    {
                        agg += 1.0 * pair.Value * value2;
                    }
                }
            }
            return agg;
        }

        static double DotProduct3(
            IList<string> profile1,
            IList<string> profile2
        )
        {
			double res = 0;
			for (int i = 0; i < Math.Min(profile1.Count, profile2.Count); i++)
			{
				var val1 = profile1[i];
				var val2 = profile2[i];
				if (val1.Equals(val2)) res++;
			}
			// Counts equal entries at the same index and doubles them, so dividing by both lengths
			// gives 1 for identical lists.
			return res*2;
        }
    }
}
