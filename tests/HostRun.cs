using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CyveNix.Tests
{
    // Starts the example host as a process, types the given lines on its console and returns
    // everything it printed.
    public sealed class HostRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cyvenix-" + Guid.NewGuid().ToString("N"));
        // Each run listens on its own port, so tests may run side by side.
        static int s_port = 20000 + Environment.ProcessId % 20000;
        public readonly int Port = System.Threading.Interlocked.Increment(ref s_port);
        readonly StringBuilder m_out = new StringBuilder();
        Process m_proc;

        internal static string HostDll()
        {
            string dir = AppContext.BaseDirectory;
            string cfg = dir.Contains("Release") ? "Release" : "Debug";
            return Path.GetFullPath(Path.Combine(dir, "../../../../example/bin", cfg, "net10.0/Host.dll"));
        }

        public HostRun Start(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(HostDll());
            psi.ArgumentList.Add("-root");
            psi.ArgumentList.Add(Root);
            foreach (string a in args) psi.ArgumentList.Add(a);
            if (Array.IndexOf(args, "-port") < 0 && Array.IndexOf(args, "-connect") < 0) { psi.ArgumentList.Add("-port"); psi.ArgumentList.Add(Port.ToString()); }
            m_proc = Process.Start(psi);
            m_proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_out) m_out.AppendLine(e.Data); };
            m_proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_out) m_out.AppendLine(e.Data); };
            m_proc.BeginOutputReadLine();
            m_proc.BeginErrorReadLine();
            return this;
        }

        public const string Cfg = "BepInEx/config/fentetor.draravo.professions.cfg";

        // Writes the settings file before the start, as a user edits it.
        public HostRun Settings(string text)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx/config"));
            System.IO.File.WriteAllText(Path.Combine(Root, Cfg), text);
            return this;
        }

        public HostRun Type(params string[] lines)
        {
            foreach (string l in lines) m_proc.StandardInput.WriteLine(l);
            m_proc.StandardInput.Flush();
            return this;
        }

        // Waits until the output holds the text (or the time is up) and returns the output.
        public string WaitFor(string text, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && !Output.Contains(text) && !m_proc.HasExited) System.Threading.Thread.Sleep(50);
            return Output;
        }

        // Types quit and waits for the host to end; returns all it printed.
        public string Quit()
        {
            Type("quit");
            if (!m_proc.WaitForExit(30000)) m_proc.Kill(true);
            m_proc.WaitForExit();
            return Output;
        }

        public string Output { get { lock (m_out) return m_out.ToString(); } }

        public string File(string relative) { return System.IO.File.ReadAllText(Path.Combine(Root, relative)); }

        public void Dispose()
        {
            try { if (!m_proc.HasExited) m_proc.Kill(true); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
