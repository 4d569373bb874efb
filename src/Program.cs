using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// DocLite document-conversion plugin host.
//
// This host is the exec point: it resolves the bundled Node runtime under the
// plugin's backend/vendor directory and runs backend/sidecar.cjs, relaying
// stdin/stdout/stderr between the caller and the child.
internal static class Program
{
    private static int Main()
    {
        // Plugin root = two levels above the directory this host runs from.
        string hostDir = AppDomain.CurrentDomain.BaseDirectory;
        string pluginRoot = Path.GetFullPath(Path.Combine(hostDir, "..", ".."));

        string node = Path.Combine(pluginRoot, "backend", "vendor", "node", "node.exe");
        if (!File.Exists(node))
        {
            // Fall back to a node on PATH for dev/test hosts without the bundled runtime.
            node = "node.exe";
        }

        string script = Path.Combine(pluginRoot, "backend", "sidecar.cjs");
        if (!File.Exists(script))
        {
            Console.Error.WriteLine("[doclite] sidecar script not found: " + script);
            return 2;
        }

        var info = new ProcessStartInfo();
        info.FileName = node;
        // Quoting keeps a plugin path that contains spaces as one argument to node.
        info.Arguments = "\"" + script + "\"";
        info.WorkingDirectory = pluginRoot;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        Process child;
        try
        {
            child = Process.Start(info);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[doclite] cannot start converter runtime: " + ex.Message);
            // 127 separates a runtime launch failure from a missing script (2).
            return 127;
        }
        if (child == null)
        {
            Console.Error.WriteLine("[doclite] cannot start converter runtime.");
            return 127;
        }

        // Wire the child's streams directly to ours.
        StartPump(() => PumpInput(child));
        Thread outThread = StartPump(() => Pump(child.StandardOutput.BaseStream, Console.OpenStandardOutput()));
        Thread errThread = StartPump(() => Pump(child.StandardError.BaseStream, Console.OpenStandardError()));

        child.WaitForExit();
        // The pumps get a bounded wait to drain output still buffered after exit. If something
        // else keeps the pipe open, the host still returns after two seconds.
        outThread.Join(2000);
        errThread.Join(2000);
        // Read the exit code before Dispose releases the process handle.
        int code = child.ExitCode;
        try { child.Dispose(); } catch { /* child may already be gone */ }
        return code;
    }

    private static Thread StartPump(ThreadStart body)
    {
        var t = new Thread(body);
        // Background threads are dropped when Main returns, so a stuck read cannot keep the
        // process alive.
        t.IsBackground = true;
        t.Start();
        return t;
    }

    // host stdin -> child stdin, then close the child's stdin for EOF.
    private static void PumpInput(Process child)
    {
        try
        {
            Stream inS = Console.OpenStandardInput();
            byte[] buf = new byte[64 * 1024];
            while (true)
            {
                int n = inS.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                child.StandardInput.BaseStream.Write(buf, 0, n);
                // Flushing each chunk keeps request/response exchanges from stalling in a buffer.
                child.StandardInput.BaseStream.Flush();
            }
        }
        catch { /* host closed its write end — forward the EOF */ }
        finally
        {
            // Closing the child's stdin is what delivers EOF to the script, even after a read
            // error.
            try { child.StandardInput.Close(); } catch { }
        }
    }

    // child stdout/stderr -> host, raw bytes.
    private static void Pump(Stream from, Stream to)
    {
        try
        {
            byte[] buf = new byte[64 * 1024];
            while (true)
            {
                int n = from.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                to.Write(buf, 0, n);
                to.Flush();
            }
        }
        catch { /* child pipe broke — nothing left to forward */ }
    }
}
