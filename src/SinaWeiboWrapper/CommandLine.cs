using System.Collections.Generic;

namespace SinaWeiboWrapper
{
    /// <summary>
    /// The name and value pairs of a command line, such as type=upload_image and job=7.
    /// </summary>
    class CommandArgs
    {
        public Dictionary<string, string> ArgPairs = new Dictionary<string, string>();
    }

    class CommandLine
    {
        /// <summary>
        /// An argument that starts with - or -- is a name; the next argument is its value unless
        /// it is missing or is itself a name, and then that name has no pair.
        /// </summary>
        static public CommandArgs Parse(string[] args)
        {
            CommandArgs parsedArgs = new CommandArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i].StartsWith("-") && !args[i + 1].StartsWith("-"))
                {
                    parsedArgs.ArgPairs[args[i].TrimStart('-')] = args[i + 1];
                    i++;
                }
            }
            return parsedArgs;
        }
    }
}
