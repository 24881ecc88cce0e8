/*
 * Decodes a Base64 UTF-8 JSON command from the first command-line argument into a WmiCommand, runs
 * its query through WmiUtils.QueryWmi and prints the rows as JSON. Failures print "{}" with exit
 * code 1 for a null result, 2 for no argument, or 3 for any exception, such as bad Base64 or JSON.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace wmicollector
{
    public class Program
    {
        public static void Main()
        {
            Environment.ExitCode = 0;
            try
            {
                // Index 0 holds the program path, so a real argument makes the count at least 2.
                string[] args = Environment.GetCommandLineArgs();
                if (args.Count() > 1)
                {
                    byte[] data = Convert.FromBase64String(args[1]);
                    string json = Encoding.UTF8.GetString(data);
                    WmiCommand c = new WmiCommand();
                    JsonConvert.PopulateObject(json, c);
                    string strResult = JsonConvert.SerializeObject(WmiUtils.QueryWmi(c.NameSpace, c.Query));
                    // QueryWmi returns null on failure, which SerializeObject writes as "null"; an
                    // empty list becomes "[]" and is printed with exit code 0.
                    if (string.IsNullOrEmpty(strResult) || strResult == "null")
                    {
                        Console.WriteLine("{}");
                        Environment.ExitCode = 1;
                    }
                    else
                    {
                        Console.WriteLine(strResult);
                    }
                }
                else
                {
                    Console.WriteLine("{}");
                    Environment.ExitCode = 2;
                }

            }
            catch (Exception)
            {
                Console.WriteLine("{}");
                Environment.ExitCode = 3;
            }
        }
    }
}
