// Stands in for the PowerShell engine inside System.Management.Automation: runs a pipeline's script in pwsh
// from the PowerShell dotnet tool (7.6.10), with PwshPipeline.ps1 as the runner, and reads back its records.
// pwsh is found through the environment variable PWSH_PATH, else in .tools/pwsh (the tool path .ci/run
// installs into) in a folder above this assembly, else on PATH.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Host;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class PwshProcess
    {
        internal sealed class Result
        {
            /// <summary>$error at the end of the script: ErrorRecord entries, newest first.</summary>
            public ArrayList Errors = new ArrayList();

            /// <summary>The terminating error that stopped the script, if any.</summary>
            public Exception Failure;
        }

        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private static readonly Lazy<string> EncodedRunner = new Lazy<string>(() =>
        {
            using (var reader = new StreamReader(typeof(PwshProcess).Assembly.GetManifestResourceStream("PwshPipeline.ps1")))
            {
                return Convert.ToBase64String(Encoding.Unicode.GetBytes(reader.ReadToEnd()));
            }
        });

        internal static string FindPwsh()
        {
            string path = Environment.GetEnvironmentVariable("PWSH_PATH");
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(PwshProcess).Assembly.Location)); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, ".tools", "pwsh", "pwsh");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return "pwsh";
        }

        internal static Result Run(string script, IDictionary<string, object> variables, PSHostUserInterface ui, Action<PSObject> output)
        {
            string marker = "\u0001" + Guid.NewGuid().ToString("N") + ":";
            string input = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "marker", marker },
                { "script", script },
                { "variables", VariableData.ToPlain(variables) }
            }, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });

            var startInfo = new ProcessStartInfo(FindPwsh(), "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + EncodedRunner.Value)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            var result = new Result();
            bool ended = false;
            Process started;
            try
            {
                started = Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                throw new RuntimeException(string.Format("Unable to start pwsh '{0}': set PWSH_PATH or install the PowerShell dotnet tool (see the README)", startInfo.FileName));
            }
            using (Process process = started)
            {
                var stderr = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // Lines without the marker are the script's own console writes, which a hosted
                    // runspace does not see either.
                    if (line.StartsWith(marker, StringComparison.Ordinal))
                    {
                        ended |= Dispatch(JsonConvert.DeserializeObject<JObject>(line.Substring(marker.Length), ReadSettings), ui, output, result);
                    }
                }
                process.WaitForExit();
                if (!ended)
                {
                    throw new RuntimeException(string.Format("pwsh ended with exit code {0} before the script's end: {1}", process.ExitCode, stderr.Result));
                }
            }
            return result;
        }

        /// <summary>Hands one record on; true for the last record ($error).</summary>
        private static bool Dispatch(JObject record, PSHostUserInterface ui, Action<PSObject> output, Result result)
        {
            string text = (string)record["text"];
            switch ((string)record["kind"])
            {
                case "output":
                    object value = ToValue((string)record["type"], (string)record["json"]);
                    output(value == null ? null : new PSObject(value));
                    break;
                case "host":
                    WriteHost(ui, text, (bool)record["noNewLine"], (int?)record["foreground"] ?? -1, (int?)record["background"] ?? -1);
                    break;
                case "warning":
                    ui?.WriteWarningLine(text);
                    break;
                case "verbose":
                    ui?.WriteVerboseLine(text);
                    break;
                case "debug":
                    ui?.WriteDebugLine(text);
                    break;
                case "error":
                    ui?.WriteErrorLine(text);
                    break;
                case "failed":
                    // The failure keeps only its message and whether it was a runtime error, not
                    // the type of the exception that stopped the script.
                    result.Failure = (bool)record["runtime"] ? new RuntimeException(text) : new Exception(text);
                    break;
                case "errors":
                    foreach (JToken e in record["errors"])
                    {
                        string message = (string)e["text"];
                        // Each error's Exception is a RuntimeException or a plain Exception that
                        // holds only the message, whereas PowerShell's ErrorRecord keeps the
                        // exception with its own type.
                        result.Errors.Add(new ErrorRecord((bool)e["runtime"] ? new RuntimeException(message) : new Exception(message),
                            new InvocationInfo((int?)e["line"] ?? 0, (int?)e["offset"] ?? 0, (string)e["lineText"]),
                            new ErrorCategoryInfo((string)e["category"]), (string)e["errorId"]));
                    }
                    return true;
            }
            return false;
        }

        /// <summary>Write-Host: a colour left out is the raw UI's.</summary>
        private static void WriteHost(PSHostUserInterface ui, string text, bool noNewLine, int foreground, int background)
        {
            if (ui == null)
            {
                return;
            }
            if (foreground < 0 && background < 0)
            {
                if (noNewLine)
                {
                    ui.Write(text);
                }
                else
                {
                    ui.WriteLine(text);
                }
                return;
            }
            ConsoleColor fg = foreground < 0 ? ui.RawUI.ForegroundColor : (ConsoleColor)foreground;
            ConsoleColor bg = background < 0 ? ui.RawUI.BackgroundColor : (ConsoleColor)background;
            if (noNewLine)
            {
                ui.Write(fg, bg, text);
            }
            else
            {
                ui.WriteLine(fg, bg, text);
            }
        }

        /// <summary>
        /// An output object from its .NET type name in pwsh and its JSON: strings, numbers, booleans, dates
        /// and guids come back as such; other objects as Dictionary&lt;string, object&gt;, arrays as object[].
        /// </summary>
        internal static object ToValue(string typeName, string json)
        {
            object value = Plain(JsonConvert.DeserializeObject<JToken>(json, ReadSettings));
            Type type = typeName == null ? null : Type.GetType(typeName);
            // Output comes back as plain data. In PowerShell each PSObject wraps the live .NET
            // object, but here only primitives, decimal, DateTime and Guid get their type back,
            // and other objects stay dictionaries or arrays.
            if (value != null && type != null && (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime)))
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            if (value is string && type == typeof(Guid))
            {
                return Guid.Parse((string)value);
            }
            return value;
        }

        private static object Plain(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
                case JTokenType.Array:
                    return token.Select(Plain).ToArray();
                case null:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
