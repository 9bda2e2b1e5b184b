/*
 * Reads tab-separated text tables whose first line is a header row, finding columns by exact
 * header text. ReadColumns and the two GetDoubleValues overloads turn named columns into lists of
 * doubles. ReadFile returns rows as their split string fields, optionally filtered, and
 * GetFirstItemInColumn looks up a value in such rows by header name. No state is shared between
 * the methods; each call opens and reads the file on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;

namespace MaxQuant2.QcModel
{
    public static class TableUtil
    {
        /// <summary>
        /// Returns one list per requested name, in the same order as columnnames. Every data row
        /// must hold a parsable number in each requested column, since double.Parse and the array
        /// indexing throw otherwise.
        /// </summary>
        public static IList<double>[] ReadColumns(string filename, string[] columnnames)
        {
            if(!File.Exists(filename))
                throw new Exception("File does not exist " + filename);
            using (var reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                var first = reader.ReadLine();

                if(first == null) 
                    throw new Exception("File does not exist " + filename);
                var header = first.Split(new[] { "\t" }, StringSplitOptions.None);
                var result = new List<double>[columnnames.Length];
                var indices = new int[columnnames.Length];
                for (int j = 0; j < columnnames.Length; j++)
                {
                    // Each name is resolved before any data row is read, so a missing column fails
                    // fast. For example, header "a\tb\tc" with columnnames {"c","a"} gives indices
                    // {2,0}.
                    var index = ArrayUtils.IndexOf(header, columnnames[j]);
                    if(index == -1)
                        throw new Exception("Could not find column with name: " + columnnames[j]);
                    indices[j] = index;
                    result[j] = new List<double>();
                }
                string s;
                while((s = reader.ReadLine()) != null)
                {
                    var line = s.Split(new[] { "\t" }, StringSplitOptions.None);
                    for (int i = 0; i < indices.Length; i++)
                        result[i].Add(double.Parse(line[indices[i]]));
                }
                return result;
            }

        }

        /// <summary>
        /// Rows are returned as their split string fields. A row is kept only when, for every
        /// position i, the column named filterproperty[i] holds text equal to filtervalue[i]. An
        /// empty file returns an empty array with header left null.
        /// </summary>
        public static object[][] ReadFile(string filename, out string[] header, string[] filterproperty = null, object[] filtervalue = null)
        {
            header = null;
            if (File.Exists(filename))
            {
                var result = new List<object[]>();
                var reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read));

                string line = reader.ReadLine();
                if (line == null)
                    return result.ToArray();

                header = line.Split(new []{"\t"}, StringSplitOptions.None);

                // Filter names are resolved once against the header; a missing name is stored as
                // -1 and handled per row below.
                var indices = new List<int>();
                if (filterproperty != null)
                {
                    foreach (var filter in filterproperty)
                    {
                        int index = Array.IndexOf(header, filter);
                        indices.Add(index);
                    }
                }
                while ((line = reader.ReadLine()) != null)
                {
                    var split = line.Split(new[] { "\t" }, StringSplitOptions.None);
                    bool add = true;
                    for (int i = 0; i < indices.Count; i++)
                    {
                        // A filter name absent from the header rejects every row, giving an empty
                        // result rather than an error. filtervalue needs at least as many entries
                        // as filterproperty.
                        if(indices[i] == -1 || !split[indices[i]].Equals(filtervalue[i]))
                        {
                            add = false;
                            break;
                        }                        
                    }
                    if (add)
                    {
                        result.Add(split);
                    }
                }
                reader.Close();
                return result.ToArray(); 
            }
            else throw new Exception("Could not find file " + filename);
        }

        /// <summary>
        /// Returns the columnname field of the first row whose rawindex field equals rawfilename.
        /// It returns null only when the column is missing from the header; if no row matches,
        /// First throws.
        /// </summary>
        public static object GetFirstItemInColumn(string[] header, string columnname, object[][] items, int rawindex, string rawfilename)
        {
            int index = ArrayUtils.IndexOf(header, columnname);
            if (index != -1)
            {
                return items.Where(a => a[rawindex].Equals(rawfilename)).Select(a => a[index]).First();
            }
            else return null;
        }


        
        /// <summary>
        /// Fills x and y as parallel lists with one entry per row that is long enough for both
        /// columns, using -1 for text that does not parse. Both are null when a column name is
        /// null, the file is missing or a column is not found. zvalues stays null for an empty
        /// zcolumn, and it is an empty list when zcolumn is given but not found.
        /// </summary>
        public static void GetDoubleValues(string filename, string xcolumn, string ycolumn, string zcolumn, out IList<double> yvalues, out IList<double> xvalues, out IList<double> zvalues)
        {            
            zvalues = null;
            if (ycolumn == null || xcolumn == null || !File.Exists(filename))
            {
                xvalues = null;
                yvalues = null;
            }
            else
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                var reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                xvalues = new List<double>();
                yvalues = new List<double>(); 
                string line = reader.ReadLine();
                string[] header = line.Split(new[] { '\t' });
                int yindex = Array.IndexOf(header, ycolumn);
                int xindex = Array.IndexOf(header, xcolumn);
                if (xindex == -1 || yindex == -1)
                {
                    xvalues = null;
                    yvalues = null;
                    reader.Close();
                    return;
                }
                int zindex = -1;
                if (!string.IsNullOrEmpty(zcolumn))
                {
                    zindex = Array.IndexOf(header, zcolumn);
                    zvalues = new List<double>();
                }
                while ((line = reader.ReadLine()) != null)
                {
                    string[] split = line.Split(new[] { '\t' });
                    // Skipping short rows entirely keeps x and y aligned.
                    if(split.Length <= xindex || split.Length <= yindex)
                        continue;
                    double xvalue;
                    if(double.TryParse(split[xindex], out xvalue))
                        xvalues.Add(xvalue);
                    else 
                        xvalues.Add(-1);
                    double yvalue;
                    if (double.TryParse(split[yindex], out yvalue))
                        yvalues.Add(yvalue);
                    else
                        yvalues.Add(-1);
                    // z gets an entry only when its own column exists in the row, so zvalues can
                    // end up shorter than, and out of step with, x and y.
                    if (zindex != -1 && split.Length > zindex)
                    {
                        double z;
                        if (double.TryParse(split[zindex], out z))
                            zvalues.Add(z);
                        else
                            zvalues.Add(-1);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Returns an empty list when the file or column is missing. Rows whose field count differs
        /// from the header's are skipped, and double.Parse throws on a non-numeric value in the
        /// kept rows.
        /// </summary>
        public static List<double> GetDoubleValues(string filename, string ycolumn)
        {
            var result = new List<double>();
            if (!File.Exists(filename))
                return result;
            var reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            string line = reader.ReadLine();
            string[] header = line.Split(new[] { '\t' });
            int yindex = Array.IndexOf(header, ycolumn);
            if (yindex == -1)
            {
                reader.Close();
                return result;
            }

            while ((line = reader.ReadLine()) != null)
            {
                string[] split = line.Split(new[] { '\t' });
                if(!(split.Length == header.Length))
                    continue;
                result.Add(double.Parse(split[yindex]));
            }
            reader.Close();
            reader.Dispose();            
            return result;
        }
    }
}
