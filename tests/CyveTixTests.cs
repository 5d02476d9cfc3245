/*
 * Runs the built CyveTix.dll through dotnet with the "home" argument and reads its standard
 * output. It then checks the exit code, the printed About fields, and that the home page was
 * passed to the browser script.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The built CyveTix program, run as users run it.
    /// </summary>
    public class CyveTixTests
    {
        [Fact]
        public void ShowsTheAboutScreenAndOpensTheHomePage()
        {
            // Climbs four directories from the test output folder to reach the stubs folder.
            string browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/browser"));
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CyveTix.dll"), "home" }) { RedirectStandardOutput = true };
            // BROWSER points the link opener at the script, whose line ends up in the same output.
            start.Environment["BROWSER"] = browser;
            using var cyveTix = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string output = cyveTix.StandardOutput.ReadToEnd();
            cyveTix.WaitForExit();

            Assert.Equal(0, cyveTix.ExitCode);
            Assert.Contains("Version: 1.0.0.0", output);
            Assert.Contains("Company: Embedded hardware robotics", output);
            Assert.Contains("Copyright: Copyright (c) 2026 Embedded hardware robotics, All Rights Reserved", output);
            Assert.Contains("Description: CyveTix desktop program", output);
            Assert.Contains("browser stand-in opened http://www.vendor.example", output);
        }
    }
}
