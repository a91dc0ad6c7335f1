using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// udos, N8xBasText, the current folder and the console are shared state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder that is the current directory while a program runs in it.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public readonly string Path = Directory.CreateTempSubdirectory("d88test").FullName;

        public string this[string name] => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// Runs an action here with the console captured and returns what it printed.
        /// </summary>
        public string Run(Action action)
        {
            TextWriter stdout = Console.Out;
            TextReader stdin = Console.In;
            string cwd = Directory.GetCurrentDirectory();
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(""));
            Directory.SetCurrentDirectory(Path);
            try
            {
                action();
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Console.SetOut(stdout);
                Console.SetIn(stdin);
            }
            return output.ToString();
        }

        /// <summary>
        /// Starts a program's own entry point here.
        /// </summary>
        public string Run(Assembly program, params string[] args) => Run(() => program.EntryPoint.Invoke(null, new object[] { args }));

        /// <summary>
        /// Starts a program's built assembly here in a process of its own, as a user would.
        /// </summary>
        public string Start(Assembly program, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Path, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(program.Location);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(info);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public string D88(params string[] args) => Run(typeof(D88TOOL.Program).Assembly, args);

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    static class TestData
    {
        /// <summary>
        /// Tests that call the programs' classes directly need Shift_JIS as the programs' Main
        /// registers it.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// The same random bytes for the same seed.
        /// </summary>
        public static byte[] Bytes(int count, int seed)
        {
            var data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
