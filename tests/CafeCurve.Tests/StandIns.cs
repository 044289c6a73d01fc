/*
 * Shared helpers for the tests that run real processes. Repo finds the repository root by walking
 * up to CafeCurve.slnx, builds paths into the build output, copies folder trees and picks free
 * ports. MiddlewareServer starts the built middleware with dotnet and talks to its FMS endpoints
 * over basic authentication. StandInMachine copies the machine files and the built client into a
 * temporary root, and then runs the client there. The middleware has to exist before a machine is
 * made, because its port is written into the client's appsettings.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CafeCurve.Tests
{
    public static class Repo
    {
        public static readonly string Root = Up(AppContext.BaseDirectory);
        /// <summary>
        /// The build folder's parent names the configuration. For example, ".../bin/Debug/net10.0/"
        /// loses its trailing slash and gives "Debug".
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;

        public static string Output(string project, string assembly)
        {
            // Builds the path to another project's output with this test build's configuration.
            return Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly);
        }

        public static void Copy(string from, string to)
        {
            // File.Copy is called without overwrite, so the target must not already hold any of
            // these files. Missing subfolders are created first.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>A 127.0.0.1 port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. Once the listener stops, nothing is
            // listening on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Up(string dir)
        {
            // Climbs one folder at a time, trimming the trailing slash so the parent folder comes
            // back instead of the same one.
            return File.Exists(Path.Combine(dir, "CafeCurve.slnx")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }

    /// <summary>The stand-in middleware as a process on a free 127.0.0.1 port, and the FMS side of it.</summary>
    public sealed class MiddlewareServer : IDisposable
    {
        private readonly Process process;
        private readonly HttpClient fms = new HttpClient();

        public MiddlewareServer() : this(0)
        {
        }

        private MiddlewareServer(int clockOffsetMinutes)
        {
            Port = Repo.FreePort();

            // The port is followed by a user, a password and the clock offset. The user and
            // password are the same pair used for basic authentication below.
            process = Process.Start(new ProcessStartInfo("dotnet", $"{Repo.Output("stubs/Middleware", "MiddlewareStandIn.dll")} {Port} machine cafecurve {clockOffsetMinutes}") { RedirectStandardOutput = true });
            // Output is redirected and drained in the background so the child process never blocks
            // on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            fms.BaseAddress = new Uri($"http://127.0.0.1:{Port}/");
            fms.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("machine:cafecurve")));
            // Waits at most 100 × 200 ms = 20 s for the ping to succeed, and goes on without an
            // error if it never does.
            for (int i = 0; i < 100 && !Ping(); i++)
            {
                Thread.Sleep(200);
            }
        }

        public int Port { get; }

        public static MiddlewareServer WithClockOffset(int minutes)
        {
            return new MiddlewareServer(minutes);
        }

        public void Queue(string machineId, string command)
        {
            // Posts with no body, and throws if the middleware does not answer with a success
            // status.
            fms.PostAsync($"fms/machines/{machineId}/commands/{command}", null).Result.EnsureSuccessStatusCode();
        }

        public void PutFile(string machineId, string filename, string content)
        {
            fms.PutAsync($"fms/machines/{machineId}/datafiles/{filename}", new StringContent(content)).Result.EnsureSuccessStatusCode();
        }

        public JObject Received(string machineId)
        {
            return JObject.Parse(fms.GetStringAsync($"fms/machines/{machineId}").Result);
        }

        public void Dispose()
        {
            // Waits after killing the process so that it has really ended before the fixture is
            // gone.
            process.Kill();
            process.WaitForExit();
        }

        private bool Ping()
        {
            try
            {
                return fms.GetAsync("api/ping").Result.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A copy of the stand-in machine (stubs/machine) with a machine ID of its own, and a copy of the built client whose
    /// appsettings.json points at it and at the middleware.
    /// </summary>
    public sealed class StandInMachine : IDisposable
    {
        private static int count;

        public StandInMachine(MiddlewareServer middleware)
        {
            Root = Directory.CreateTempSubdirectory("cafecurve-").FullName;
            // The counter is static and incremented atomically, so machines made in parallel get
            // different IDs. For example, the first gets 1 + 2000, which gives "00002001".
            Id = $"0000{Interlocked.Increment(ref count) + 2000}";
            Repo.Copy(Path.Combine(Repo.Root, "stubs", "machine"), Dir);
            Repo.Copy(Path.GetDirectoryName(Repo.Output("001_CafeCurveClient", "CafeCurveClient.dll")), Path.Combine(Root, "app"));
            string settings = File.ReadAllText(Path.Combine(Root, "app", "appsettings.json"));
            // The built appsettings.json names /tmp/cafecurve-machine/ and port 5080. Both are
            // rewritten to point at this copy and at the given middleware.
            File.WriteAllText(Path.Combine(Root, "app", "appsettings.json"), settings.Replace("/tmp/cafecurve-machine/", Dir + "/").Replace("127.0.0.1:5080", $"127.0.0.1:{middleware.Port}"));
            // Overwrites the copied location file so the client reports this machine's own ID.
            File.WriteAllText(FilePath("location.csv"), $"idx,value\nID,{Id}\n");
        }

        public string Root { get; }
        public string Dir => Path.Combine(Root, "machine");
        public string Id { get; }
        /// <summary>
        /// Passed to the client as TZ, so set it before calling Run.
        /// </summary>
        public string TimeZone { get; set; } = "America/Chicago";

        public string FilePath(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>Runs the client in the machine's folder with the sudo stand-in first on PATH.</summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "app", "CafeCurveClient.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // Putting stubs/bin first means a "sudo" started by the client runs from there and
            // logs to CAFECURVE_SUDO_LOG.
            start.Environment["PATH"] = Path.Combine(Repo.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["TZ"] = TimeZone;
            start.Environment["CAFECURVE_SUDO_LOG"] = Path.Combine(Root, "sudo.log");
            using (Process process = Process.Start(start))
            {
                // Stderr is read in the background while stdout is read to the end, so neither
                // full pipe can stall the other.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Fails the test if the client runs longer than two minutes.
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>The commands the sudo stand-in was given (it runs in the background of the client).</summary>
        public string SudoLog(string expected)
        {
            string log = Path.Combine(Root, "sudo.log");
            // Polls for up to 50 × 200 ms = 10 s. It returns whatever the log holds, or an empty
            // string, even if the expected text never appears.
            for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains(expected)); i++)
            {
                Thread.Sleep(200);
            }

            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
