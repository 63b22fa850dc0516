/*
 * Reads a password from the console key by key without echoing it. It draws an asterisk for each
 * accepted character and returns the text on Enter, or an empty string on Escape. The cursor
 * position of every asterisk is recorded so that Backspace can blank that exact cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Braretro.Cmd
{
    /// <summary>
    /// Password reading operation for the console, similar to the old DOS operation of turning all characters
    /// into asterisks.
    /// </summary>
    class PasswordInput
    {
        /// <summary>
        /// Read a password from the console
        /// </summary>
        /// <returns>The text entered by the user</returns>
        public String ReadPassword()
        {
            var pass = String.Empty as string;

            // Holds one column and row pair per appended character, captured before its asterisk
            // was drawn.
            List<Tuple<int, int>> charPostions = new List<Tuple<int, int>>();

            while (true)
            {
                var key = Console.ReadKey(true);

                // Keys with no character, or with a control character, are dispatched by key. They
                // are never appended, so only printable input reaches pass.
                if (key.KeyChar == '\0' ||
                    char.GetUnicodeCategory(key.KeyChar) == UnicodeCategory.Control)
                {
                    switch (key.Key)
                    {
                        case ConsoleKey.Enter:
                            RawOutput.WriteLine();
                            return pass;
                        case ConsoleKey.Escape:
                            RawOutput.WriteLine();
                            // Escape discards everything typed so far rather than returning the
                            // partial text.
                            return String.Empty;
                        case ConsoleKey.Backspace:
                            if (pass.Length > 0)
                            {
                                pass = pass.Substring(0, pass.Length - 1);
                                var previous = charPostions[pass.Length];
                                // Blanks the asterisk with a space and steps back, so the next
                                // asterisk is drawn in the same cell.
                                Console.SetCursorPosition(previous.Item1, previous.Item2);
                                Console.Write(" ");
                                Console.SetCursorPosition(previous.Item1, previous.Item2);
                            }
                            break;
                        default:
                            break;
                    }

                    continue;
                }

                // The position is taken before writing, so it points at the asterisk's own cell,
                // including its row.
                charPostions.Add(new Tuple<int, int>(Console.CursorLeft, Console.CursorTop));
                pass += key.KeyChar;
                Console.Write("*");
            }
        }
    }
}
