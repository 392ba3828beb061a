using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace lanneren.Engine
{
    /// <summary>
    /// Authenticode checks of files the program starts. "Ours" means: the file's signature verifies
    /// (WinVerifyTrust) and its signing certificate is the one the running program is signed with.
    /// An unsigned program, a file that does not verify, or a system without WinVerifyTrust gives false.
    /// </summary>
    public static class SignatureChecker
    {
        public static bool IsOurSignedFile(string path)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path)) return false;
            try
            {
                string own = Signer(Environment.ProcessPath);
                return own != null && own == Signer(path) && Verifies(path);
            }
            catch { return false; }
        }

        /// <summary>Empty when the file verifies and is signed by Microsoft; otherwise the reason it is not.</summary>
        public static string WhyNotMicrosoft(string path)
        {
            if (!OperatingSystem.IsWindows()) return "no WinVerifyTrust";
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return "no file";
            try
            {
#pragma warning disable SYSLIB0057
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                if (cert.GetNameInfo(X509NameType.SimpleName, false) is not { } cn || !cn.StartsWith("Microsoft ", StringComparison.Ordinal)
                    || !cert.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal)) return "signer " + cert.Subject;
            }
            catch (Exception) { return "unsigned"; }
            return Verifies(path) ? "" : "does not verify";
        }

        private static string Signer(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
#pragma warning disable SYSLIB0057
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                return cert.Thumbprint;
            }
            catch (Exception) { return null; }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        private static bool Verifies(string path)
        {
            var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(file, pFile, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,          // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,       // WTD_CHOICE_FILE
                    pFile = pFile,
                    dwStateAction = 0,       // WTD_STATEACTION_IGNORE
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
