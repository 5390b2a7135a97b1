using CefSharp.WinForms;
using ChromiumConcept;
using ChromiumConcept.BusinessLayer;
using ChromiumConcept.BusinessLayer.Models;
using ChromiumConcept.Util;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the registry folder, the screens and the browser's standard output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChromiumConcept.Tests
{
    /// <summary>
    /// Each test starts on a registry without the driver's keys or a licence, with the program's
    /// bound object on the browser stand-in, whose lines are captured.
    /// </summary>
    public abstract class ProgramTest : IDisposable
    {
        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _syncOutput;
        protected readonly FrontEndInteraction FrontEnd;

        protected ProgramTest()
        {
            foreach (var key in new[] { @"SOFTWARE\OSBASE", CustomerProperties.RegKeyLicense, @"SYSTEM\CurrentControlSet\Enum\DISPLAY" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Utils.ShowIdSlash = false;
            Win32ApiHelper.ResetDisplayPositionsCache();
            _syncOutput = TextWriter.Synchronized(_output);
            Console.SetOut(_syncOutput);
            FrontEnd = new FrontEndInteraction(new ChromiumWebBrowser("about:blank"));
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
        }

        /// <summary>
        /// The first script the browser was asked to run that starts with the prefix, waited for
        /// up to ten seconds
        /// </summary>
        protected string WaitForScript(string prefix)
        {
            for (var i = 0; i < 100; i++)
            {
                string text;
                lock (_syncOutput)
                    text = _output.ToString();
                foreach (var line in text.Split('\n'))
                {
                    if (line.StartsWith(prefix))
                        return line.TrimEnd('\r');
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No script starting with " + prefix + " in: " + _output);
        }

        /// <summary>
        /// The driver's keys as its installer leaves them, with the given DeviceMap value for each
        /// screen in order
        /// </summary>
        protected static RegistryKey InstallDriver(params int[] values)
        {
            var deviceMap = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE\iDisplay\DeviceMap");
            for (var i = 0; i < values.Length; i++)
                deviceMap.SetValue(Utils.ScreensList[i + 1], values[i], RegistryValueKind.DWord);
            return deviceMap;
        }
    }
}
