using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MinonexBackendLib
{
    /// <summary>
    /// Runs programs for the backend servers and tells this server's own address.
    /// </summary>
    public class MinonexServiceBackend
    {
        public void ExecuteCommand(string cmd, string param, ref int exitcode, ref string stdout, ref string stderr)
        {
            ProcessStartInfo info = new ProcessStartInfo(cmd, param);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            using (Process process = Process.Start(info))
            {
                // stderr is read alongside stdout, so a full pipe on either can't stall the program.
                Task<string> error = process.StandardError.ReadToEndAsync();
                stdout = process.StandardOutput.ReadToEnd();
                stderr = error.Result;

                process.WaitForExit();
                exitcode = process.ExitCode;
            }
        }

        public string GetServerIPAddress()
        {
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    return address.ToString();
            }

            throw new Exception("No IPv4 address found for this server.");
        }
    }
}
