/*
 * Exercises the command-line program by invoking its Main through reflection with console output
 * captured, then checks the printed or written entries and the crypt routine itself. Entries are
 * validated by recomputing the hash with BsdDES, so random salts don't break the assertions. The
 * file tests create temporary files and delete them at the end.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace HtPasswd.Tests
{
    public class ProgramTests
    {
        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                // These flags find only a non-public static Main; a public one would return null
                // here. Exceptions thrown by Main come out wrapped by Invoke.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the console in finally keeps later tests writing to the real console
                // even if Main throws.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        private static void AssertEntry(string line, string username, string password)
        {
            Assert.StartsWith(username + ":", line);
            string hash = line.Substring(username.Length + 1);
            Assert.Equal(13, hash.Length);
            // Crypt reads only the first two characters of its salt, so hashing again with the
            // stored hash as salt must reproduce it exactly.
            Assert.Equal(hash, new BsdDES().Crypt(password, hash));
        }

        [Fact]
        public void DisplayPrintsEntry()
        {
            string[] lines = Run("-nb", "alice", "secret").Split(Environment.NewLine);
            // The entry is expected on the second output line.
            AssertEntry(lines[1], "alice", "secret");
        }

        [Fact]
        public void BatchUpdateReplacesUserAndKeepsOthers()
        {
            string path = Path.GetTempFileName();
            // These hashes match the fixed vectors below for "test" with salt ab and "secret" with
            // salt 9A.
            File.WriteAllLines(path, new[] { "# users", "alice:abgOeLfPimXQo", "bob:9AQXQ31yFb2qo" });
            Run("-b", path, "alice", "newpass");
            string[] lines = File.ReadAllLines(path);
            // Line count and order must stay the same: the comment line and bob pass through
            // unchanged, and only alice's hash changes.
            Assert.Equal(3, lines.Length);
            Assert.Equal("# users", lines[0]);
            AssertEntry(lines[1], "alice", "newpass");
            Assert.Equal("bob:9AQXQ31yFb2qo", lines[2]);
            File.Delete(path);
        }

        [Fact]
        public void BatchCreateTruncatesFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "bob:9AQXQ31yFb2qo" });
            // With -c, an existing file must lose bob's entry rather than keep it.
            Run("-bc", path, "alice", "secret");
            string[] lines = File.ReadAllLines(path);
            Assert.Single(lines);
            AssertEntry(lines[0], "alice", "secret");
            File.Delete(path);
        }

        [Fact]
        public void BatchUpdateOfMissingFileWritesNothing()
        {
            // A fresh GUID name ensures the file does not exist beforehand.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Contains("File not found: " + path, Run("-b", path, "alice", "secret"));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void MissingOperandsShowUsage()
        {
            // Each call lacks at least one operand required by its flags.
            Assert.Contains("USAGE", Run());
            Assert.Contains("USAGE", Run("-b", "file", "alice"));
            Assert.Contains("USAGE", Run("-nb", "alice"));
            Assert.Contains("USAGE", Run("-c"));
            Assert.Contains("USAGE", Run("-nb"));
        }

        [Fact]
        public void CryptMatchesSystemVectors()
        {
            BsdDES cryptor = new BsdDES();
            Assert.Equal("abgOeLfPimXQo", cryptor.Crypt("test", "ab"));
            // Covers salt characters from the start of the alphabet, a password longer than eight
            // characters, an empty password, and spaces and punctuation.
            Assert.Equal("./x0kTlw5iEAs", cryptor.Crypt("longpassword123", "./"));
            Assert.Equal("..X8NBuQ4l6uQ", cryptor.Crypt("", ".."));
            Assert.Equal("zZGa35jLcHx9M", cryptor.Crypt("Pass word!", "zZ"));
            Assert.Equal("9AQXQ31yFb2qo", cryptor.Crypt("secret", "9A"));
        }
    }
}
