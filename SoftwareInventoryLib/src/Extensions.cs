/*
 * Splits a command line at spaces that are outside quotes. Double- and single-quoted spans stay
 * whole, and the quote characters stay in the pieces.
 */
using System;

namespace SoftwareInventoryLib
{
    public static class Extensions
    {
        public static String[] ParseMultiSpacedArguments(this String commandLine)
        {
            bool isSpace = false;
            char[] commandLineChars = commandLine.ToCharArray();
            bool quoteOpen = false;
            bool singleQuoteOpen = false;
            for (int i = 0; i < commandLineChars.Length; i++)
            {
                if (commandLineChars[i] == '\"' && !singleQuoteOpen)
                {
                    quoteOpen = !quoteOpen;
                }
                if (commandLineChars[i] == '\'' && !quoteOpen)
                {
                    singleQuoteOpen = !singleQuoteOpen;
                }
                // Only the first space of a run becomes a separator. For example, `a  b "c d"`
                // yields "a", " b" and "\"c d\"". A leading space yields an empty first element,
                // and an empty string yields one empty element.
                if(!quoteOpen && !singleQuoteOpen && commandLineChars[i] == ' ' && !isSpace)
                {
                    commandLineChars[i] = '\n';
                }
                isSpace = commandLineChars[i] == '\n' || commandLineChars[i] == ' ';
            }

            return new String(commandLineChars).Split('\n');
        }
    }
}
