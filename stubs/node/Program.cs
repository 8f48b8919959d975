// Stand-in for the bundled Node.js runtime that the engine ships as node.exe. It is a managed
// program, so Mono runs it even when it is extracted without a run bit; it hands its arguments to
// this machine's node and passes back its output and exit code.
using System.Diagnostics;
using System.Linq;

namespace BeamCheckerStubs
{
    internal static class NodeProgram
    {
        private static int Main(string[] args)
        {
            // Standard input and output are inherited, so whoever reads this process reads node.
            ProcessStartInfo start = new ProcessStartInfo("node", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
