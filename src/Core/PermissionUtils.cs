using Docker.Core.Logging;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Docker.Core
{
    public static class PermissionUtils
    {
        private static readonly SecurityIdentifier[] _globalSids =
        {
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null)
        };

        /// <summary>
        /// Removes the write access that Everyone, Users or Authenticated Users are granted on the
        /// folder; on Unix, the others-write bit of the folder and its contents. A missing folder
        /// is left alone.
        /// </summary>
        public static void RemoveGlobalWrite(ILogger logger, string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string changes = new Cmd().Run("chmod", $"-R -c o-w \"{dir}\"");
                foreach (string line in changes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    logger.Info(line);
                }

                return;
            }

            var directory = new DirectoryInfo(dir);
            var security = directory.GetAccessControl();
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow && _globalSids.Contains(rule.IdentityReference)
                    && (rule.FileSystemRights & FileSystemRights.Write) != 0)
                {
                    logger.Info($"Removing write access of {rule.IdentityReference} on {dir}");
                    security.RemoveAccessRule(new FileSystemAccessRule(rule.IdentityReference, FileSystemRights.Write,
                        rule.InheritanceFlags, rule.PropagationFlags, AccessControlType.Allow));
                }
            }

            directory.SetAccessControl(security);
        }
    }
}
