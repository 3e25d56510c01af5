/*
 * Tests install requests end to end against one running service. The fixture fills its folder with
 * input files, starts the host, connects and reads the greeting. Each test then sends
 * "installer;arguments" and checks the code at the start of the final reply: 0 when the silent run
 * succeeds, 1 when the signer is not allowed, 2 for other signature failures and 3 when the
 * installer exits non-zero. The success case also checks the command line the service wrote to its
 * event log.
 */
using System;
using System.IO;
using Xunit;

namespace MelroRex.Tests
{
    // One service for all install requests, with the inputs that make-inputs.sh makes in its folder.
    public class InstallService : RunningService
    {
        public InstallService()
        {
            // The script gets the same environment as the service, so whatever it puts under Dir
            // is where the service's XDG_CONFIG_HOME later points; it must therefore finish before
            // Start.
            Run("bash", Path.Combine(Root, "tests/MelroRex.Tests/make-inputs.sh") + " " + Dir);
            Start();
            Connect();
            // Reads the greeting sent on connect, so the fixture is already past it when the first
            // test sends a request.
            Receive();
        }
    }

    /// <summary>
    /// xUnit builds one InstallService for all tests in this class and disposes it after them, so
    /// every test shares one connection.
    /// </summary>
    public class InstallTests : IClassFixture<InstallService>
    {
        private readonly InstallService service;

        public InstallTests(InstallService service)
        {
            this.service = service;
        }

        private string Input(string name)
        {
            return Path.Combine(service.Dir, name);
        }

        [Fact]
        public void SignedInstallerRunsSilentlyWithTheArguments()
        {
            string installer = Input("zaltebex.exe");
            // A 600-character argument checks that long arguments reach the installer whole.
            string arguments = "/DIR=" + new string('x', 600) + " /LOG";
            Assert.Equal("0; success", service.Request(installer + ";" + arguments));
            // The log shows "/VERYSILENT " placed before the caller's arguments, both in the
            // arguments line and in the command that was run.
            Assert.Contains("Success: installer args: /VERYSILENT " + arguments + Environment.NewLine + " running " + installer + " /VERYSILENT " + arguments, service.EventLog());
        }

        [Fact]
        public void SignerThatIsNotAllowedIsAnInvalidCertificate()
        {
            Assert.StartsWith("1; Invalid certificate. Found: CN=Other Software Ltd", service.Request(Input("other.exe") + ";"));
        }

        [Theory]
        [InlineData("installer.exe", "2; Unable to decode certificate")]
        [InlineData("untrusted.exe", "2; Could not build certificate chain for: CN=Zaltebex Technical Limited")]
        [InlineData("missing.exe", "2; File not found: ")]
        [InlineData("tampered.exe", "2; Could not verify the signature of: ")]
        public void OtherSignatureFailuresAreCode2(string file, string reply)
        {
            // Only the start is compared, because these replies go on to name the file or give
            // further detail.
            Assert.StartsWith(reply, service.Request(Input(file) + ";"));
        }

        [Fact]
        public void FailingInstallerIsCode3()
        {
            string installer = Input("zaltebex.exe");
            string reply = service.Request(installer + ";fail");
            Assert.StartsWith("3; Process exited with error code: 1", reply);
            // The reply ends with the command line that was run, so the caller's "fail" argument
            // is seen to come after /VERYSILENT.
            Assert.EndsWith(" running " + installer + " /VERYSILENT fail", reply);
        }
    }
}
