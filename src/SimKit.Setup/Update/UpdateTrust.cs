/*
 * Checks a downloaded installer before it is run. The installer must carry an Authenticode
 * signature whose signer certificate names Publisher, chains to a trusted root, and matches the
 * file's contents. Verify reads the signer from the file and checks its name and chain in managed
 * code, then passes the file to WinVerifyTrust through SignatureMatches for the digest check.
 * Every failure, including a CryptographicException while reading the signature, ends in the same
 * InvalidDataException, so the caller goes on only when Verify returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZALSALIO.SimKit.Setup
{
    internal static class UpdateTrust
    {
        // The publisher that UninstallRegistration registers.
        internal const string Publisher = "ZALSALIO Sim Kit";
        /// <summary>
        /// Returns normally only when all three checks pass; a caller learns of a failure from the
        /// exception alone.
        /// </summary>
        internal static void Verify(string path)
        {
            try
            {
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // The && chain runs the cheap name comparison first. It reaches the native
                    // digest check only for a correctly named signer whose chain built.
                    if (signer.GetNameInfo(X509NameType.SimpleName, false) == Publisher && chain.Build(signer)
                        && SignatureMatches(path))
                    {
                        return;
                    }
                }
            }
            catch (CryptographicException)
            {
                // An unsigned or damaged file has no trusted signer.
            }
            throw new InvalidDataException("The downloaded installer failed verification. Nothing was installed.");
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFile
        {
            public int Size;
            public string Path;
            public IntPtr Handle;
            public IntPtr Subject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public int Size;
            public IntPtr Policy;
            public IntPtr Client;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr File;
            public int StateAction;
            public IntPtr State;
            public IntPtr Url;
            public int ProviderFlags;
            public int UiContext;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        // The signer's certificate alone says nothing of the file's contents: Windows checks
        // the file's digest against its signature (no user interface, revocation not checked).
        private static bool SignatureMatches(string path)
        {
            // Size must hold the marshalled size of the struct, because the native call reads it.
            // StructureToPtr copies Path into native Unicode memory that belongs to the pointer.
            var file = new TrustFile { Size = Marshal.SizeOf(typeof(TrustFile)), Path = path };
            var pointer = Marshal.AllocHGlobal(file.Size);
            Marshal.StructureToPtr(file, pointer, false);
            try
            {
                var data = new TrustData
                {
                    Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1,
                    File = pointer, ProviderFlags = 0x10
                };
                var genericVerify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref genericVerify, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the native copy of Path that StructureToPtr made; freeing
                // only the block would leak that copy.
                Marshal.DestroyStructure(pointer, typeof(TrustFile));
                Marshal.FreeHGlobal(pointer);
            }
        }
    }
}
