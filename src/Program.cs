using System;
using System.ServiceModel;
using Microsoft.Win32;
using System.ServiceModel.Description;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace UacConsoleServer
{
    class Program
    {
        public static int SourceProcessId;
        public static bool IsExecuting;
        public static bool ShutdownRequested;
        public static AutoResetEvent ProcessEvent;

        static void Main(string[] args)
        {
            string commandLine = Environment.CommandLine;

            Common.GetNextArgument(ref commandLine); //ignore program name

            if (!string.IsNullOrWhiteSpace(commandLine))
            {
                int serverIdleTimeout = Common.GetServerIdleTimeout();
                string arg = Common.GetNextArgument(ref commandLine);
                int.TryParse(arg, out SourceProcessId);

                if (SourceProcessId <= 0)
                    return;

                string pwd = Common.GetNextArgument(ref commandLine);

                if (!string.IsNullOrWhiteSpace(pwd))
                {
                    if(pwd == "/idletimeout")
                    {
                        arg = Common.GetNextArgument(ref commandLine);

                        int idleTimeout;

                        if (int.TryParse(arg, out idleTimeout))
                            if (idleTimeout >= -1)
                            {
                                Common.SetServerIdleTimeout(idleTimeout);
                                return;
                            }
                    }
                    else
                    {
                        if (pwd.StartsWith("\"") && pwd.EndsWith("\""))
                            pwd = pwd.Substring(1, pwd.Length - 2);

                        UacStarter uacStarter = new UacStarter();
                        uacStarter.StartProcess(pwd, commandLine);
                        return;
                    }
                }
                else if (serverIdleTimeout > 0)
                {
                    ProcessEvent = new AutoResetEvent(false);

                    using (ServiceHost serviceHost = new ServiceHost(typeof(UacStarter), new Uri("net.pipe://localhost")))
                    {
                        serviceHost.AddServiceEndpoint(typeof(IUacStarter), new NetNamedPipeBinding(), "UacStarter_" + SourceProcessId);
                        serviceHost.Open();

                        while (ProcessEvent.WaitOne(serverIdleTimeout * 1000) || IsExecuting)
                        {
                            if (ShutdownRequested)
                                break;
                        }

                        serviceHost.Close();
                    }
                }
            }
        }
    }

    internal class UacStarter : IUacStarter
    {
        public void StartProcess(string pwd, string command)
        {
            Common.FreeConsole();

            if (!Common.AttachConsole(Program.SourceProcessId))
            {
                Program.ShutdownRequested = true;
                if (Program.ProcessEvent != null)
                    Program.ProcessEvent.Set();
                return;
            }

            try
            {
                if (Program.IsExecuting)
                    Console.Error.WriteLine("UacConsole error: Already running an elevated process right now.");
                else
                {
                    Program.IsExecuting = true;

                    var processStartInfo = new ProcessStartInfo();
                    processStartInfo.Arguments = "/c " + command;
                    processStartInfo.FileName = "cmd.exe";
                    processStartInfo.WorkingDirectory = pwd;
                    processStartInfo.UseShellExecute = false;

                    var process = Process.Start(processStartInfo);
                    process.WaitForExit();
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine(Common.FormatMultiline("UacConsole error: Cannot start requested process. " + ex.Message, Console.WindowWidth));
            }
            finally
            {
                Common.FreeConsole();
                if (Program.ProcessEvent != null)
                    Program.ProcessEvent.Set();
                Program.IsExecuting = false;
            }
        }

        public void Shutdown()
        {
            Program.ShutdownRequested = true;
            Program.ProcessEvent.Set();
        }
    }

    static class Common
    {
        public const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        public static string GetNextArgument(ref string command)
        {
            var match = Regex.Match(command, @"^\s*((""." + "+?\"" + @"|[^"" ])+)\s*");
            if (match.Success)
            {
                string arg = match.Groups[1].Value;
                command = command.Substring(match.Length);
                return arg;
            }
            return null;
        }

        public static int GetServerIdleTimeout()
        {
            int serverIdleTimeout = 30;

            RegistryKey uacConsoleKey = Registry.LocalMachine.OpenSubKey(@"Software\Unclassified\UacConsole");
            if (uacConsoleKey != null)
            {
                var serverIdleTimeoutValue = uacConsoleKey.GetValue("ServerIdleTimeout");
                if (serverIdleTimeoutValue != null)
                {
                    try { serverIdleTimeout = Convert.ToInt32(serverIdleTimeoutValue); }
                    catch { }
                    if (serverIdleTimeout < 1)
                        serverIdleTimeout = 0;
                }
            }
            return serverIdleTimeout;
        }

        public static void SetServerIdleTimeout(int value)
        {
            RegistryKey uacConsoleKey = Registry.LocalMachine.CreateSubKey(@"Software\Unclassified\UacConsole");
            if(value >= 0)
                uacConsoleKey.SetValue("ServerIdleTimeout", value, RegistryValueKind.DWord);
            else
                uacConsoleKey.DeleteValue("ServerIdleTimeout", false);
        }

        public static void WriteMulti(string text)
        {
            Console.Write(FormatMultiline(text, Console.WindowWidth));
        }

        public static string FormatMultiline(string input, int width)
        {
            int startSpaces = 0;

            for (; input[startSpaces] == ' '; ++startSpaces)
                ;

            string indention = "";

            if (startSpaces > 0)
            {
                indention = new string(' ', startSpaces);
                input = input.Substring(startSpaces);
                width -= startSpaces;
            }

            string text = "";

            do
            {
                int breakIndex = width - 1;

                if (breakIndex >= input.Length)
                    breakIndex = input.Length;
                else
                    while (breakIndex > 0 && input[breakIndex] != ' ')
                        --breakIndex;

                if (breakIndex == 0)
                    breakIndex = width - 1;

                text += indention + input.Substring(0, breakIndex) + Environment.NewLine;

                if (breakIndex + 1 < input.Length)
                    input = input.Substring(breakIndex + 1);
                else
                    input = "";

            } while (input.Length > 0);

            return text;
        }

        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
                }
                return null;
            }
        }

        public static string AssemblyInformationalVersion
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return ((System.Reflection.AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
                }
                return null;
            }
        }

        public static string AssemblyCopyright
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return ((System.Reflection.AssemblyCopyrightAttribute)attributes[0]).Copyright;
                }
                return null;
            }
        }
    }

    [ServiceContract]
    public interface IUacStarter
    {
        [OperationContract]
        void StartProcess(string pwd, string command);

        [OperationContract]
        void Shutdown();
    }
}
