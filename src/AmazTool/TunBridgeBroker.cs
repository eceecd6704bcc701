/*
 * Validates its arguments, connects back over a named pipe and checks that the pipe server is the
 * parent process named on the command line. It reads one JSON options line, picks a free loopback
 * port for the ready check, writes a temporary sing-box config and starts the bundled sing-box
 * under a job object, capturing its stderr. It polls until the TUN adapter and the ready port both
 * pass their checks, then reports ok with the pid. A second line from the parent, or sing-box
 * exiting, ends the session. Teardown stops sing-box, deletes the config and tries to send a final
 * stopped message with recent stderr.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using V2rayN.TunBridge;

namespace AmazTool;

internal static class TunBridgeBroker
{
    public static async Task RunAsync(string[] args)
    {
        // args[1] must be a pipe name with the fixed prefix, and args[2] the parent's process id,
        // which is later checked against the pipe server.
        if (!OperatingSystem.IsWindows() || args.Length != 3 || !args[1].StartsWith("v2rayn-tun-", StringComparison.Ordinal) || !int.TryParse(args[2], out var parentId))
            throw new ArgumentException("Invalid TUN broker request.");

        // Detaching and allocating a new console gives the broker a private console that sing-box
        // shares, so the control event sent at shutdown reaches only these processes. The window
        // is hidden, and the broker cancels Ctrl+C for itself so it survives that event.
        FreeConsole();
        AllocConsole();
        ShowWindow(GetConsoleWindow(), 0);
        Console.CancelKeyPress += (_, e) => e.Cancel = true;

        using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous);
        // One 15-second token bounds both the connect and the read of the first request line.
        using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await pipe.ConnectAsync(connectTimeout.Token);
        // Rejects a pipe whose server process is not the parent id from the command line.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid) || serverPid != parentId)
            throw new IOException("TUN broker parent mismatch.");

        using var reader = new StreamReader(pipe, new UTF8Encoding(false), true, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // Declared outside the try so the finally block can stop and dispose whatever was started.
        Process? core = null;
        // Filled from the stderr callback thread and read by the error and stopped messages.
        var errors = new ConcurrentQueue<string>();
        using var job = new TunBridgeJob();
        string? configPath = null;
        try
        {
            var options = JsonSerializer.Deserialize<TunBridgeOptions>(await reader.ReadLineAsync(connectTimeout.Token) ?? throw new IOException("TUN broker request missing.")) ?? throw new IOException("TUN broker options missing.");
            // Binding to port 0 lets the OS pick a free loopback port. The listener closes at the
            // end of the block so sing-box can bind that port, whose number replaces ReadyPort in
            // the options.
            using (var readyProbe = new TcpListener(IPAddress.Loopback, 0))
            {
                readyProbe.Start();
                options = options with { ReadyPort = ((IPEndPoint)readyProbe.LocalEndpoint).Port };
            }
            Directory.CreateDirectory(options.WorkingDirectory);
            // A random name per run keeps configs from colliding, and finally deletes the file.
            configPath = Path.Combine(options.WorkingDirectory, "singbox-tun-" + Guid.NewGuid().ToString("N") + ".json");
            await File.WriteAllTextAsync(configPath, options.BuildConfig(), new UTF8Encoding(false));
            var singBoxPath = Path.Combine(AppContext.BaseDirectory, "bin", "sing_box", "sing-box.exe");
            if (!File.Exists(singBoxPath)) throw new FileNotFoundException("Bundled sing-box is missing.");
            var startInfo = new ProcessStartInfo(singBoxPath)
            {
                UseShellExecute = false,
                WorkingDirectory = options.WorkingDirectory,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            startInfo.ArgumentList.Add("run");
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(configPath);
            core = new Process { StartInfo = startInfo };
            // Keeps only the newest 200 lines: when the 201st line arrives, the oldest is
            // dequeued, leaving 200.
            core.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                errors.Enqueue(e.Data);
                while (errors.Count > 200) errors.TryDequeue(out var _);
            };
            if (!core.Start()) throw new IOException("Could not start the TUN relay.");
            core.BeginErrorReadLine();
            // Puts sing-box into the job before any waiting, so the job's limits apply to it for
            // the rest of the run.
            job.Add(core.Handle);
            // Started once and reused: any line from the parent, or the end of its stream, counts
            // as a stop request, both during startup and afterward.
            var stopRequest = reader.ReadLineAsync();
            var timer = Stopwatch.StartNew();
            var ready = false;
            // Polls every 50 ms for up to 15 seconds. If sing-box exits early, the loop fails at
            // once with its exit code and captured stderr.
            while (timer.Elapsed < TimeSpan.FromSeconds(15))
            {
                if (core.HasExited)
                {
                    // The extra wait lets the asynchronous stderr reader drain before errors is
                    // joined into the message.
                    core.WaitForExit();
                    throw new IOException("sing-box TUN exited, code " + core.ExitCode + ": " + string.Join(" ", errors));
                }
                // Returns without an ok line, but finally still stops sing-box and sends the
                // stopped message.
                if (stopRequest.IsCompleted) return;
                // The adapter must have the fixed name, be up and hold 172.18.0.1. With auto-route
                // on, it must also be the OS's best route to the probe address.
                ready = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == TunBridgeOptions.InterfaceName && n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == "172.18.0.1") && RouteReady(options, n));
                if (ready)
                {
                    try
                    {
                        using var probe = new TcpClient();
                        using var probeTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                        // The ready port must then accept a connection and answer the three-byte
                        // request with exactly 5 and 0 within 500 ms. Connect, I/O or timeout
                        // failures only mean not ready yet, and the loop retries.
                        await probe.ConnectAsync(IPAddress.Loopback, options.ReadyPort, probeTimeout.Token);
                        var stream = probe.GetStream();
                        await stream.WriteAsync(new byte[] { 5, 1, 0 }, probeTimeout.Token);
                        var reply = new byte[2];
                        await stream.ReadExactlyAsync(reply, probeTimeout.Token);
                        ready = reply[0] == 5 && reply[1] == 0;
                    }
                    catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException)
                    {
                        ready = false;
                    }
                    if (ready) break;
                }
                await Task.Delay(50);
            }
            if (!ready) throw new TimeoutException("sing-box TUN interface did not become ready.");
            // Written only after both checks pass, and it gives the parent sing-box's pid.
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = true, pid = core.Id }));
            // Waits until the parent sends a stop line or sing-box exits on its own; either way
            // the finally block does the teardown.
            await Task.WhenAny(stopRequest, core.WaitForExitAsync());
        }
        catch (Exception exception)
        {
            // Write failures are ignored because the pipe may already be closed.
            try { await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = false, error = exception.Message })); } catch { }
        }
        finally
        {
            if (core != null)
            {
                try
                {
                    if (!core.HasExited)
                    {
                        // Group 0 sends Ctrl+C to every process on this console, sing-box
                        // included, and the broker's handler cancels it for the broker itself. If
                        // sing-box has not exited after 5 seconds, it is killed along with its
                        // process tree.
                        GenerateConsoleCtrlEvent(0, 0);
                        using var stopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try
                        {
                            await core.WaitForExitAsync(stopTimeout.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            core.Kill(true);
                            await core.WaitForExitAsync();
                        }
                    }
                }
                catch { }
                core.Dispose();
            }
            if (configPath != null)
            {
                try { File.Delete(configPath); } catch { }
            }
            // Attempted on every path through the try, whether it succeeded or failed, so the
            // parent receives the captured stderr at the end.
            try { await writer.WriteLineAsync(JsonSerializer.Serialize(new { stopped = true, stderr = errors.ToArray() })); } catch { }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("kernel32.dll")]
    private static extern bool GenerateConsoleCtrlEvent(uint control, uint group);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestInterfaceEx(ref V4Address address, out uint index);
    /// <summary>
    /// Matches the IPv4 socket address layout that the routing call expects: family, port, address,
    /// then eight zero bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct V4Address
    {
        public ushort Family;
        public ushort Port;
        public uint Address;
        public ulong Padding;
    }

    /// <summary>
    /// With AutoRoute off, the check passes. Otherwise the OS's best interface toward
    /// RouteProbeAddress must equal the adapter's IPv4 index, with a zero return code meaning the
    /// lookup succeeded. An adapter without IPv4 properties compares against null and fails.
    /// </summary>
    private static bool RouteReady(TunBridgeOptions options, NetworkInterface adapter)
    {
        if (!options.AutoRoute) return true;
        // The address bytes are already in network order, and reading them with BitConverter keeps
        // that order in memory.
        var destination = new V4Address { Family = (ushort)AddressFamily.InterNetwork, Address = BitConverter.ToUInt32(IPAddress.Parse(options.RouteProbeAddress).GetAddressBytes()) };
        return GetBestInterfaceEx(ref destination, out var interfaceIndex) == 0 && interfaceIndex == adapter.GetIPProperties().GetIPv4Properties()?.Index;
    }
}

/// <summary>
/// Wraps a Win32 job object created with one limit flag set through SetInformationJobObject.
/// Processes passed to Add are assigned to it until Dispose closes the handle. A failure to create,
/// configure or assign throws Win32Exception.
/// </summary>
internal sealed class TunBridgeJob : IDisposable
{
    private IntPtr _handle;
    public TunBridgeJob()
    {
        _handle = CreateJobObject(IntPtr.Zero, null);
        var info = new ExtendedInfo();
        info.Basic.LimitFlags = 0x00002000;
        if (_handle == IntPtr.Zero || !SetInformationJobObject(_handle, 9, ref info, (uint)Marshal.SizeOf<ExtendedInfo>()))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    public void Add(IntPtr process) { if (!AssignProcessToJobObject(_handle, process)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// Zeroing the handle makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { if (_handle != IntPtr.Zero) { CloseHandle(_handle); _handle = IntPtr.Zero; } }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(IntPtr job, int type, ref ExtendedInfo info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// The three structs are laid out sequentially so ExtendedInfo marshals as one block. Its size
    /// from Marshal.SizeOf is passed as the length, and only Basic.LimitFlags is set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInfo { public long PerProcessTime, PerJobTime; public uint LimitFlags; public nuint MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public nuint Affinity; public uint Priority, Scheduling; }
    [StructLayout(LayoutKind.Sequential)]
    private struct IoInfo { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedInfo { public BasicInfo Basic; public IoInfo Io; public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
}
