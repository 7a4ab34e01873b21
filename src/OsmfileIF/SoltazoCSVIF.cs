using System.IO;
using System.Linq;
using System.Text;

namespace OsmfileIF
{
    // Overview: Class used to write values to a CSV file
    public class SoltazoCSVIF
    {
        //#####################################################################
        // Method Name: writeArrayToCSV
        // Overview: Writes the values as one comma-separated line, appending
        // to the file or replacing it. A value holding a comma, a quote or a
        // line break is quoted, its quotes doubled
        //#####################################################################
        public static void writeArrayToCSV(string p_FilePath, string[] p_Values, bool p_Append)
        {
            // Encoding.Default is the system's ANSI code page. A true p_Append adds the line to
            // the end of the file, and false replaces the file.
            using (StreamWriter wtrWriter = new StreamWriter(p_FilePath, p_Append, Encoding.Default))
            {
                // A value gains quotes only when it holds a comma, a quote or a line break. For
                // example, a"b,c is written as "a""b,c", and abc is written unchanged.
                wtrWriter.WriteLine(string.Join(",", p_Values.Select(v =>
                    v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"")));
            }
        }
    }
}
