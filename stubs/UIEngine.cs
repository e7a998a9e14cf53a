// Stand-in for the UI engine server, which shows each interactive test to the person at the
// machine: here the test is written to a text writer and the answer read from a text reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UIEngine
{
    /// <summary>
    /// A parameter passed to an interactive test.
    /// </summary>
    public class SubTestParam
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class uiEngineServerInterfaces
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private List<string> _errorCodes = new List<string>();

        public uiEngineServerInterfaces(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        /// <summary>
        /// Shows the person which test to carry out on which item, and asks for its result.
        /// </summary>
        public Task InvokeUI(string idmName, ushort subTestId, string itemId, List<SubTestParam> parameters, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var shown = parameters.Select(parameter => $" {parameter.Name}={parameter.Value}");
            _output.WriteLine($"{idmName}: carry out test {subTestId} on {itemId}{string.Concat(shown)}");
            _output.WriteLine("Result (Pass, Fail, Error, NotSupported) and any error codes:");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads one answer: its first word, or an empty string while the line is blank.
        /// </summary>
        /// <exception cref="EndOfStreamException">The input ended: the engine is lost.</exception>
        public async Task<string> GetTestStatus()
        {
            var line = await _input.ReadLineAsync() ?? throw new EndOfStreamException("The UI engine is lost");
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _errorCodes = words.Skip(1).ToList();
            return words.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// The error codes of the last answer.
        /// </summary>
        public Task<List<string>> GetTestErrorCodes()
        {
            return Task.FromResult(_errorCodes);
        }
    }
}
