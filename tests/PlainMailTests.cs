/*
 * Tests the plainmail console program end to end by invoking its assembly entry point with
 * argument arrays, then checking the captured console text, the process exit code and what a local
 * SMTP test server received. Each test instance starts its own server, makes a temporary directory
 * for input files and redirects Console.Out. Dispose undoes all three and resets the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using netDumbster.smtp;
using Xunit;

namespace plainmail.Tests
{
    // Console and the exit code are process-wide, so every test stays in this one class.
    public class PlainMailTests : IDisposable
    {
        /// <summary>
        /// Tests only check that output starts with this text, so the rest of the usage message is
        /// free to change.
        /// </summary>
        private const string Usage = "plainmail [options]";
        // The program always sends to port 25.
        private readonly SimpleSmtpServer server = SimpleSmtpServer.Start(25);
        private readonly string dir = Directory.CreateTempSubdirectory("plainmail").FullName;

        // What Main prints while a test runs.
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Saved before the constructor redirects output, so Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        public PlainMailTests()
        {
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            server.Stop();
            Directory.Delete(dir, true);
            // Clears any nonzero code Main set, so it does not outlive the test.
            Environment.ExitCode = 0;
        }

        // Runs Main as a user would and returns its exit code.
        private static int Run(params string[] args)
        {
            // Run reads its result from Environment.ExitCode, so it is cleared first; otherwise a
            // 1 left by an earlier run would be returned for a run that sets nothing.
            Environment.ExitCode = 0;
            // Reflection wraps anything Main throws in TargetInvocationException, which
            // ParseExceptionLeavesMain depends on.
            typeof(PlainMail).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return Environment.ExitCode;
        }

        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SendsOneMessageWithAllOptions()
        {
            // The ü and ß must arrive as '?' (see the "Gr??e" check), so the body goes out in a
            // charset that cannot hold them.
            var body = WriteFile("body.txt", "Grüße\r\n");
            var a = WriteFile("a.txt", "first");
            var b = WriteFile("b.bin", "second");

            // Each value is joined to its option letter with no space, and -t and -a may repeat.
            var exitCode = Run("-hlocalhost", "-ffrom@example.com", "-tto1@example.com",
                "-tto2@example.com", "-ccc@example.com", "-bbcc@example.com", "-F" + body, "-sHello", "-a" + a, "-a" + b);

            Assert.Equal("", output.ToString());
            Assert.Equal(0, exitCode);
            var mail = Assert.Single(server.ReceivedEmail);
            Assert.Equal("from@example.com", mail.FromAddress.Address);
            Assert.Equal(new[] { "to1@example.com", "to2@example.com" }, mail.ToAddresses.Select(r => r.Address));
            Assert.Equal("cc@example.com", Assert.Single(mail.CcAddresses).Address);
            Assert.Equal("bcc@example.com", Assert.Single(mail.BccAddresses).Address);
            // The Bcc recipient is delivered (checked above) but must not appear anywhere in the
            // message data.
            Assert.DoesNotContain("bcc@", mail.Data);
            Assert.Equal("Hello", mail.Subject);
            Assert.Contains("Gr??e", mail.Data);
            // Both attachments are typed octet-stream whatever their extension, and named by file
            // name only.
            Assert.Contains("Content-Type: application/octet-stream; name=a.txt", mail.Data);
            Assert.Contains("Content-Type: application/octet-stream; name=b.bin", mail.Data);
        }

        /// <summary>
        /// With null, the message is null and args is empty, so only the usage text is expected. A
        /// bare "-h" still counts as a first -h, which makes the next -h a duplicate.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("不正なオプション: x", "x")]
        [InlineData("不正なオプション: -x", "-hlocalhost", "-x")]
        [InlineData("SMTPサーバが指定されていません", "-ffrom@example.com", "-tto@example.com")]
        [InlineData("-h オプションが複数指定されています", "-h", "-hlocalhost")]
        [InlineData("-f オプションが複数指定されています", "-hlocalhost", "-fa@example.com", "-fb@example.com")]
        public void BadCommandLinePrintsUsage(string message, params string[] args)
        {
            var exitCode = Run(args);

            Assert.StartsWith(message == null ? Usage : message + Environment.NewLine + Usage, output.ToString());
            Assert.Equal(1, exitCode);
            Assert.Equal(0, server.ReceivedEmailCount);
        }

        [Fact]
        public void FailedSendPrintsError()
        {
            // This command line gets past parsing, so no usage is printed, but the send fails.
            var exitCode = Run("-hlocalhost", "-tto@example.com");

            Assert.StartsWith("エラー: ", output.ToString());
            Assert.Equal(1, exitCode);
            Assert.Equal(0, server.ReceivedEmailCount);
        }

        // Exceptions thrown while parsing are outside Main's try: they leave Main, and no usage is printed.
        [Theory]
        [InlineData(typeof(FormatException), "-fnot-an-address")]
        [InlineData(typeof(FileNotFoundException), "-Fmissing.txt")]
        public void ParseExceptionLeavesMain(Type expected, string arg)
        {
            // The relative "missing.txt" is resolved against the current directory, not the test's
            // temporary directory.
            var e = Assert.Throws<TargetInvocationException>(() => Run("-hlocalhost", arg));

            Assert.IsType(expected, e.InnerException);
            Assert.Equal("", output.ToString());
        }
    }
}
