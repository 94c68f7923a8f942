using System;
using System.Text;
using TormeRa.Interop;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// One permission of a document's licence, as the engine reports it:
    /// its expiry, the device it is bound to and how many uses remain.
    /// </summary>
    public abstract class Permission
    {
        private readonly IntPtr m_permission;
        private readonly IntPtr m_license;

        protected abstract PermissionType Type { get; }

        /// <summary>
        /// Null when the permission does not expire.
        /// </summary>
        protected internal DateTime? ExpirationDate { get; }

        /// <summary>
        /// The text that tells the user what the permission allows.
        /// </summary>
        public string Description
        {
            get { return CreateDescription(); }
        }

        /// <summary>
        /// True while the permission has not expired and has uses left.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return (ExpirationDate == null || ExpirationDate.Value > DateTime.UtcNow)
                    && (GetCurrentCount() ?? 1) > 0;
            }
        }

        protected Permission(IntPtr permission, IntPtr license)
        {
            m_permission = permission;
            m_license = license;

            long expiration = NativeCommandExecutor.Instance.GetPermissionExpiration(permission);
            if (expiration > 0)
            {
                ExpirationDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expiration);
            }
        }

        protected abstract string CreateDescription();

        /// <summary>
        /// The uses left, or null when the permission has no limit.
        /// </summary>
        protected internal int? GetCurrentCount()
        {
            int count = NativeCommandExecutor.Instance.GetPermissionCurrentCount(m_license, m_permission);
            return count < 0 ? (int?)null : count;
        }

        /// <summary>
        /// The device the permission is bound to, or an empty string.
        /// </summary>
        protected string GetDeviceId()
        {
            var builder = new StringBuilder(NativeCommandExecutor.Instance.GetPermissionDeviceIdSize(m_permission) + 2);
            NativeCommandExecutor.Instance.GetPermissionDeviceId(m_permission, builder, builder.Capacity);
            return builder.ToString();
        }
    }
}
