// Stands in for the Privilege Manager agent's process diagnostics.
using System.Collections.Generic;
using System.Text;

namespace Arellia.Diagnostics
{
    /// <summary>
    /// Splits command lines into arguments.
    /// </summary>
    public interface ICommandLineParser
    {
        /// <summary>
        /// The arguments of the command line.
        /// </summary>
        string[] Split(string commandLine);
    }

    /// <summary>
    /// Splits a command line by the Windows rules: white space parts arguments outside quotes, a quote toggles quoting,
    /// 2n backslashes before a quote give n backslashes, 2n+1 give n and a literal quote, other backslashes stay.
    /// </summary>
    public class CommandLineParser : ICommandLineParser
    {
        /// <inheritdoc />
        public string[] Split(string commandLine)
        {
            List<string> arguments = new List<string>();
            StringBuilder argument = new StringBuilder();
            bool quoted = false;
            bool inArgument = false;

            for (int i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];

                if (c == '\\')
                {
                    int backslashes = 0;

                    while (i < commandLine.Length && commandLine[i] == '\\')
                    {
                        backslashes++;
                        i++;
                    }

                    bool beforeQuote = i < commandLine.Length && commandLine[i] == '"';
                    argument.Append('\\', beforeQuote ? backslashes / 2 : backslashes);

                    if (beforeQuote && backslashes % 2 == 1)
                    {
                        argument.Append('"');
                    }
                    else
                    {
                        i--;
                    }

                    inArgument = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    inArgument = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inArgument)
                    {
                        arguments.Add(argument.ToString());
                        argument.Clear();
                        inArgument = false;
                    }
                }
                else
                {
                    argument.Append(c);
                    inArgument = true;
                }
            }

            if (inArgument)
            {
                arguments.Add(argument.ToString());
            }

            return arguments.ToArray();
        }
    }

    /// <summary>
    /// Creates and ends processes.
    /// </summary>
    public interface IProcessUtils
    {
    }

    /// <summary>
    /// The IProcessUtils of the agent.
    /// </summary>
    public class ProcessUtils : IProcessUtils
    {
        private readonly ICommandLineParser _parser;

        /// <summary>
        /// Process utilities that parse command lines with the parser.
        /// </summary>
        public ProcessUtils(ICommandLineParser parser)
        {
            _parser = parser;
        }
    }
}
