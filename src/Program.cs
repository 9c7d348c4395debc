/*
 * Implements an htpasswd-style command-line tool that adds or updates a user's password hash in a
 * text file, or prints the entry instead. Main stores the arguments on a Program instance and
 * calls Run. Run prints a banner, lets ParseArguments fill the flag and value fields, then calls
 * GeneratePassword. GeneratePassword prompts for the password unless batch mode supplied it,
 * hashes it with BsdDES, and either prints "user:hash" or rewrites the file with the entry
 * replaced or appended. All state passes between these steps through instance fields, so
 * ParseArguments must run before GeneratePassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HtPasswd
{
    class Program
    {
        /// <summary>
        /// Raw command line, assigned by Main before Run; ParseArguments reads it.
        /// </summary>
        private string[] args;
        private List<string> keys = new List<string>();
        /// <summary>
        /// Set by the letters b, c and n in any dash argument; they decide how many positional
        /// values ParseArguments expects and which branch GeneratePassword takes.
        /// </summary>
        private bool batchMode = false;
        private bool createPasswdFile = false;
        private bool displayResults = false;

        /// <summary>
        /// Filled by ParseArguments; htpasswdPath stays null under -n, which is harmless because
        /// the -n branch prints and returns before any file access. password is set here only in
        /// batch mode.
        /// </summary>
        private string htpasswdPath;
        private string username;
        private string password;

        static void Main(string[] args)
        {
            Program p = new Program();
            p.args = args;
            p.Run();
        }

        private void Run()
        {
            DisplayWelcome();

            // False means no arguments or too few positional values, so usage is shown and nothing
            // is hashed.
            if (!ParseArguments())
            {
                DisplayUsage();
                return;
            }

            GeneratePassword();
        }

        private void GeneratePassword()
        {
            // Without -b the password was not on the command line, so it is typed here; the
            // username already came from the arguments.
            if (!batchMode)
            {
                Console.WriteLine("User: " + username);
                Console.Write("Password: ");
                password = ReadPassword();
                Console.WriteLine();
            }
            
            BsdDES cryptor = new BsdDES();
            string passwd = cryptor.Crypt(password);

            // -n returns before all file handling, so -c has no effect when combined with it.
            if (displayResults)
            {
                Console.WriteLine(username + ":" + passwd);
                return;
            }

            // Without -c the file must already exist; a missing file stops here rather than being
            // created by the write below.
            if (!createPasswdFile && !System.IO.File.Exists(htpasswdPath))
            {
                Console.WriteLine("File not found: " + htpasswdPath);
                return;
            }

            List<string> newLines = new List<string>();
            string[] lines = {};

            // With -c any existing file is deleted and lines stays empty, so the loop adds nothing
            // and the file ends up holding only this user's entry. A failed delete is reported but
            // execution continues to the write.
            if (createPasswdFile)
            {
                try
                {
                    System.IO.File.Delete(htpasswdPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not overwrite original file: " + htpasswdPath);
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                lines = System.IO.File.ReadAllLines(htpasswdPath);
            }


            bool replaced = false;
            int i;

            // Blank lines and lines starting with '#' are copied unchanged. Otherwise the text
            // before the first colon, trimmed, is compared case-sensitively to the username; every
            // matching line is replaced, so duplicates all get the new hash. For example "  alice
            // :old" matches username "alice".
            foreach (string line in lines)
            {
                if (line.Trim() != "" && !line.StartsWith("#"))
                {
                    i = line.IndexOf(":");
                    if (i != -1 && username == line.Substring(0, i).Trim())
                    {
                        newLines.Add(username + ":" + passwd);
                        replaced = true;
                        continue;
                    }
                }
                newLines.Add(line);
            }

            // No existing entry matched, so the user is appended at the end.
            if (!replaced)
            {
                newLines.Add(username + ":" + passwd);
            }

            try
            {
                // The whole file is rewritten from newLines; a write failure is reported and the
                // method returns.
                System.IO.File.WriteAllLines(htpasswdPath, newLines.ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not update file: " + htpasswdPath);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Dash arguments may combine letters, as in -nb, and unknown letters are ignored. The
        /// first argument without a dash starts the positional values, and the flags decide how
        /// many are needed: -n a username, -n -b a username and password, -b a file, username and
        /// password, neither a file and username. Trailing extras are ignored. For "-nb alice
        /// secret", i is 1 and 1+2 is not greater than 3, so alice and secret are taken.
        /// </summary>
        private bool ParseArguments()
        {
            if (args.Length == 0)
            {
                return false;
            }
            
            for (int i=0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    string s = args[i].Substring(1);
                    foreach (char c in s)
                    {
                        switch (c)
                        {
                            case 'c':
                                createPasswdFile = true;
                                break;
                            case 'n':
                                displayResults = true;
                                break;
                            case 'b':
                                batchMode = true;
                                break;
                        }
                    }
                    continue;
                }

                if (displayResults && !batchMode)
                {
                    // -n
                    username = args[i];
                    return true;
                }
                else if (displayResults && batchMode)
                {
                    // -n -b
                    if (i + 2 > args.Length)
                    {
                        return false;
                    }
                    username = args[i];
                    password = args[i + 1];
                    return true;
                }
                else if (!displayResults && batchMode)
                {
                    // -b
                    if (i + 3 > args.Length)
                    {
                        return false;
                    }
                    htpasswdPath = args[i];
                    username = args[i + 1];
                    password = args[i + 2];
                    return true;
                }
                else if (!displayResults && !batchMode)
                {
                    if (i + 2 > args.Length)
                    {
                        return false;
                    }
                    htpasswdPath = args[i];
                    username = args[i + 1];
                    return true;
                }
            }

            // Reached when every argument started with a dash.
            return false;
        }

        /// <summary>
        /// Reads keys without echo, printing an asterisk per kept character; Backspace drops the
        /// last character and erases its asterisk by moving back, writing a space and moving back
        /// again. Enter ends input and is not included.
        /// </summary>
        private string ReadPassword() {
            string pwd = "";
            while (true) {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter) {
                    break;
                } else if (key.Key == ConsoleKey.Backspace) {
                    if (pwd.Length > 0) {
                        pwd = pwd.Substring(0, pwd.Length - 1);
                        Console.Write("\b \b");
                    }
                } else {
                    Console.Write('*');
                    pwd += key.KeyChar;
                }
            } 
            return pwd;
        }

        private void DisplayWelcome()
        {
            Console.WriteLine("htpasswd - Create and update user authentication files");
        }

        private void DisplayUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("USAGE");
            Console.WriteLine("     htpasswd [ -c ] passwdfile username");
            Console.WriteLine("     htpasswd -b [ -c ] passwdfile username password");
            Console.WriteLine("     htpasswd -n username");
            Console.WriteLine("     htpasswd -nb username password");
            Console.WriteLine("");
            Console.WriteLine("OPTIONS");
            Console.WriteLine("-c   Create the passwdfile. If passwdfile already exists, it");
            Console.WriteLine("     is rewritten and truncated.  This option cannot be com-");
            Console.WriteLine("     bined with the -n option.");
            Console.WriteLine("");
            Console.WriteLine("-n   Display the results  on  standard  output  rather  than");
            Console.WriteLine("     updating  a  file.  This option changes the syntax of ");
            Console.WriteLine("     the command  line,  since  the  passwdfile  argument");
            Console.WriteLine("     (usually  the first one) is omitted.  It cannot be com-");
            Console.WriteLine("     bined with the -c option.");
            Console.WriteLine("");
            Console.WriteLine("-b   Use batch mode; i.e., get the password from the command");
            Console.WriteLine("     line  rather  than prompting for it. This option should");
            Console.WriteLine("     be used  with  extreme  care,  since  the  password  is");
            Console.WriteLine("     clearly visible on the command line.");
        }
    }
}
