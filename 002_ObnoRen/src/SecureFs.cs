using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObnoRen {
    /// <summary>
    /// Prava (ACL) slozek, do kterych sluzba pod LocalSystem zapisuje a ze kterych spousti kod.
    /// </summary>
    internal static class SecureFs {
        private static readonly SecurityIdentifier LocalSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier Administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        /// <summary>
        /// Everyone, Authenticated Users, Users and Interactive: the accounts of ordinary users.
        /// </summary>
        private static readonly SecurityIdentifier[] UserSids = {
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            Users,
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)
        };

        /// <summary>
        /// Write, append, delete, change permissions, take ownership, and the generic write and
        /// all rights that an inherit-only rule may carry.
        /// </summary>
        private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
            | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
            | (FileSystemRights)0x40000000 | (FileSystemRights)0x10000000;

        private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        public static bool AllowsUserWrite(string dir) {
            foreach (FileSystemAccessRule rule in Directory.GetAccessControl(dir).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (IsUserWrite(rule)) return true;
            return false;
        }

        /// <summary>
        /// Creates dir when missing, takes every write right of ordinary users away (breaking
        /// inheritance where such a right is inherited), and keeps SYSTEM and Administrators at
        /// full control and Users at read and execute. Returns a line for each change; empty when
        /// the folder was already secure. Throws on failure.
        /// </summary>
        public static List<string> HardenDataRoot(string dir) {
            List<string> changes = new List<string>();
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
                changes.Add("slozka zalozena");
            }
            DirectorySecurity security = Directory.GetAccessControl(dir);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.IsInherited && IsUserWrite(rule)) {
                    // Zdedena pravidla se zkopiruji jako vlastni, zapis uzivatelu se odebere nize.
                    security.SetAccessRuleProtection(true, true);
                    Directory.SetAccessControl(dir, security);
                    security = Directory.GetAccessControl(dir);
                    changes.Add("dedicnost prav prerusena");
                    break;
                }
            }
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier))) {
                if (IsUserWrite(rule)) {
                    security.RemoveAccessRuleSpecific(rule);
                    changes.Add("odebrano pravo zapisu pro " + rule.IdentityReference.Translate(typeof(NTAccount)));
                }
            }
            EnsureRule(security, LocalSystem, FileSystemRights.FullControl, changes);
            EnsureRule(security, Administrators, FileSystemRights.FullControl, changes);
            EnsureRule(security, Users, FileSystemRights.ReadAndExecute, changes);
            if (changes.Count > 0)
                Directory.SetAccessControl(dir, security);
            return changes;
        }

        /// <summary>
        /// Creates a missing dir with security (null: SYSTEM and Administrators full control,
        /// Users read). An existing dir owned by neither SYSTEM nor Administrators is, when
        /// moveUserOwned, renamed aside and made anew; returns the old folder's new name, else
        /// null.
        /// </summary>
        public static string EnsureServiceDir(string dir, bool moveUserOwned, DirectorySecurity security) {
            string moved = null;
            if (Directory.Exists(dir)) {
                IdentityReference owner = Directory.GetAccessControl(dir, AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
                if (!moveUserOwned || owner == LocalSystem || owner == Administrators)
                    return null;
                moved = dir + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
                Directory.Move(dir, moved);
            }
            if (security == null) {
                security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.Read, Inherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.CreateDirectory(dir, security);
            return moved;
        }

        private static bool IsUserWrite(FileSystemAccessRule rule) {
            return rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                && Array.IndexOf(UserSids, rule.IdentityReference as SecurityIdentifier) >= 0;
        }

        // Prida pravidlo, pokud je ucet jeste nema pro slozku i vse pod ni.
        private static void EnsureRule(DirectorySecurity security, SecurityIdentifier sid, FileSystemRights rights, List<string> changes) {
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.AccessControlType == AccessControlType.Allow && sid.Equals(rule.IdentityReference)
                    && (rule.FileSystemRights & rights) == rights && rule.InheritanceFlags == Inherit
                    && rule.PropagationFlags == PropagationFlags.None)
                    return;
            }
            security.AddAccessRule(new FileSystemAccessRule(sid, rights, Inherit, PropagationFlags.None, AccessControlType.Allow));
            changes.Add(sid.Translate(typeof(NTAccount)) + ": " + rights);
        }
    }
}
