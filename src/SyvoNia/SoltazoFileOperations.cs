using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;

namespace SyvoNia
{
    // Overview: Class to be used to write to file
    public class SoltazoFileOperations
    {
        //#####################################################################
        // Method Name: WriteDataTabletoFile
        // Overview: Method used to write DataTable rows to file
        //#####################################################################
        public static void WriteDataTabletoFile(string p_FilePath, string p_CurrFileName, DataTable p_DataTable)
        {
            //Needs to create and write the Header always. This will 
            //serve as the index as well as the header of the table
            writeDataTableHeadertoFile(p_FilePath, p_CurrFileName, p_DataTable);

            //To begin with there is one file hence this counter starts with one.
            //If datatable has rows more than the max number of rows to be written
            //in a single file, then a new file will be created. The n umber of the
            //file will be appended to the file name to distinguish it from the other
            //file
            int iCounter = 1;
            // Rows 0 to 49,999 go to p_CurrFileName and rows 50,000 to 99,999 to p_CurrFileName_1,
            // then _2 and so on. Each file starts with its own header row. An empty table still
            // yields a header-only file.
            string strFileName = p_CurrFileName;

            //Writing the Rows from the datatable to the file one by one
            for (int i = 0; i < p_DataTable.Rows.Count; i++)
            {
                //If the number of rows written in this file exceeds the 
                //pre-defined limit of rows for a file, then new file 
                //will be created and the counter and the file name
                //will be incremented as required
                // 50,000 actually equates to handling apporximately 60MB of memory.
                // This varies based upon the length of the record
                if (i != 0 && (i % 50000) == 0)
                {
                    //New filename to check and create the file acc. to
                    strFileName = p_CurrFileName + "_";
                    // The suffix is the counter before it is incremented, so the second file is
                    // _1.
                    strFileName += iCounter.ToString();

                    //Incrementing the Counter
                    iCounter++;

                    //Writing the Header to the File Again to serve
                    //as a index for the contents od the file
                    writeDataTableHeadertoFile(p_FilePath, strFileName, p_DataTable);
                }

                //Calling the common method to write the Row to the file
                WritetoFile(p_FilePath, strFileName, p_DataTable.Rows[i]);
            }
        }

        //#####################################################################
        // Method Name: writeDataTableHeadertoFile
        // Overview: Method used to write Header of DataTable to file
        //#####################################################################
        public static void writeDataTableHeadertoFile(string p_FilePath, string p_CurrFileName, DataTable p_DataTable)
        {
            string strFilePath;
            strFilePath = p_FilePath + SystemConstants.const_strFilePathDelimiter;
            strFilePath += p_CurrFileName + SystemConstants.const_strExtensionOutput_INTERNAL;

            // create the file if it doesn't exist
            StreamWriter wtrNewWriter = new StreamWriter(strFilePath, true, Encoding.Default);
            // Opening with append set only creates a missing file. An existing file keeps its
            // rows, so a rerun with the same name adds another header after them.
            wtrNewWriter.Close();

            //Crating Array of String to store the Columns of the datatable and which 
            //will be used to write in the file
            string[] arrStrFileEntry = new string[p_DataTable.Columns.Count];
            for (int i = 0; i < p_DataTable.Columns.Count; i++)
            {
                //Populating the Array
                arrStrFileEntry[i] = p_DataTable.Columns[i].ColumnName;
            }

            //Writing the Array to the CSV File
            OsmfileIF.SoltazoCSVIF.writeArrayToCSV(strFilePath, arrStrFileEntry, true);

            arrStrFileEntry = null;
            strFilePath = "";
        }

        //#####################################################################
        // Method Name: WritetoFile
        // Overview: Method used to write to File
        //#####################################################################
        public static void WritetoFile(string p_FilePath, string p_CurrFileName, DataRow p_DataRow)
        {
            string strFilePath;
            strFilePath = p_FilePath + SystemConstants.const_strFilePathDelimiter;
            strFilePath += p_CurrFileName + SystemConstants.const_strExtensionOutput_INTERNAL;

            StreamWriter wtrFileWriter;
            // Encoding.Default is the machine's ANSI code page on .NET Framework, so output can
            // differ between machines.
            wtrFileWriter = new StreamWriter(strFilePath, true, Encoding.Default);

            string[] strings = new string[p_DataRow.ItemArray.Length];
            for (int i = 0; i < p_DataRow.ItemArray.Length; i++)
            {
                // ToString turns DBNull into an empty string and formats dates and numbers in the
                // current culture.
                strings[i] = p_DataRow[i].ToString();
            }
            // The writer is closed before writeArrayToCSV opens the same path, so the two never
            // hold the file at the same time.
            wtrFileWriter.Close();

            OsmfileIF.SoltazoCSVIF.writeArrayToCSV(strFilePath, strings, true);
            strings = null;

            strFilePath = "";
        }
        //#####################################################################
        public static void WriteErrorLog(string p_FilePath, string p_CurrFileName, string ErrorString)
        {
            // Appends one line to <name>.log and creates the file on first use. Earlier lines are
            // kept.
            string strFilePath;
            strFilePath = p_FilePath + SystemConstants.const_strFilePathDelimiter;
            strFilePath += p_CurrFileName + SystemConstants.const_strExtensionLog;
            // writes to file without a delimiter since it is just text (creates CSV but without field delimitation)
            StreamWriter wtrNewWriter = new StreamWriter(strFilePath, true, Encoding.Default);
            
            wtrNewWriter.WriteLine(ErrorString);
            
            wtrNewWriter.Close();
            strFilePath = "";
        }

    //#####################################################################
    } // end of class declaration
} // end of namespace definition
