/*
 * Shows a EULA to a non-console caller over a line-based protocol. It writes one JSON object,
 * holding the image name and the EULA text, as a single line, then reads reply lines until one
 * says yes or no. Other lines are ignored, and end of input counts as a decline.
 */
using Newtonsoft.Json;
using System.IO;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.Repository
{
    public class EulaRpc : IEulaUI
    {
        private readonly TextWriter _output;
        private readonly TextReader _input;

        public EulaRpc(TextWriter output, TextReader input)
        {
            _output = output;
            _input = input;
        }

        public EulaResult ShowEulaAndWaitForAnwer(string imageName, string eula)
        {
            var answer =
                JsonConvert.SerializeObject(new RpcOutput()
                {
                    Event = "eula",
                    Name = imageName,
                    Eula = eula.Replace("“", "\"").Replace("”", "\"")
                });
            _output.WriteLine(answer);
            string input = _input.ReadLine();
            while (input != null)
            {
                input = input.Trim().ToLowerInvariant();
                if (input == "y" || input == "yes")
                {
                    return EulaResult.AcceptedAll;
                }
                if (input == "n" || input == "no")
                {
                    return EulaResult.DeclinedSome;
                }
                input = _input.ReadLine();
            }
            return EulaResult.DeclinedSome;
        }
    }
}
