/*
 * Runs file operations on network shares under another Windows account by logging that account on,
 * impersonating its token on the calling thread, and reverting afterwards. The static CopyFile and
 * five-argument GetFileListing wrap a single operation between Impersonate and Cleanup, with
 * Cleanup in a finally block so the thread never keeps the identity after a throw. An instance
 * instead holds one impersonation open from Login to Logout, tracked by _status and the
 * management_ fields. Win32 failures become exceptions whose message is the decimal error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CommonServices
{
    public class UNCAccess
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;
        /// <summary>
        /// With this logon type the token keeps the caller's local identity and presents the given
        /// credentials only for outbound network access, which is what share access needs.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int LOGON32_PROVIDER_WINNT40 = 2;
        private const int LOGON32_PROVIDER_WINNT35 = 1;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int FormatMessage(int dwFlags, ref IntPtr lpSource, int dwMessageId, int dwLanguageId, ref String lpBuffer, int nSize, ref IntPtr Arguments);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool DuplicateToken(IntPtr existingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, ref IntPtr duplicateTokenHandle);


        public static void CopyFile(string Username, string Password, string domain, string UNCSource, string UNCDest)
        {
            IntPtr tokenHandle;
            WindowsImpersonationContext impersonatedUser;

            // Called before the try, so a failed logon throws with nothing yet to undo or close.
            Impersonate(Username, Password, domain, out tokenHandle, out impersonatedUser);
            try
            {
                File.Copy(UNCSource, UNCDest, true);
            }
            finally
            {
                Cleanup(tokenHandle, impersonatedUser);
            }
        }

        /// <summary>
        /// Reverts the thread's identity first and only then closes the token, so if CloseHandle
        /// fails the impersonation has already ended when the exception is thrown.
        /// </summary>
        private static void Cleanup(IntPtr tokenHandle, WindowsImpersonationContext impersonatedUser)
        {
            impersonatedUser.Undo();
            // Free the tokens
            if (CloseHandle(tokenHandle) == false)
            {
                ThrowLastWin32Error();
            }
        }

        /// <summary>
        /// On failure this throws before any identity exists. On success impersonation is active on
        /// the calling thread, and the caller owns both the token and the context until it passes
        /// them to Cleanup.
        /// </summary>
        private static void Impersonate(string Username, string Password, string domain, out IntPtr tokenHandle, out WindowsImpersonationContext impersonatedUser)
        {
            tokenHandle = IntPtr.Zero; 
            if (LogonUser(Username, domain, Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref tokenHandle) == false)
            {
                ThrowLastWin32Error();
            }
            using (WindowsIdentity id = new WindowsIdentity(tokenHandle))
                impersonatedUser = id.Impersonate();
        }

        /// <summary>
        /// Collects files depth-first: for each filter in list order it takes the matches in this
        /// folder, then repeats for each subfolder. A file matching two filters is added twice, and
        /// an empty filter list adds nothing but still walks the tree.
        /// </summary>
        private static void ProcessDirectory(string targetDirectory, List<string> fileFilters, ref List<FileInfo> fileList, bool bRecurseSubFolders)
        {
            DirectoryInfo DirInfo = new DirectoryInfo(targetDirectory);
            foreach (string fileFilter in fileFilters)
                fileList.AddRange(DirInfo.GetFiles(fileFilter));

            if (bRecurseSubFolders)
            {
                var subFolders = DirInfo.GetDirectories();
                for (int i = 0; i < subFolders.Length; i++)
                {
                    ProcessDirectory(subFolders[i].FullName, fileFilters, ref fileList, bRecurseSubFolders);
                }
            }
        }

        /// <summary>
        /// Allows one login per instance, so a second call before Logout throws. _status changes
        /// only after Impersonate succeeds, so a failed logon leaves the instance logged out and
        /// callable again.
        /// </summary>
        public void Login(string Username, string Password, string domain)
        {
            if (_status != LoginState.LoggedOut)
                throw new Exception(UNCAccess.GetErrorMessage(635));
            Impersonate(Username, Password, domain, out management_token, out management_impersonatedUser);
            _status = LoginState.LoggedIn;
        }


        /// <summary>
        /// Does no impersonation itself, so it reads the share as whatever identity the calling
        /// thread has, such as the one set by Login.
        /// </summary>
        public List<FileInfo> GetFileListing(string UNCPath, List<string> fileFilters, bool bRecurseSubFolders = true)
        {
            List<FileInfo> fileList = new List<FileInfo>();
            ProcessDirectory(UNCPath, fileFilters, ref fileList, bRecurseSubFolders);
            return fileList;
        }

        public void Logout()
        {
            if (_status == LoginState.LoggedIn)
            {
                Cleanup(management_token, management_impersonatedUser);
                _status = LoginState.LoggedOut;
            }
        }

        /// <summary>
        /// Always recurses into subfolders and reverts the identity even when the listing throws.
        /// </summary>
        public static List<FileInfo> GetFileListing(string UNCPath, List<string> fileFilters, string Username, string Password, string domain)
        {
            IntPtr tokenHandle;
            WindowsImpersonationContext impersonatedUser;

            Impersonate(Username, Password, domain, out tokenHandle, out impersonatedUser);


            List<FileInfo> fileList = new List<FileInfo>();
            try
            {
                ProcessDirectory(UNCPath, fileFilters, ref fileList, true);
            }
            finally
            {
                Cleanup(tokenHandle, impersonatedUser);
            }

            return fileList;
        }

        /// <summary>
        /// Returns the system message text for a Win32 error code.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            IntPtr MessageBuffer = IntPtr.Zero;
            IntPtr Arguments = IntPtr.Zero;
            string userMessage = "";

            int dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER |
                        FORMAT_MESSAGE_FROM_SYSTEM |
                        FORMAT_MESSAGE_IGNORE_INSERTS;

            // On failure the exception shows the code in hexadecimal, so code 255 reads as FF.
            if (FormatMessage(dwFlags, ref MessageBuffer, errorCode, 0, ref userMessage, 255, ref Arguments) == 0)
                throw new Exception(String.Format("Format message failed: {0:X}", errorCode));

            return userMessage;
        }

        private static void ThrowLastWin32Error()
        {
            // The message carries only the decimal error number, not its text.
            throw new Exception(Marshal.GetLastWin32Error().ToString());
        }

        private enum LoginState : int
        {
            LoggedOut = 0,
            LoggedIn = 1
        }

        /// <summary>
        /// Login and Logout share this state, and the token and context are meaningful only while
        /// _status is LoggedIn.
        /// </summary>
        private LoginState _status = LoginState.LoggedOut;
        private IntPtr management_token;
        private WindowsImpersonationContext management_impersonatedUser;
    }
}
