/*
 * Defines an abstract classifier whose subclasses return one score per class. The base class turns
 * those scores into either one chosen class or the set of classes with positive scores. It also
 * saves a model to a file with binary serialization and loads it back, checking each type named in
 * the file against a fixed list.
 */
using BasicLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Utils.Num.Classification
{
    [Serializable]
    public abstract class ClassificationModel
    {
        public abstract double[] PredictStrength(double[] x);

        public int PredictClass(double[] x)
        {
            double[] scores = PredictStrength(x);
            return ArrayUtils.MaxInd(scores);
        }

        public int[] PredictClasses(double[] x)
        {
            double[] scores = PredictStrength(x);
            List<int> pos = new List<int>();
            for (int i = 0; i < scores.Length; i++)
            {
                // Only scores strictly above zero count, so scores {0.5, 0, -1, 2} give {0, 3},
                // and all-nonpositive scores give an empty array.
                if (scores[i] > 0)
                {
                    pos.Add(i);
                }
            }
            return pos.ToArray();
        }

        public void Write(string filePath)
        {
            // FileMode.Create replaces any existing file at the path.
            Stream outputStream = File.Open(filePath, FileMode.Create);
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.Serialize(outputStream, this);
            outputStream.Close();
        }

        public static ClassificationModel Read(string filePath)
        {
            Stream inputStream = File.Open(filePath, FileMode.Open);
            BinaryFormatter bFormatter = new BinaryFormatter();
            // The binder is set before Deserialize so it sees every type the stream names.
            bFormatter.Binder = new ModelBinder();
            ClassificationModel result = (ClassificationModel)bFormatter.Deserialize(inputStream);
            inputStream.Close();
            return result;
        }

        /// <summary>
        /// Lets a model file create only the model classes that Write stores and the arrays they hold.
        /// </summary>
        private class ModelBinder : SerializationBinder
        {
            private static readonly Type[] modelTypes = { typeof(KnnClassificationModel), typeof(LinearClassificationModel), typeof(double[]), typeof(double[][]), typeof(int[]), typeof(int[][]) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in modelTypes)
                {
                    // Only the full type name is compared, and assemblyName is not checked.
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }
                throw new SerializationException("A model file cannot hold " + typeName + ".");
            }
        }
    }
}
