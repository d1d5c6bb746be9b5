/*
 * Integration tests that run the built ScssBuilder as its own dotnet process against project trees
 * written under a fresh temp folder, then check its console output and the CSS it writes. The
 * constructor copies the builder's binaries into that folder, Write lays out input files relative
 * to it, Run starts the builder with the given arguments and returns its standard output after it
 * exits, and Dispose deletes the folder. Project sets up a minimal application: a main stylesheet
 * plus a Hero component holding a partial and a view.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScssBuilder.Tests
{
    // Runs the built ScssBuilder from <temp>/ScssBuilder-<random>/ScssBuilder/bin/, so the folder
    // above it is its solution root, though that folder's name holds "ScssBuilder" too.
    public class BuildTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own randomly named tree and
        /// runs cannot see each other's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ScssBuilder-" + Path.GetRandomFileName());

        public BuildTests()
        {
            string bin = Path.Combine(root, "ScssBuilder", "bin");
            Directory.CreateDirectory(bin);
            // Only these three files are copied, so the builder must run from just its own
            // assembly, its runtime config and Halide.dll.
            foreach (string name in new[] { "ScssBuilder.dll", "ScssBuilder.runtimeconfig.json", "Halide.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(bin, name));
            }
        }

        /// <summary>
        /// Deleting recursively also removes whatever the builder generated, such as the cache and
        /// stylesheets folders.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        private void Write(string path, string text)
        {
            string file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private string Read(string path) => File.ReadAllText(Path.Combine(root, path));

        private string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "ScssBuilder", "bin", "ScssBuilder.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private void Project(string name, string applicationScss)
        {
            Write($"{name}/scss/application.scss", applicationScss);
            // The partial uses $brand without defining it, so it compiles only if it lands after
            // application.scss's definition; #123456 in the hero rule shows that it was imported
            // there.
            Write($"{name}/Views/Partials/BlockList/Components/Hero/_x.scss", ".hero { background: $brand; }");
            Write($"{name}/Views/Partials/BlockList/Components/Hero/Hero.cshtml", "<div class=\"hero\"></div>");
        }

        [Fact]
        public void DebugBuildCleansCacheCopiesPartialsAndWritesExpandedCss()
        {
            Project("Site", "$brand: #123456;\n.card { .title { color: $brand; } }\n");
            // A leftover cache file that the build must remove.
            Write("Site/wwwroot/assets/scss-cache/stale/old.scss", "");

            string output = Run("Site", "mode=");

            Assert.Contains("(Debug Mode)", output);
            Assert.Contains("application.css written", output);
            // Removing carriage returns lets the expanded-style checks below match on any
            // platform's line endings.
            string css = Read("Site/wwwroot/assets/stylesheets/application.css").Replace("\r", "");
            Assert.Contains(".card .title {\n  color: #123456;\n}", css);
            Assert.Contains(".hero {\n  background: #123456;\n}", css);
            string cache = Path.Combine(root, "Site", "wwwroot", "assets", "scss-cache");
            Assert.False(Directory.Exists(Path.Combine(cache, "stale")));
            Assert.Empty(Directory.GetFiles(cache, "*.cshtml", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReleaseBuildOfLastNestedProjectArgumentWritesCompressedCss()
        {
            Project("apps/site", "$brand: #123456;\n.card { .title { color: $brand; } }\n");

            // Only apps/site exists, so the CSS appearing there shows that the last project
            // argument is the one built.
            string output = Run("Other", "apps/site", "mode=Release");

            Assert.Contains("(Release Mode)", output);
            Assert.Equal(".card .title{color:#123456}.hero{background:#123456}", Read("apps/site/wwwroot/assets/stylesheets/application.css").Trim());
        }

        [Fact]
        public void DefaultProjectWithoutBlocksIsReportedAsInvalidPath()
        {
            Assert.Contains("ScssBuilder => Invalid project path (Tolnedra)", Run());
        }

        [Fact]
        public void EmptyProjectArgumentAborts()
        {
            string output = Run("");

            Assert.Contains("missing application project path", output);
            Assert.Contains("ScssBuilder => ABORTED", output);
        }

        [Fact]
        public void CompileErrorIsPrintedAndBuildStillCompletes()
        {
            Project("Site", "a { color: ; }\n");

            string output = Run("Site");

            // The compiler's error text reaches standard output, yet the run still finishes and no
            // CSS file is left.
            Assert.Contains("style declaration must contain a value", output);
            Assert.Contains("ScssBuilder => Build Complete", output);
            Assert.False(File.Exists(Path.Combine(root, "Site", "wwwroot", "assets", "stylesheets", "application.css")));
        }
    }
}
