/*
 * Pages a EULA through a text console and asks the user to accept it. The text is split on any
 * line ending and word-wrapped to the window width into one queue. The first screenful is printed
 * under a title, then a highlighted prompt follows. Any reply other than yes or no erases the
 * prompt line, prints the next page from the same queue and prompts again, so pressing Enter pages
 * through the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Repository
{
    public class EulaUI : IEulaUI
    {
        public static EulaUI ConsoleBasedUi()
        {
            return new EulaUI(Console.Out, Console.In);
        }

        private readonly TextWriter output;
        private readonly TextReader input;

        private const int TitleWithImageLine = 2;
        private const int AskingUserLine = 1;
        /// <summary>
        /// Rows kept free of text on the first page: the title and its blank line, plus the prompt
        /// line.
        /// </summary>
        private const int UsedUpSpace = TitleWithImageLine + AskingUserLine;

        public EulaUI(TextWriter output, TextReader input)
        {
            this.output = output;
            this.input = input;
        }

        public EulaResult ShowEulaAndWaitForAnwer(string imageName, string eula)
        {
            output.WriteLine(Resources.Eula_Title1, imageName);
            output.WriteLine();

            var linesToShowQueue = ToLinesQueue(eula);
            ShowFirstLines(linesToShowQueue);

            return AskUserForAnswer(linesToShowQueue);
        }

        protected virtual int ConsoleHeight
        {
            // Never below 4, so the first page always has at least one row of text even when the
            // window reports a tiny height.
            get { return Math.Max(UsedUpSpace + 1, Console.WindowHeight); }
        }

        protected virtual int ConsoleWidth
        {
            // The positive floor makes each hard cut in WordWrapped at least 8 characters long, so
            // wrapping always moves forward.
            get { return Math.Max(8, Console.WindowWidth); }
        }

        protected virtual void ClearCurrentConsoleLine()
        {
            // After ReadLine the cursor is on the line below the prompt and typed answer. This
            // blanks that earlier line and leaves the cursor at its start, so the next page writes
            // over it.
            int currentLine = Console.CursorTop-1;
            Console.SetCursorPosition(0, currentLine);
            for (int i = 0; i < Console.WindowWidth; i++) 
                Console.Write(" ");
            Console.SetCursorPosition(0, currentLine);
        }

        private void ShowQuestion(Queue<string> linesToShowQueue)
        {
            var background = Console.BackgroundColor;
            var foreground = Console.ForegroundColor;
            try
            {
                Console.BackgroundColor = ConsoleColor.White;
                Console.ForegroundColor = ConsoleColor.Black;
                // Paging is offered only while wrapped lines remain in the queue.
                if (linesToShowQueue.Count > 0)
                {
                    output.Write(Resources.Eula_Question_Accept_Or_More);
                }
                else
                {
                    output.Write(Resources.Eula_Question_Accept);
                }
            }
            finally
            {
                Console.BackgroundColor = background;
                Console.ForegroundColor = foreground;
            }
            // Written after the colours are restored, so the space where the user types is not
            // highlighted.
            output.Write(" ");
        }

        private void ShowFirstLines(Queue<string> linesToShowQueue)
        {
            var consoleHeight = ConsoleHeight;
            // Example: a 25-row window shows 22 text lines, leaving room for the title, the blank
            // line and the prompt.
            int maxLines = Math.Max(1, consoleHeight - UsedUpSpace);
            for (int i = 0; i < maxLines && linesToShowQueue.Count > 0; i++)
            {
                string line = linesToShowQueue.Dequeue();
                output.WriteLine(line);
            }
        }

        private Queue<string> ToLinesQueue(string eula)
        {
            var queue =
                new Queue<string>(
                    eula.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                        .SelectMany(line => WordWrapped(line), (line, wrappedLine) => wrappedLine));
            return queue;
        }

        private IEnumerable<string> WordWrapped(string line)
        {
            var currenLine = line;
            var consoleWith = ConsoleWidth;
            // Example with width 10: "hello world again" yields "hello", "world", "again", and the
            // space at each break is dropped. A chunk with no space after index 0 is cut hard at
            // the width.
            while (currenLine.Length > consoleWith)
            {
                var currenLineThatFitsInCurrenLine = currenLine.Substring(0, consoleWith);
                var indexOfLastSpace = currenLineThatFitsInCurrenLine.LastIndexOf(" ");
                if (indexOfLastSpace > 0)
                {
                    string line1 = currenLine.Substring(0, indexOfLastSpace);
                    yield return line1;
                    currenLine = currenLine.Substring(indexOfLastSpace + 1, currenLine.Length - indexOfLastSpace - 1);
                }
                else
                {
                    yield return currenLineThatFitsInCurrenLine;
                    currenLine = currenLine.Substring(consoleWith, currenLine.Length - consoleWith);
                }
            }
            // The remainder is always yielded, even when empty, so an empty source line stays a
            // blank line.
            yield return currenLine;
        }

        private EulaResult AskUserForAnswer(Queue<string> linesToShowQueues)
        {
            ShowQuestion(linesToShowQueues);
            string answer = input.ReadLine();
            while (answer != null)
            {
                var normAnswer = answer.Trim().ToLowerInvariant();
                if (normAnswer == "y" || normAnswer == "yes")
                {
                    return EulaResult.AcceptedAll;
                }
                if (normAnswer == "n" || normAnswer == "no")
                {
                    return EulaResult.DeclinedSome;
                }
                ScrollDownText(linesToShowQueues);
                answer = input.ReadLine();
            }
            return EulaResult.DeclinedSome;
        }

        private void ScrollDownText(Queue<string> linesToShowQueues)
        {
            ClearCurrentConsoleLine();
            var linesToScroll = LinesToScroll();
            for (int i = 0; i < linesToScroll && linesToShowQueues.Count > 0; i++)
            {
                string line = linesToShowQueues.Dequeue();
                output.WriteLine(line);
            }
            ShowQuestion(linesToShowQueues);
        }

        private int LinesToScroll()
        {
            int consoleHeight = ConsoleHeight;
            // Later pages use every row but the prompt's; a 25-row window scrolls 24 lines.
            int lines = consoleHeight - 1;
            return Math.Max(1, lines);
        }
    }
}
