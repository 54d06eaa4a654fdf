using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZALSALIO.SimKit.Setup
{
    internal static class UpdateTrust
    {
        // The publisher that UninstallRegistration registers.
        internal const string Publisher = "ZALSALIO Sim Kit";
        internal static void Verify(string path)
        {
            try
            {
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (signer.GetNameInfo(X509NameType.SimpleName, false) == Publisher && chain.Build(signer))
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
    }
}
