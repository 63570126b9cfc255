/*
 * Runs the setup program under mono in a throwaway home and checks its exit codes and what it
 * leaves on disk, plus one direct call to PasscodeEntry.Check. RunSetup points HOME and the XDG
 * data and config variables into that home, so the install writes there. NewHome makes such a home
 * and also serves the other test classes as a scratch folder.
 */
using System.Diagnostics;
using System.Text;
using Cymelor.Setup;
using Xunit;

namespace Lanvino.Tests
{
    /// <summary>The installer's jobs, run the way a user runs them: the exe under Mono, in a home of its own.</summary>
    public class SetupTests
    {
        /// <summary>
        /// Base64url without padding: + and / become - and _, and any trailing = is dropped.
        /// </summary>
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        internal static int RunSetup(string home, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a value containing spaces, such as a
            // path, stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "cymelor-setup.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            using var p = Process.Start(start);
            // A setup left waiting (a window nobody answers) fails its test instead of hanging the run.
            if (!p.WaitForExit(120000)) p.Kill();
            // After a Kill the process may not have ended yet, and waiting again lets ExitCode be
            // read.
            p.WaitForExit();
            return p.ExitCode;
        }

        /// <summary>
        /// The N format gives 32 hex digits without dashes, so every call gets a new directory.
        /// </summary>
        internal static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cymelor-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void PasscodeWhoseSignatureDoesNotVerifyIsRefused()
        {
            // A payload and a signature of 64 x characters, joined by a dot; the signature cannot
            // verify.
            string pasted = B64("{\"email\":\"a@b.example\",\"exp\":\"2099-01-01\"}") + "." + B64(new string('x', 64));
            var answer = PasscodeEntry.Check(pasted, Path.Combine(NewHome(), "licence.json"), out _, out _, out _);
            Assert.False(answer.Ok);
            Assert.Contains("did not check out", answer.Message);
        }

        [Fact]
        public void QuietInstallThenUninstall()
        {
            string home = NewHome(), xll = Path.Combine(home, "data", "Lanvino", "bin", "cymelor.xll");
            const string excel = @"/excelkey=Software\Microsoft\Office\16.0\Excel";
            Assert.Equal(0, RunSetup(home, "/quiet", excel));
            Assert.True(File.Exists(xll));
            // Under mono the registry lives in .mono/registry inside the home, so the Excel
            // options key the install writes is read back as values.xml.
            string options = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "office", "16.0", "excel", "options", "values.xml"));
            // The value is XML-escaped there, so the quote before the /R path appears as &quot;.
            Assert.Contains("/R &quot;" + xll, options);
            Assert.Equal(0, RunSetup(home, "/quiet", "/uninstall", excel));
            Assert.False(File.Exists(xll));
        }

        [Fact]
        public void UnknownOptionExitsWithThree()
        {
            // An option the setup does not know gives exit code 3.
            Assert.Equal(3, RunSetup(NewHome(), "/quiet", "/bogus"));
        }
    }
}
