/*
 * On a domain controller only, creates a machine-level RSA key container when none exists and
 * persists it. It then adds a GenericRead allow rule for the System account and persists again so
 * the new permission is stored. The container is tested for by opening it with UseExistingKey, and
 * any exception is treated as absence.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class RsaKeyPairRunner
    {
        public static void GenerateRsaKeyPair(Action<string> writeToErrorLog)
        {
            if (CustomActionRunnerUtils.IsDomainController()) {
                writeToErrorLog.Invoke("Machine is DC");
                if (!RsaKeyPairExists()) {
                    writeToErrorLog.Invoke("RSA Key not found - create one");

                    CspParameters args = CreateCspParams(false);

                    // Note: must write this (and commit) to allow it to set permissions on the generated key
                    PersistRsaKeyPair(args);

                    // Read the security from the key and add a new permission
                    CspKeyContainerInfo containerInfo = new CspKeyContainerInfo(args);
                    // Starts from the permissions the key received on its first persist, so the
                    // added rule extends them rather than replacing them.
                    args.CryptoKeySecurity = containerInfo.CryptoKeySecurity;
                    var rule = new CryptoKeyAccessRule(new NTAccount("System"),
                        CryptoKeyRights.GenericRead,
                        AccessControlType.Allow);
                    args.CryptoKeySecurity.AddAccessRule(rule);

                    // Write the updated key permissions to the store
                    PersistRsaKeyPair(args);
                }
            }
        }

        static void PersistRsaKeyPair(CspParameters args)
        {
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(args))
            {
                provider.PersistKeyInCsp = true;

                // A throwaway OAEP encryption forces the provider to load or generate the key, so
                // it is actually written to the machine store.
                provider.Encrypt(Encoding.UTF8.GetBytes("DummyValue"), true);
            }
        }


        static bool RsaKeyPairExists()
        {
            try {
                // With UseExistingKey the constructor throws when the container does not exist, so
                // reaching the next line means the key pair is present.
                using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(CreateCspParams(true))) {}

                return true;
            }
            catch(Exception) {
                return false;
            }
        }

        static CspParameters CreateCspParams(bool useExisting)
        {
            // target the container w/ the existing keypair
            CspParameters args = new CspParameters
            {
                ProviderType = 1, // PROV_RSA_FULL
                ProviderName = Constants.RsaKeyProperties.ProviderName,
                KeyContainerName = Constants.RsaKeyProperties.PrivateKeyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore
            };
            if (useExisting) {
                args.Flags = args.Flags | CspProviderFlags.UseExistingKey;
            }

            return args;
        }
    }
}
