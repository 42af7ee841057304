/*
 * Hosts one PowerShell runspace for the object's lifetime. The constructor opens it and runs the
 * embedded engine script once, so its functions stay defined for later calls. InvokeAsync runs a
 * command with named parameters, and RunScriptAsync runs a script after setting session variables;
 * both run the blocking Invoke on a thread-pool task with a fresh pipeline on the shared runspace.
 * The running pipeline sits in _current so CancelCurrent can stop it, and WireStreams forwards
 * Information, Warning and Error records as PsLogLine callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading.Tasks;

namespace TorleRel
{
    /// <summary>
    /// One long-lived, non-interactive PowerShell runspace. The engine script is injected once;
    /// each call runs an engine function and pipes its progress back to the UI via onLog.
    /// </summary>
    public sealed class PowerShellHost : IDisposable
    {
        /// <summary>
        /// Shared by every call, so session state such as the engine functions and variables set by
        /// RunScriptAsync carries over between calls. Only Dispose closes it.
        /// </summary>
        private readonly Runspace _rs;
        /// <summary>
        /// The pipeline now invoking, or null; a single slot, so it tracks only the latest call
        /// started.
        /// </summary>
        private PowerShell _current;

        /// <summary>Cancel the running engine call: kill any external govc/qemu-img process
        /// it spawned (otherwise a stuck external tool keeps the host busy past a pipeline
        /// stop), then stop the PowerShell pipeline.</summary>
        public void CancelCurrent()
        {
            // Every running process with either name is killed, found by name alone. Failures to
            // list or kill are ignored, so the pipeline stop below still runs.
            foreach (string p in new string[] { "govc", "qemu-img" })
            {
                try
                {
                    foreach (System.Diagnostics.Process pr in System.Diagnostics.Process.GetProcessesByName(p))
                    {
                        try { pr.Kill(); } catch { }
                    }
                }
                catch { }
            }

            // Copied to a local because the invoking thread clears _current in its finally;
            // testing and stopping the field directly could race into a null.
            var c = _current;
            try { if (c != null) { c.Stop(); } } catch { }
        }

        public PowerShellHost()
        {
            _rs = RunspaceFactory.CreateRunspace();
            _rs.Open();

            string engine = ReadEmbedded(FindEngineResource());
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _rs;
                // AddScript without local scope leaves the script's definitions in the runspace
                // session, which lets later AddCommand calls find them.
                ps.AddScript(engine);
                ps.Invoke(); // loads the engine functions into the runspace
            }
        }

        private static string FindEngineResource()
        {
            string[] names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            // Takes the first resource name ending in Engine.ps1, compared case-insensitively;
            // with none, the constructor throws and no host is built.
            string found = System.Linq.Enumerable.FirstOrDefault(names,
                n => n.EndsWith("Engine.ps1", StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new InvalidOperationException("No *Engine.ps1 embedded resource found.");
            }
            return found;
        }

        private static string ReadEmbedded(string resourceName)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }

        /// <summary>Run an engine function by name with named parameters; stream logs via onLog.</summary>
        public Task<Collection<PSObject>> InvokeAsync(string command,
                                                      IDictionary<string, object> parameters,
                                                      Action<PsLogLine> onLog = null)
        {
            // Task.Run keeps the blocking Invoke off the caller's thread. onLog is raised from the
            // pipeline's thread, so a UI handler must marshal its own updates.
            return Task.Run(() =>
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = _rs;
                    ps.AddCommand(command);
                    if (parameters != null)
                    {
                        foreach (var kv in parameters)
                        {
                            ps.AddParameter(kv.Key, kv.Value);
                        }
                    }
                    WireStreams(ps, onLog);
                    // Set just before Invoke and cleared in finally, so CancelCurrent stops only a
                    // call in flight. A stopped pipeline makes Invoke throw, and the awaiting
                    // caller sees a faulted task.
                    _current = ps;
                    try
                    {
                        return ps.Invoke();
                    }
                    finally
                    {
                        _current = null;
                    }
                }
            });
        }

        /// <summary>Run an arbitrary script with the given session variables set first.</summary>
        public Task<Collection<PSObject>> RunScriptAsync(string script,
                                                         IDictionary<string, object> variables,
                                                         Action<PsLogLine> onLog)
        {
            return Task.Run(() =>
            {
                if (variables != null)
                {
                    foreach (var kv in variables)
                    {
                        // Set on the runspace itself, so these variables outlive this call and are
                        // visible to later commands.
                        _rs.SessionStateProxy.SetVariable(kv.Key, kv.Value);
                    }
                }
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = _rs;
                    ps.AddScript(script);
                    WireStreams(ps, onLog);
                    _current = ps;
                    try
                    {
                        return ps.Invoke();
                    }
                    finally
                    {
                        _current = null;
                    }
                }
            });
        }

        private static void WireStreams(PowerShell ps, Action<PsLogLine> onLog)
        {
            if (onLog == null)
            {
                return;
            }

            ps.Streams.Information.DataAdded += delegate(object s, DataAddedEventArgs e)
            {
                // Information records carry "LEVEL<TAB>message".
                string raw = ps.Streams.Information[e.Index]?.MessageData?.ToString() ?? "";
                string level = "INFO", msg = raw;
                // Splits at the first tab only: "WARN<tab>disk low" gives level WARN and message
                // "disk low". Text with no tab becomes an INFO line holding the whole text.
                int tab = raw.IndexOf('\t');
                if (tab >= 0)
                {
                    level = raw.Substring(0, tab);
                    msg = raw.Substring(tab + 1);
                }
                onLog(new PsLogLine { Level = level, Message = msg });
            };
            ps.Streams.Warning.DataAdded += delegate(object s, DataAddedEventArgs e)
            {
                onLog(new PsLogLine { Level = "WARN", Message = ps.Streams.Warning[e.Index]?.ToString() ?? "" });
            };
            ps.Streams.Error.DataAdded += delegate(object s, DataAddedEventArgs e)
            {
                onLog(new PsLogLine { Level = "ERROR", Message = ps.Streams.Error[e.Index]?.ToString() ?? "" });
            };
        }

        public void Dispose()
        {
            try
            {
                // Errors from closing are swallowed so disposal never throws.
                _rs?.Close();
                _rs?.Dispose();
            }
            catch
            {
            }
        }
    }

    public sealed class PsLogLine
    {
        /// <summary>
        /// For Information records the level is whatever text precedes the tab, so values outside
        /// this list can arrive.
        /// </summary>
        public string Level   { get; set; }   // INFO | WARN | ERROR | DEBUG
        public string Message { get; set; }
    }
}
