using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// The built bridge as its host runs it: a child process under Mono, one command line written to
/// its stdin, one reply line read from its stdout. Stderr is kept apart, where the Windows
/// stand-in reports posts to windows of other processes.
/// </summary>
sealed class BridgeProcess : IDisposable
{
    public static readonly string OutDir = FindOutDir();
    /// <summary>
    /// Mono's WinForms writes this to stderr now and then when it first opens the display, and the
    /// bridge sends its stderr into the reply stream, so it is not a reply.
    /// </summary>
    public const string MonoLocaleWarning = "Could not set X locale modifiers";
    public readonly Process Process;
    public readonly StringBuilder Stderr = new StringBuilder();
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public BridgeProcess(string home = null, params string[] args)
    {
        var psi = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(OutDir, "LatchComBridge32.exe"));
        foreach (string a in args)
            psi.ArgumentList.Add(a);
        if (home != null)
            psi.Environment["HOME"] = home;
        Process = Process.Start(psi);
        Process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null)
                lines.CompleteAdding();
            else if (e.Data != MonoLocaleWarning)
                lines.Add(e.Data);
        };
        Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Stderr) Stderr.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public static string Lib(string name)
    {
        return Path.Combine(OutDir, name);
    }

    public void Write(string line)
    {
        Process.StandardInput.WriteLine(line);
        Process.StandardInput.Flush();
    }

    /// <summary>The next reply line; null when stdout ends or none comes in 20 s.</summary>
    public string Read()
    {
        string line;
        return lines.TryTake(out line, 20000) ? line : null;
    }

    public string Send(string line)
    {
        Write(line);
        return Read();
    }

    /// <summary>CREATE of the stand-in control from the given build of its DLL; returns the oid.</summary>
    public int CreateStub(string lib = "liblatchcontrol.so")
    {
        string reply = Send("CREATE\t" + B64(Lib(lib) + "!LatchStub.Control"));
        Assert.StartsWith("OK\t", reply);
        return int.Parse(reply.Substring(3));
    }

    public int GetId(int oid, string name)
    {
        string reply = Send("GETID\t" + oid + "\t" + B64(name));
        Assert.StartsWith("OK\t", reply);
        return int.Parse(reply.Substring(3));
    }

    public string Put(int oid, string name, string token)
    {
        return Send("INVOKE\t" + oid + "\t" + GetId(oid, name) + "\t4\t1\t" + token);
    }

    public string Get(int oid, string name)
    {
        return Send("INVOKE\t" + oid + "\t" + GetId(oid, name) + "\t2\t0");
    }

    public string Call(int oid, string name, params string[] tokens)
    {
        return Send("INVOKE\t" + oid + "\t" + GetId(oid, name) + "\t1\t" + tokens.Length
            + (tokens.Length > 0 ? "\t" + string.Join("\t", tokens) : ""));
    }

    /// <summary>Sends POLLEVENTS until a reply carries events, for up to 5 s.</summary>
    public string PollUntilEvent()
    {
        var watch = Stopwatch.StartNew();
        string reply;
        while ((reply = Send("POLLEVENTS")) == "OK\t0" && watch.ElapsedMilliseconds < 5000)
            System.Threading.Thread.Sleep(20);
        return reply;
    }

    /// <summary>The fields of the event line in a one-event POLLEVENTS reply.</summary>
    public static string[] EventFields(string reply)
    {
        string[] parts = reply.Split('\t');
        Assert.Equal(new[] { "OK", "1" }, new[] { parts[0], parts[1] });
        return Text(parts[2]).Split('\t');
    }

    public static string B64(string s)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    }

    public static string Text(string b64)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
    }

    /// <summary>Closes stdin and waits for the exit code.</summary>
    public int Close()
    {
        Process.StandardInput.Close();
        if (!Process.WaitForExit(20000))
            Process.Kill();
        Process.WaitForExit();
        return Process.ExitCode;
    }

    /// <summary>Runs a command-line mode to its end; returns the exit code and stdout.</summary>
    public static (int Code, string Output) RunMode(string home, params string[] args)
    {
        using (var b = new BridgeProcess(home, args))
        {
            int code = b.Close();
            var output = new StringBuilder();
            string line;
            while ((line = b.Read()) != null)
                output.AppendLine(line);
            return (code, output.ToString());
        }
    }

    public void Dispose()
    {
        try { if (!Process.HasExited) Close(); } catch { }
        Process.Dispose();
    }

    private static string FindOutDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "LatchComBridge32.csproj")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "bin", "Debug", "net48");
    }
}
