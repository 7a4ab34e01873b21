/*
 * Exercises the file, encryption and string helpers against real files. NewFolder gives each test
 * its own temporary folder, so tests never read each other's output. CsvLine parses a written line
 * back into fields, so the tests compare values rather than raw text, and the exact quoting
 * WriteDataTabletoFile uses is left free.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace SyvoNia.Tests
{
    public class FileAndPasswordTests
    {
        internal static string NewFolder()
        {
            // The GUID keeps each call's folder distinct.
            string folder = Path.Combine(Path.GetTempPath(), "syvonia-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // One line of the file read as CSV: a quoted field may hold commas and doubled quotes.
        private static string[] CsvLine(string path, int index)
        {
            string line = File.ReadAllLines(path)[index];
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Inside quotes, a doubled quote stands for one quote: the pre-increment appends
                // the second quote and skips past it, so a field written with doubled quotes
                // yields single quotes.
                if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"') field.Append(line[++i]);
                else if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(line[i]);
            }
            // The last field has no comma after it, so it is added once the loop ends. An empty
            // line yields one empty field.
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        [Fact]
        public void A_DataTable_is_written_as_a_header_then_its_rows_and_quoted_values_come_back_whole()
        {
            string folder = NewFolder();
            DataTable table = new DataTable();
            table.Columns.Add("name");
            table.Columns.Add("note");
            table.Rows.Add("Contoso, Ltd", "say \"hi\"");

            SoltazoFileOperations.WriteDataTabletoFile(folder, "accounts", table);

            string path = Path.Combine(folder, "accounts.csv");
            // One header line and one data line: the comma and quotes inside the values must not
            // produce extra lines.
            Assert.Equal(2, File.ReadAllLines(path).Length);
            Assert.Equal(new[] { "name", "note" }, CsvLine(path, 0));
            Assert.Equal(new[] { "Contoso, Ltd", "say \"hi\"" }, CsvLine(path, 1));
        }

        [Fact]
        public void Past_50000_rows_the_rest_goes_to_a_numbered_file_under_its_own_header()
        {
            string folder = NewFolder();
            DataTable table = new DataTable();
            table.Columns.Add("n");
            // Rows 0 through 50000 make 50,001 rows, one more than the limit.
            for (int i = 0; i <= 50000; i++) table.Rows.Add(i.ToString());

            SoltazoFileOperations.WriteDataTabletoFile(folder, "big", table);

            string[] first = File.ReadAllLines(Path.Combine(folder, "big.csv"));
            // The first file holds the header plus 50,000 rows, so index 50000 is row 49999. Row
            // 50000 is alone in big_1.csv under a repeated header.
            Assert.Equal(50001, first.Length);
            Assert.Equal("49999", first[50000]);
            Assert.Equal(new[] { "n", "50000" }, File.ReadAllLines(Path.Combine(folder, "big_1.csv")));
        }

        [Fact]
        public void WriteErrorLog_appends_lines_to_the_log()
        {
            string folder = NewFolder();
            // Two calls to the same log leave both lines in call order, so WriteErrorLog appends
            // rather than overwrites.
            SoltazoFileOperations.WriteErrorLog(folder, "errors", "first");
            SoltazoFileOperations.WriteErrorLog(folder, "errors", "second");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(Path.Combine(folder, "errors.log")));
        }

        [Fact]
        public void decryptPassword_gives_back_a_Triple_DES_password_and_empty_for_no_such_ciphertext()
        {
            // Made with: printf 'Secret1!' | openssl enc -des-ede -K d41d8cd98f00b204e9800998ecf8427e -nosalt -base64
            Assert.Equal("Secret1!", SoltazoEncryption.decryptPassword("RHRw2J4660QTr2Q82ZyYib=="));
            // A ciphertext that is not an encrypted password gives an empty string, not an
            // exception.
            Assert.Equal("", SoltazoEncryption.decryptPassword("AAAAAAAAAAA="));
        }

        [Fact]
        public void StringDecoder_Decode_twice_gives_its_input_back()
        {
            string input = "http://localhost:5555/ünïcode";
            // This first assertion stops a Decode that returns its input unchanged from passing
            // the round trip below.
            Assert.NotEqual(input, StringDecoder.Decode(input));
            Assert.Equal(input, StringDecoder.Decode(StringDecoder.Decode(input)));
        }
    }
}
