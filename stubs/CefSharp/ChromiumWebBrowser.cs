/*
 * STAND-IN for CefSharp's ChromiumWebBrowser (the Chromium renderer), which is not served here and
 * cannot run under Mono. It renders nothing. Each script the program asks it to run, and each
 * dev-tools request, is written as one line on standard output. The page's calls are read from
 * standard input, one a line, written as the page writes them, e.g. getCurrentPreset(),
 * applyPreset("...json...") or isLicenseLinkVisible; each is made on a background thread against
 * the registered object (camelCase name to the C# member, arguments as JSON values, optional
 * arguments left out take their defaults) and the returned value is written as one line.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private static readonly object _outputLock = new object();
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private Thread _reader;

        public string Address { get; }

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public void RegisterJsObject(string name, object obj)
        {
            _objects[name] = obj;
        }

        /// <summary>
        /// The page starts calling once the browser is shown, as Chromium loads it then.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_reader != null || _objects.Count == 0)
                return;
            _reader = new Thread(ReadCalls) { IsBackground = true };
            _reader.Start();
        }

        public void ExecuteScriptAsync(string script)
        {
            WriteLine(script);
        }

        public void ShowDevTools()
        {
            WriteLine("ShowDevTools()");
        }

        private static void WriteLine(string line)
        {
            lock (_outputLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                try
                {
                    var result = Call(line.Trim());
                    if (result is string text)
                        WriteLine(text);
                    else if (result != null)
                        WriteLine(JsonConvert.SerializeObject(result));
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    WriteLine("Error: " + inner.Message);
                }
            }
        }

        /// <summary>
        /// Calls "[object.]member(args)" or reads "[object.]property"; without an object name the
        /// first registered object is meant.
        /// </summary>
        private object Call(string line)
        {
            var paren = line.IndexOf('(');
            var path = (paren < 0 ? line : line.Substring(0, paren)).TrimEnd(';', ' ');
            var dot = path.LastIndexOf('.');
            var target = dot < 0 ? _objects.Values.First() : _objects[path.Substring(0, dot)];
            var member = path.Substring(dot + 1);
            member = char.ToUpperInvariant(member[0]) + member.Substring(1);

            if (paren < 0)
                return target.GetType().GetProperty(member).GetValue(target);

            var close = line.LastIndexOf(')');
            var args = JArray.Parse("[" + line.Substring(paren + 1, close - paren - 1) + "]");
            foreach (var method in target.GetType().GetMethods().Where(m => m.Name == member))
            {
                var parameters = method.GetParameters();
                if (args.Count > parameters.Length || parameters.Skip(args.Count).Any(p => !p.IsOptional))
                    continue;
                object[] values;
                try
                {
                    values = parameters.Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }
                return method.Invoke(target, values);
            }
            throw new MissingMethodException(target.GetType().Name, member);
        }
    }
}
