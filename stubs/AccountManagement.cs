// Stand-in for System.DirectoryServices.AccountManagement (Windows' local accounts), off Windows only:
// an account is the file $WINDOWS_STANDIN/Win32_UserAccount/<name>, with a stand-in-only Password line.
using System.Collections.Generic;
using WindowsStandIn;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
        }

        public bool ValidateCredentials(string userName, string password)
        {
            var account = StandInStore.Read("Win32_UserAccount", userName);
            return account != null && account.GetValueOrDefault("Password") == password;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : IDisposable
    {
        /// <summary>
        /// Returns an empty UserPrincipal, whereas the library's result carries the account's name
        /// and other properties.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return StandInStore.Read("Win32_UserAccount", identityValue) == null ? null : new UserPrincipal();
        }

        public void Dispose()
        {
        }
    }
}
