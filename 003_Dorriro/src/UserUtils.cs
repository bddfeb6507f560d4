using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Dorriro
{
    public class UserUtils
    {
        /// <summary>
        /// Checks if the process is elevated and the user is an admin.
        /// </summary>
        /// <returns>True if the process is running as administrator, or in Vista/Windows7 an elevated process.</returns>
        public static bool IsUserAdmin()
        {
            // The identity owns the token handle read below; disposing it closes the handle.
            using WindowsIdentity user = WindowsIdentity.GetCurrent();

            
            if (user == null)
                throw new InvalidOperationException("Couldn't get the current user identity");
            WindowsPrincipal principal = new WindowsPrincipal(user);

            // Check if this user has the Administrator role. If they do, return immediately.
            // If UAC is on, and the process is not elevated, then this will actually return false.
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                return true;

            // If we're not running in Vista onwards, we don't have to worry about checking for UAC.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6)
                // Operating system does not support UAC; skipping elevation check.
                return false;

            // TOKEN_ELEVATION_TYPE comes back as a single 32-bit value, so a one-int buffer is
            // enough.
            int tokenInfLength = Marshal.SizeOf(typeof(int));
            // Allocated before the try block, so the finally block only ever frees a buffer that
            // exists.
            IntPtr tokenInformation = Marshal.AllocHGlobal(tokenInfLength);

            try
            {
                IntPtr token = user.Token;

                // tokenInfLength is reused as the out parameter and holds the bytes written on
                // success.
                if (!GetTokenInformation(token, TokenInformationClass.TokenElevationType, tokenInformation, tokenInfLength, out tokenInfLength))
                {
                    // This depends on SetLastError = true on the import and must run right after
                    // the failing call, before anything else resets the last error.
                    var mexc = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException("Couldn't get token information", mexc);
                }
                
                // The raw value is cast without range checking, so anything other than 1 to 3
                // falls to the default branch.
                TokenElevationType elevationType = (TokenElevationType)Marshal.ReadInt32(tokenInformation);

                switch (elevationType)
                {
                    case TokenElevationType.TokenElevationTypeDefault:
                        // TokenElevationTypeDefault - User doesn't have a split token (default UAC setting, or UAC disabled)
                        return false;

                    case TokenElevationType.TokenElevationTypeFull:
                        // TokenElevationTypeFull - User has a split token, and the process is running elevated
                        return true;

                    case TokenElevationType.TokenElevationTypeLimited:
                        // TokenElevationTypeLimited - User has a split token, but the process is not running elevated
                        // The user is still an admin: the update installer it starts can elevate through UAC.
                        return true;

                    // An elevation type not listed in the enum counts as not admin.
                    default:
                        return false;
                }
            }
            finally
            {
                // Do not forget to release memory to avoid memory leaks.
                if (tokenInformation != IntPtr.Zero)
                    Marshal.FreeHGlobal(tokenInformation);
            }

        }

        /// <summary>
        /// Starts at 1 to match the native TOKEN_ELEVATION_TYPE values, and the members that follow
        /// count up from it, so their order matters.
        /// </summary>
        private enum TokenElevationType
        {
            /// <summary>
            /// TokenElevationTypeDefault - User does not have a split token.
            /// This is an indication that UAC has been disabled for this user.
            /// </summary>
            TokenElevationTypeDefault = 1,
            /// <summary>
            /// TokenElevationTypeFull - User has a split token, and the process is running as full administrator.
            /// This is an indication that the users is an administrator, and that the process is running with the full (not limited) privileges of the administrator.
            /// </summary>
            TokenElevationTypeFull,

            /// <summary>
            /// TokenElevationTypeLimited - User has a split toke, and the process is running as non-administrator.
            /// This is an indication that UAC is enabled, and that the process is not running as administrator, even though the user does have administrator group privileges.
            /// </summary>
            TokenElevationTypeLimited
        }

        /// <summary>
        /// SetLastError is required for the GetLastWin32Error based exception in IsUserAdmin.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TokenInformationClass tokenInformationClass,
            IntPtr tokenInformation,
            int tokenInformationLength,
            out int returnLength
        );

        /// <summary>
        /// Values are positional from TokenUser = 1 and must match the native
        /// TOKEN_INFORMATION_CLASS. TokenElevationType has to land on 18, so inserting or removing
        /// a member above it breaks the query.
        /// </summary>
        private enum TokenInformationClass
        {
            /// <summary>
            /// The buffer receives a TOKEN_USER structure that contains the user account of the token.
            /// </summary>
            TokenUser = 1,
            /// <summary>
            /// The buffer receives a TOKEN_GROUPS structure that contains the group accounts associated with the token.
            /// </summary>
            TokenGroups,
            /// <summary>
            /// The buffer receives a TOKEN_PRIVILEGES structure that contains the privileges of the token.
            /// </summary>
            TokenPrivileges,
            /// <summary>
            /// The buffer receives a TOKEN_OWNER structure that contains the default owner security identifier (SID) for newly created objects.
            /// </summary>
            TokenOwner,
            /// <summary>
            /// The buffer receives a TOKEN_PRIMARY_GROUP structure that contains the default primary group SID for newly created objects.
            /// </summary>
            TokenPrimaryGroup,
            /// <summary>
            /// The buffer receives a TOKEN_DEFAULT_DACL structure that contains the default DACL for newly created objects.
            /// </summary>
            TokenDefaultDacl,
            /// <summary>
            /// The buffer receives a TOKEN_SOURCE structure that contains the source of the token. TOKEN_QUERY_SOURCE access is needed to retrieve this information.
            /// </summary>
            TokenSource,
            /// <summary>
            /// The buffer receives a TOKEN_TYPE value that indicates whether the token is a primary or impersonation token.
            /// </summary>
            TokenType,
            /// <summary>
            /// The buffer receives a SECURITY_IMPERSONATION_LEVEL value that indicates the impersonation level of the token. If the access token is not an impersonation token, the function fails.
            /// </summary>
            TokenImpersonationLevel,
            /// <summary>
            /// The buffer receives a TOKEN_STATISTICS structure that contains various token statistics.
            /// </summary>
            TokenStatistics,
            /// <summary>
            /// The buffer receives a TOKEN_GROUPS structure that contains the list of restricting SIDs in a restricted token.
            /// </summary>
            TokenRestrictedSids,
            /// <summary>
            /// The buffer receives a DWORD value that indicates the Terminal Services session identifier that is associated with the token.
            /// </summary>
            TokenSessionId,
            /// <summary>
            /// The buffer receives a TOKEN_GROUPS_AND_PRIVILEGES structure that contains the user SID, the group accounts, the restricted SIDs, and the authentication ID associated with the token.
            /// </summary>
            TokenGroupsAndPrivileges,
            /// <summary>
            /// Reserved.
            /// </summary>
            TokenSessionReference,
            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token includes the SANDBOX_INERT flag.
            /// </summary>
            TokenSandBoxInert,
            /// <summary>
            /// Reserved.
            /// </summary>
            TokenAuditPolicy,
            /// <summary>
            /// The buffer receives a TOKEN_ORIGIN value.
            /// </summary>
            TokenOrigin,

            /// <summary>
            /// The buffer receives a TOKEN_ELEVATION_TYPE value that specifies the elevation level of the token.
            /// </summary>
            TokenElevationType,
            /// <summary>
            /// The buffer receives a TOKEN_LINKED_TOKEN structure that contains a handle to another token that is linked to this token.
            /// </summary>
            TokenLinkedToken,
            /// <summary>
            /// The buffer receives a TOKEN_ELEVATION structure that specifies whether the token is elevated.
            /// </summary>
            TokenElevation,
            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token has ever been filtered.
            /// </summary>
            TokenHasRestrictions,
            /// <summary>
            /// The buffer receives a TOKEN_ACCESS_INFORMATION structure that specifies security information contained in the token.
            /// </summary>
            TokenAccessInformation,
            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if virtualization is allowed for the token.
            /// </summary>
            TokenVirtualizationAllowed,
            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if virtualization is enabled for the token.
            /// </summary>
            TokenVirtualizationEnabled,
            /// <summary>
            /// The buffer receives a TOKEN_MANDATORY_LABEL structure that specifies the token's integrity level.
            /// </summary>
            TokenIntegrityLevel,
            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token has the UIAccess flag set.
            /// </summary>
            TokenUiAccess,
            /// <summary>
            /// The buffer receives a TOKEN_MANDATORY_POLICY structure that specifies the token's mandatory integrity policy.
            /// </summary>
            TokenMandatoryPolicy,
            /// <summary>
            /// The buffer receives the token's logon security identifier (SID).
            /// </summary>
            TokenLogonSid,
            /// <summary>
            /// The maximum value for this enumeration
            /// </summary>
            MaxTokenInfoClass
        }
    }
}
