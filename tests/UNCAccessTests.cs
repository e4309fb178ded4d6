/*
 * Tests of UNCAccess under Mono, run as root: the local account "nobody" stands for the Windows
 * account and temporary local folders stand for the share. Impersonation switches the effective
 * user of the whole process, so xunit.runner.json runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using CommonServices;
using Xunit;

namespace CommonServices.Tests
{
    public class UNCAccessTests
    {
        /// <summary>
        /// xunit builds a new instance of the class for each test, so every test gets its own empty
        /// temporary folder standing in for the share.
        /// </summary>
        private readonly string share_ = NewFolder();

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Runs a command and returns its trimmed output; reading all output before WaitForExit
        /// keeps a full pipe from stalling the child, and Trim drops the trailing newline so
        /// results compare equal to plain names.
        /// </summary>
        private static string Run(string command, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        private string MakeTree()
        {
            // Files at the top level and one in a subfolder let tests check both the filters and
            // the recursion; c.bin matches none of the filters the tests use.
            foreach (string name in new[] { "a.txt", "b.log", "c.bin", "sub/d.txt" })
            {
                // For sub/d.txt this creates the subfolder; for the top-level names the parent is
                // the share itself, which already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(share_, name)));
                File.WriteAllText(Path.Combine(share_, name), name);
            }
            return share_;
        }

        [Fact]
        public void CopyFileOverwritesTheDestinationAsTheAccount()
        {
            string source = Path.Combine(share_, "song.mp3");
            string dest = Path.Combine(NewFolder(), "song.mp3");
            // Opening the destination folder to all users lets the account "nobody" create the
            // copy there.
            Run("chmod", "777 " + Path.GetDirectoryName(dest));
            File.WriteAllText(source, "first");
            UNCAccess.CopyFile("nobody", "secret", "DOMAIN", source, dest);
            File.WriteAllText(source, "second");

            // The second copy has to replace the first rather than fail on the existing file.
            UNCAccess.CopyFile("nobody", "secret", "DOMAIN", source, dest);

            Assert.Equal("second", File.ReadAllText(dest));
            // stat prints the file's owner, which shows the copy was written as the account.
            Assert.Equal("nobody", Run("stat", "-c %U " + dest));
        }

        [Fact]
        public void ARefusedCopyRevertsTheIdentity()
        {
            string source = Path.Combine(share_, "song.mp3");
            File.WriteAllText(source, "song");

            // This destination folder is not opened to all users, so writing as "nobody" is
            // refused; the identity check after it shows the switch back happens even when the
            // copy throws.
            Assert.Throws<UnauthorizedAccessException>(() => UNCAccess.CopyFile("nobody", "", "", source, Path.Combine(NewFolder(), "song.mp3")));

            Assert.Equal("root", WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void StaticListingTakesEachFilterInTurnAndRecurses()
        {
            List<FileInfo> files = UNCAccess.GetFileListing(MakeTree(), new List<string> { "*.txt", "*.log" }, "nobody", "", "");

            // The expected order puts a.txt and b.log before sub/d.txt, so each folder is searched
            // with every filter in turn before its subfolder is.
            Assert.Equal(new[] { "a.txt", "b.log", "d.txt" }, files.ConvertAll(f => f.Name));
            Assert.Equal("root", WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void LoginHoldsTheAccountUntilLogout()
        {
            UNCAccess access = new UNCAccess();
            List<string> filters = new List<string> { "*.txt" };
            string share = MakeTree();

            // Unlike the static calls, Login leaves the process running as the account until
            // Logout.
            access.Login("nobody", "", "");
            try
            {
                Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
                Assert.Equal(new[] { "a.txt", "d.txt" }, access.GetFileListing(share, filters).ConvertAll(f => f.Name));
                // With recursion turned off, only the top-level match is returned.
                Assert.Equal(new[] { "a.txt" }, access.GetFileListing(share, filters, false).ConvertAll(f => f.Name));
                // A second Login on an instance that is already logged in throws.
                Assert.Throws<Exception>(() => access.Login("nobody", "", ""));
            }
            finally
            {
                // Logout sits in finally so root is restored even when an assertion fails, because
                // the identity applies to the whole process.
                access.Logout();
            }

            Assert.Equal("root", WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void AFailedLogonThrowsTheCodeAndLeavesTheInstanceLoggedOut()
        {
            UNCAccess access = new UNCAccess();

            Exception failure = Assert.Throws<Exception>(() => access.Login("no-such-account", "", ""));

            // The message holds the logon error code in decimal.
            Assert.Equal("1326", failure.Message);
            // Logging in afterwards succeeds, so the failed attempt did not leave the instance
            // marked as logged in.
            access.Login("nobody", "", "");
            access.Logout();
        }

        [Fact]
        public void GetErrorMessageGivesTheTextOrThrowsTheCodeInHex()
        {
            Assert.NotEmpty(UNCAccess.GetErrorMessage(5));

            // 1234 is 4D2 in hex, written in capitals and without a prefix.
            Assert.Equal("Format message failed: 4D2", Assert.Throws<Exception>(() => UNCAccess.GetErrorMessage(1234)).Message);
        }

        [Fact]
        public void DuplicateTokenCopiesTheToken()
        {
            IntPtr duplicate = IntPtr.Zero;

            // Under Mono the duplicate comes back with the same value as the token passed in.
            Assert.True(UNCAccess.DuplicateToken(new IntPtr(65534), 2, ref duplicate));

            Assert.Equal(new IntPtr(65534), duplicate);
        }
    }
}
