// Stand-in for the Halide namespace that src/ScssBuilder/Program.cs imports: only the members it
// calls, written from those calls. SCSS compiling is handed on to Debian's sassc (apt package sassc).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Halide
{
    public static class SysOut
    {
        public static Task WriteAsync(string value) => Console.Out.WriteAsync(value);

        public static Task WriteLineAsync(string value = "") => Console.Out.WriteLineAsync(value);
    }

    public static class Strings
    {
        public static bool HasValue(string value) => !string.IsNullOrWhiteSpace(value);
    }

    public static class Storage
    {
        /// <summary>Deletes every file and subfolder inside path; the folder itself stays.</summary>
        public static Task DirectoryPurge(string path)
        {
            foreach (string file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }
            foreach (string folder in Directory.GetDirectories(path))
            {
                Directory.Delete(folder, true);
            }
            return Task.CompletedTask;
        }

        /// <summary>Copies all files and subfolders (empty ones too), overwriting.</summary>
        public static Task DirectoryCopy(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, folder)));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), true);
            }
            return Task.CompletedTask;
        }

        /// <summary>Copies the files whose extension is listed (any case), keeping their relative folders.</summary>
        public static Task DirectoryGlobCopy(string source, string destination, bool recursive, List<string> extensions)
        {
            Directory.CreateDirectory(destination);
            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (string file in Directory.GetFiles(source, "*", option))
            {
                if (extensions.Any(extension => string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase)))
                {
                    string target = Path.Combine(destination, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            return Task.CompletedTask;
        }
    }

    public static class Scss
    {
        /// <summary>
        /// Appends to the main file one @import line per .scss file under each include path, a web
        /// path under scssRelativePath (e.g. "/scss-cache/custom/" is the folder scssRootPath/custom).
        /// </summary>
        public static async Task InjectScssPartials(string scssRootPath, string scssRelativePath, string scssMainFile, string[] includePathsPartialsDependencies)
        {
            List<string> imports = new List<string>();
            foreach (string includePath in includePathsPartialsDependencies)
            {
                string folder = Path.Combine(scssRootPath, includePath.Substring(scssRelativePath.Length).Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(folder))
                {
                    imports.AddRange(Directory.GetFiles(folder, "*.scss", SearchOption.AllDirectories)
                        .Select(file => Path.GetRelativePath(scssRootPath, file).Replace(Path.DirectorySeparatorChar, '/'))
                        .OrderBy(file => file, StringComparer.Ordinal)
                        .Select(file => $"@import \"{file}\";"));
                }
            }
            await File.AppendAllTextAsync(Path.Combine(scssRootPath, scssMainFile), Environment.NewLine + string.Join(Environment.NewLine, imports) + Environment.NewLine);
        }

        /// <summary>
        /// Compiles scssPath to cssPath through sassc, expanded in debug mode, else compressed. A failed
        /// compile throws an AggregateException carrying sassc's error text and writes no CSS.
        /// </summary>
        public static async Task<string> TranspileScss(string scssPath, string cssPath, bool debugMode)
        {
            ProcessStartInfo start = new ProcessStartInfo("sassc")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add("--style");
            start.ArgumentList.Add(debugMode ? "expanded" : "compressed");
            start.ArgumentList.Add(scssPath);

            using Process sassc = Process.Start(start);
            Task<string> css = sassc.StandardOutput.ReadToEndAsync();
            Task<string> error = sassc.StandardError.ReadToEndAsync();
            await sassc.WaitForExitAsync();

            if (sassc.ExitCode != 0)
            {
                throw new AggregateException(new InvalidOperationException(await error));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(cssPath));
            await File.WriteAllTextAsync(cssPath, await css);
            return $"{cssPath} written ({new FileInfo(cssPath).Length} bytes)";
        }
    }
}
