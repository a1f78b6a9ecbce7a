// Stand-in for the Windows credential-manager wrapper that the Common auth library names
// (WindowsCredentialManager.GenericCredentials), which is not served. It keeps only what the
// library calls: new GenericCredentials(target), Load(), UserName and Password, and hands the
// reading of the generic credential on to Meziantou.Framework.Win32.CredentialManager (Windows only).
using System;
using Meziantou.Framework.Win32;

namespace WindowsCredentialManager
{
    public class GenericCredentials
    {
        private readonly string _target;

        public GenericCredentials(string target)
        {
            _target = target;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        /// <summary>Reads the generic credential stored under the target; none leaves both null.</summary>
        public void Load()
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600))
                throw new PlatformNotSupportedException("The Windows credential manager exists only on Windows.");
            var credential = CredentialManager.ReadCredential(_target);
            UserName = credential?.UserName;
            Password = credential?.Password;
        }
    }
}
