/*
 * Defines a base class for classification algorithms and a fixed registry of three of them, which
 * can be looked up by position or by name. Subclasses train a model from feature rows x and
 * per-item group lists y. CheckInput checks those lists and returns an error message, or null when
 * they are acceptable. The static helpers read each registered method in registry order, so index
 * j means the same method in GetAllNames, GetAllSubParameters and Get.
 */
using BasicLib.Param;
using BasicLib.Util;
using System.Linq;

namespace Utils.Num.Classification
{
    public abstract class ClassificationMethod
    {
        /// <summary>
        /// Shared single instances; their order here fixes every index the static helpers use.
        /// </summary>
        private static readonly ClassificationMethod[] allMethods = {
                                                                        new SvmClassification(),
                                                                        new KnnClassification(),
                                                                        new FisherLdaClassification()
                                                                    };

        public abstract ClassificationModel Train(double[][] x, int[][] y, int ngroups, Parameters param);
        public abstract Parameters GetParameters();
        public abstract string GetName();

        internal string CheckInput(double[][] x, int[][] y, int ngroups)
        {
            if (ngroups < 2)
            {
                return "Number of groups has to be at least two.";
            }
            foreach (int[] yi in y)
            {
                if (yi.Length == 0)
                {
                    return "There are unassigned items";
                }
                // Sorts each item's group list in place, so the caller's y is modified.
                System.Array.Sort(yi);
            }
            int[] uniqueValues = ArrayUtils.UniqueValues(ArrayUtils.Concat(y));
            // Passes only if the unique labels, in returned order, are exactly 0, 1, …, k-1;
            // labels 0, 1, 3 fail at position 2.
            for (int i = 0; i < uniqueValues.Length; i++)
            {
                if (uniqueValues[i] != i)
                {
                    return "At least one group has no training example.";
                }
            }
            // Catches unused top groups: ngroups 3 with labels only 0 and 1 fails here.
            if (uniqueValues.Length < ngroups)
            {
                return "At least one group has no training example.";
            }
            return null;
        }

        public static string[] GetAllNames()
        {
            string[] result = new string [allMethods.Length];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = allMethods[j].GetName();
            }
            return result;
        }

        public static Parameters[] GetAllSubParameters()
        {
            Parameters[] result = new Parameters [allMethods.Length];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = allMethods[j].GetParameters();
            }
            return result;
        }

        /// <summary>
        /// An index outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public static ClassificationMethod Get(int index)
        {
            return allMethods[index];
        }

        public static ClassificationMethod GetByName(string name)
        {
            // Returns the first exact, case-sensitive name match and throws if no name matches.
            foreach (ClassificationMethod method in allMethods.Where(method => method.GetName().Equals(name)))
            {
                return method;
            }
            throw new System.Exception("Unknown type: " + name);
        }
    }
}
