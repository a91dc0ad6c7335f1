using System;
using System.IO;
using System.Reflection;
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

        static TempDir()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public string this[string name] => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// Starts the program's own entry point here with the given arguments and returns what
        /// it printed.
        /// </summary>
        public string Run(Assembly program, params string[] args)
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
                program.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Console.SetOut(stdout);
                Console.SetIn(stdin);
            }
            return output.ToString();
        }

        public string D88(params string[] args) => Run(typeof(D88TOOL.Program).Assembly, args);

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
