/*
 * Runs the example program as a child `dotnet` process, and provides two local network helpers.
 * `Player` feeds the example a script of dialog commands through stdin in a fresh temp folder and
 * returns its stdout. `WebDavServer` starts rclone on a free loopback port and blocks until the
 * port accepts connections. `SlowProxy` relays TCP to another local port, delaying only the
 * traffic toward the server. Tests chain them: a `WebDavServer` behind a `SlowProxy`, with the
 * `Player`'s config pointing the save folder at the proxy's port.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace ContactNotes.Tests;

/// <summary>Runs the example, as a player would, in a folder of its own.</summary>
public sealed class Player
{
    /// <summary>
    /// Each `Player` gets its own new temp folder, which is not removed afterwards. The example
    /// runs with this as its working directory, so its relative paths (ContactNotes/,
    /// MonkeyLoader/Configs/) land here and players never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("contactnotes-").FullName;

    public string PathOf(string name) => Path.Combine(Folder, name);

    public void Write(string name, string text)
    {
        // Parent folders are created first, so a nested name such as "ContactNotes/Contacts.json"
        // can be written into an empty folder.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
        File.WriteAllText(PathOf(name), text);
    }

    /// <summary>
    /// Returns bare file names in ordinal order, so timestamped names come out oldest first and
    /// array comparisons don't depend on the file system's listing order. It throws if the folder
    /// doesn't exist yet.
    /// </summary>
    public string[] Files(string folder = "ContactNotes") =>
        Directory.GetFiles(PathOf(folder)).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    /// <summary>Types the lines and returns what was printed; <paramref name="onLine"/> sees each printed line as it comes.</summary>
    public string Play(string lines, Action<string>? onLine = null)
    {
        // Starts the built example DLL from the test's output directory. Running it in `Folder` is
        // what ties it to this player's files.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ContactNotes.Example.dll")])
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        // stderr is drained in the background from the start. Reading it only after stdout ends
        // could stall if the child filled the stderr pipe while the loop below waits on stdout.
        var errors = process.StandardError.ReadToEndAsync();
        // Commands in a script are separated by "; ", so "open; show" is sent as
        // "open\nshow\nquit\n". Appending quit and closing stdin ends the session, which lets the
        // stdout loop reach end of stream.
        process.StandardInput.Write(lines.Replace("; ", "\n") + "\nquit\n");
        process.StandardInput.Close();
        var output = new List<string>();
        // `onLine` runs as each line arrives, so a test can act at a chosen point of a running
        // session, as the file deletion on "> wait 2000" does.
        while (process.StandardOutput.ReadLine() is { } line)
        {
            output.Add(line);
            onLine?.Invoke(line);
        }
        process.WaitForExit();
        // A non-zero exit code fails the test, with the example's whole stderr as the message;
        // `Result` waits for that read to finish.
        Assert.True(process.ExitCode == 0, errors.Result);
        // Lines are joined with "\n" whatever the platform's line ending is, which is why
        // assertions spell multi-line expectations with "\n".
        return string.Join("\n", output);
    }
}

/// <summary>A real WebDAV server: rclone serving a temporary folder on this machine, as user "u" with password "p".</summary>
public sealed class WebDavServer : IDisposable
{
    readonly Process _process;

    public WebDavServer()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped at once, so
        // rclone can bind that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // `Root`'s initializer has already run before this constructor body, so the folder exists
        // when it is passed to rclone. The server listens on loopback only and accepts just user u
        // with password p.
        _process = Process.Start(new ProcessStartInfo("rclone", ["serve", "webdav", Root, "--addr", $"127.0.0.1:{Port}", "--user", "u", "--pass", "p"])
        {
            RedirectStandardError = true
        })!;
        // Polls with TCP connects. Up to 100 failures are caught, 100 ms apart; the 101st
        // `SocketException` no longer matches the filter and escapes, so the constructor throws
        // after roughly 10 s.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("contactnotes-dav-").FullName;

    public int Port { get; }

    public Uri Url(string folder) => new($"http://127.0.0.1:{Port}/{folder}");

    public void Dispose()
    {
        // Kills rclone and waits for it; the `Root` folder stays on disk.
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>Passes connections on to a port on this machine, holding each piece of a request back a while, as a slow server answers.</summary>
public sealed class SlowProxy : IDisposable
{
    readonly TcpListener _listener = new(System.Net.IPAddress.Loopback, 0);

    public SlowProxy(int port, int delay)
    {
        _listener.Start();
        Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs in the background for the proxy's life. After `Dispose` stops the
        // listener, the pending accept throws and the loop ends.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                // Each accepted client gets its own connection to the target port. Only the
                // client-to-server direction is delayed, so requests reach the server late while
                // replies pass straight through.
                var server = new TcpClient("127.0.0.1", port);
                _ = Pipe(client, server, delay);
                _ = Pipe(server, client, 0);
            }
        });
    }

    public int Port { get; }

    static async Task Pipe(TcpClient from, TcpClient to, int delay)
    {
        // The delay applies per chunk read, not per byte. With a delay of 500, a request that
        // arrives in two reads reaches the server about 1 s after it was sent.
        var buffer = new byte[1 << 16];
        try
        {
            // A read of 0 means the sender closed. Any error, such as the opposite pipe having
            // disposed a socket, is swallowed; both sockets are then disposed, which also ends the
            // pipe running the other way.
            for (int read; (read = await from.GetStream().ReadAsync(buffer)) > 0;)
            {
                await Task.Delay(delay);
                await to.GetStream().WriteAsync(buffer.AsMemory(0, read));
            }
        }
        catch (Exception)
        {
        }
        from.Dispose();
        to.Dispose();
    }

    /// <summary>
    /// Only stops accepting new connections; pipes already open run until one side closes.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
