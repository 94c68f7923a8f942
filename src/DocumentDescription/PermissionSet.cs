using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TormeRa.Interop;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// The permissions of a document's licence, read through the engine. A document
    /// without a licence has no restrictions and no loan.
    /// </summary>
    public class PermissionSet
    {
        private readonly IntPtr m_license;
        private readonly List<Permission> m_displayPermissions = new List<Permission>();
        private readonly List<Permission> m_excerptPermissions = new List<Permission>();

        public string[] PermissionsDescriptions { get; private set; }

        public string LoanId { get; set; }

        public DateTime? LoanExpiration { get; set; }

        public PermissionSet(IntPtr document)
        {
            m_license = GetDocumentLicense(document);
            if (m_license == IntPtr.Zero)
            {
                return;
            }

            var executor = NativeCommandExecutor.Instance;
            for (int i = 0; i < executor.GetPermissionCount(m_license, PermissionType.Display); i++)
            {
                m_displayPermissions.Add(new DisplayPermission(executor.GetPermissionAt(m_license, PermissionType.Display, i), m_license));
            }
            for (int i = 0; i < executor.GetPermissionCount(m_license, PermissionType.Excerpt); i++)
            {
                m_excerptPermissions.Add(new ExcerptPermission(executor.GetPermissionAt(m_license, PermissionType.Excerpt, i), m_license));
            }
            PermissionsDescriptions = m_displayPermissions.Concat(m_excerptPermissions).Select(p => p.Description).ToArray();

            var loanId = new StringBuilder(executor.GetLicenseLoanIdSize(m_license) + 2);
            executor.GetLicenseLoanId(m_license, loanId, loanId.Capacity);
            LoanId = loanId.ToString();
            LoanExpiration = m_displayPermissions.Select(p => p.ExpirationDate).FirstOrDefault(d => d != null);
        }

        /// <summary>
        /// The document's licence, or IntPtr.Zero when it has none.
        /// </summary>
        public static IntPtr GetDocumentLicense(IntPtr doc)
        {
            NativeCommandExecutor.Instance.UpdateLicenseCache(doc);
            return NativeCommandExecutor.Instance.GetLicenseAtIndex(doc, 0);
        }

        public bool IsPermissionAvailable(PermissionType type)
        {
            if (m_license == IntPtr.Zero)
            {
                return true;
            }
            return GetPermissions(type).Any(p => p.IsAvailable);
        }

        public void ConsumePermission(PermissionType type)
        {
            if (m_license != IntPtr.Zero)
            {
                NativeCommandExecutor.Instance.ConsumePermission(m_license, type);
            }
        }

        private List<Permission> GetPermissions(PermissionType type)
        {
            switch (type)
            {
                case PermissionType.Display:
                    return m_displayPermissions;
                case PermissionType.Excerpt:
                    return m_excerptPermissions;
                default:
                    return new List<Permission>();
            }
        }
    }
}
