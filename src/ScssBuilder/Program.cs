/*
 * Builds one project's stylesheet. It reads a project name and an optional mode=release argument,
 * and finds the solution root from the executable's base directory. It then empties or creates the
 * project's wwwroot/assets/scss-cache folder and copies into it the project's scss folder and the
 * .scss files from its BlockList component views. Only when the cache's custom/content-blocks
 * folder then exists does BuildScss run: it injects partials into application.scss and transpiles
 * that file to wwwroot/assets/stylesheets/application.css. Every failure path sets
 * Environment.ExitCode to 1, and Main hands that code to Environment.Exit at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Halide;

namespace ScssBuilder
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            // Default project used when no non-mode argument is given.
            string project = "Tolnedra";
            bool   releaseMode = false;

            // output

            await SysOut.WriteLineAsync();
            await SysOut.WriteAsync("ScssBuilder => Started");

            // parse arguments: project (project name) and debug/release mode (debug implied)
            if (args.Length > 0)
            {
                foreach (string arg in args)
                {
                    // The match ignores case. "MODE=Release" lowers to "mode=release", splits into
                    // ["mode", "release"] and turns on release mode. "mode=" splits to one entry
                    // and "mode=a=b" to three, so both leave debug mode.
                    if (arg.ToLower().StartsWith("mode="))
                    {
                        string[] splits = arg.ToLower().Split('=', StringSplitOptions.RemoveEmptyEntries);
                        if (splits.Length == 2)
                        {
                            if (splits[1] == "release")
                            {
                                releaseMode = true;
                            }
                        }
                    }
                    else
                    {
                        // Any other argument replaces the project, keeping its casing, so with
                        // several such arguments the last one wins.
                        project = arg;
                    }
                }
            }

            // output

            if (releaseMode)
            {
                await SysOut.WriteLineAsync(" (Release Mode)");
            }
            else
            {
                await SysOut.WriteLineAsync(" (Debug Mode)");
            }

            // run the build process
            if (Strings.HasValue(project))
            {
                // Cuts the base directory at the last separator-prefixed "bin", then at
                // the last remaining "ScssBuilder", so the root ends with a separator, e.g.
                // "/src/ScssBuilder/bin/Debug/net5.0/" becomes "/src/".
                string solutionRoot = AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.LastIndexOf($"{Path.DirectorySeparatorChar}bin", StringComparison.Ordinal));
                       // If "ScssBuilder" is not found, LastIndexOf returns -1 and Substring
                       // throws, so the executable must run from below a folder with that name.
                       solutionRoot = solutionRoot.Substring(0, solutionRoot.LastIndexOf("ScssBuilder", StringComparison.Ordinal));

                await SysOut.WriteLineAsync($"ScssBuilder => {solutionRoot}");

                // Outer slashes are trimmed and inner forward slashes become the platform
                // separator. On Windows, "/Apps/Tolnedra/" becomes "Apps\Tolnedra".
                string appProjectPath = project.Trim('/').Replace("/", Path.DirectorySeparatorChar.ToString());
                string blocksPath = Path.Combine(solutionRoot, appProjectPath, "Views", "Partials", "BlockList", "Components");
                string scssSourcePath = Path.Combine(solutionRoot, appProjectPath, "scss");
                string scssBuildPath = Path.Combine(solutionRoot, appProjectPath, "wwwroot", "assets", "scss-cache");
                // Nested inside the cache, so the purge below also removes block styles from the
                // previous run.
                string scssCustomBuildPath = Path.Combine(scssBuildPath, "custom", "content-blocks");

                // output

                await SysOut.WriteAsync("ScssBuilder => Cleaning existing SCSS cache files... ");

                // clean all files and folders from scss build folder
                if (Directory.Exists(scssBuildPath))
                {
                    await Storage.DirectoryPurge(scssBuildPath);
                }
                else
                {
                    Directory.CreateDirectory(scssBuildPath);
                    // Polls every 10 ms until the new directory is visible, with no timeout.
                    while (!Directory.Exists(scssBuildPath))
                    {
                        await Task.Delay(10);
                    }
                }
                await SysOut.WriteLineAsync("DONE");

                // output

                await SysOut.WriteAsync("ScssBuilder => Copying SCSS files to cache... ");

                // copy base scss folder to scss build folder
                if (Directory.Exists(scssSourcePath))
                {
                    await Storage.DirectoryCopy(scssSourcePath, scssBuildPath);
                }

                // copy SCSS files from block list folders to custom/content-blocks folder in scss build folder
                if (Directory.Exists(blocksPath))
                {
                    // Block styles land under custom/content-blocks, and that folder's existence
                    // later decides whether the build runs.
                    await Storage.DirectoryGlobCopy(blocksPath, scssCustomBuildPath, true, new List<string>
                    {
                        ".scss"
                    });
                }
                await SysOut.WriteLineAsync("DONE");

                // run the build
                if (Directory.Exists(scssCustomBuildPath))
                {
                    await BuildScss(solutionRoot, appProjectPath, releaseMode);
                }
                else
                {
                    // The purge emptied the cache, so content-blocks exists only if one of the
                    // copies created it. Otherwise the path is reported as invalid.
                    await SysOut.WriteLineAsync($"ScssBuilder => Invalid project path ({appProjectPath})");
                    Environment.ExitCode = 1;
                }

                // output

                await SysOut.WriteLineAsync("ScssBuilder => Build Complete");
            }
            else
            {
                // output

                await SysOut.WriteLineAsync("ScssBuilder => Error: missing application project path (e.g. Tolnedra)");
                // Reached when the project fails Strings.HasValue, for example when an empty
                // argument replaced the default.
                await SysOut.WriteLineAsync("ScssBuilder => ABORTED");
                Environment.ExitCode = 1;
            }

            // output

            await SysOut.WriteLineAsync();

            // Exits with code 1 when the build aborted, the project path was invalid or the build
            // failed, else with 0.
            Environment.Exit(Environment.ExitCode);
        }
        /// <summary>
        /// pathPrefix is the solution root. The paths are rebuilt here, and scssRootPath matches
        /// Main's scssBuildPath.
        /// </summary>
        private static async Task BuildScss(string pathPrefix, string appProjectPath, bool releaseMode)
        {
            // Only AggregateException is caught; each inner message is printed, the exit code is
            // set to 1 and the build step still ends normally.
            try
            {
                string projectRootPath = Path.Combine(pathPrefix, appProjectPath);
                string scssRootPath    = Path.Combine(projectRootPath, "wwwroot", "assets", "scss-cache");
                string appScssPath     = Path.Combine(scssRootPath, "application.scss");
                string cssFilePath     = Path.Combine(projectRootPath, "wwwroot", "assets", "stylesheets", "application.css");

                // Injection points application.scss at the partials under /scss-cache/custom/, so
                // the block styles copied earlier are part of the transpiled output.
                await SysOut.WriteAsync("ScssBuilder => Injecting partials...");

                // inject partials (must be run before transpile)
                await Scss.InjectScssPartials(
                    scssRootPath:                    scssRootPath,
                    scssRelativePath:                "/scss-cache/",
                    scssMainFile:                    "application.scss",
                    includePathsPartialsDependencies: new[] { "/scss-cache/custom/" }
                );

                await SysOut.WriteLineAsync(" DONE");
                // The third TranspileScss argument is the inverse of release mode: debug builds
                // pass true and release builds pass false.
                await SysOut.WriteAsync("ScssBuilder => Transpiling SCSS...");

                // transpile
                string result = await Scss.TranspileScss(
                    appScssPath,
                    cssFilePath,
                    !releaseMode
                );

                await SysOut.WriteLineAsync(" DONE");

                // output

                await SysOut.WriteLineAsync(result);
            }
            catch (AggregateException aex)
            {
                // Each inner exception message is trimmed and printed on its own prefixed line.
                foreach (Exception ex in aex.InnerExceptions)
                {
                    await SysOut.WriteLineAsync($"ScssBuilder => {ex.Message.Trim()}");
                }
                // The exit code is set here rather than rethrowing, so Main still prints "Build
                // Complete" before exiting with 1.
                Environment.ExitCode = 1;
            }
        }
    }
}
