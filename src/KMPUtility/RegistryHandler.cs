/*
 * Runs a command line through cmd.exe /c and returns its standard output. The command text is
 * passed to cmd as it is.
 */
using System.Diagnostics;

namespace KMPUtility
{
    public class RegistryHandler
    {
        //Runs the command with the Windows command processor and returns what it printed
        public string executeCommand(string command)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a command that fills the pipe
                // cannot block the wait. Standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
