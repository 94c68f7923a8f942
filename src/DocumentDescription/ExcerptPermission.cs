using System;

using TormeRa.Interop;
using TormeRa.Pages;

namespace TormeRa.DocumentDescription
{
	/// <summary>
	/// Permission to allow copying from the file
	/// </summary>
	public class ExcerptPermission : Permission
	{
		#region Properties
		/// <summary>
		/// The permission type that we represent
		/// </summary>
		protected override PermissionType Type 
		{
			get { return PermissionType.Excerpt; }
		}
		#endregion Properties

		#region Constructors
		/// <summary>
		/// Constructs a new instance from a native permissions object
		/// </summary>
		/// <param name="permission">Object that represents the permission in the Lanvovex DRM API</param>
		/// <param name="license"> Object that represents the license this permission is part of</param>
		public ExcerptPermission(IntPtr permission, IntPtr license)
			: base(permission, license)
		{
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Constructs the text that will display what the permission represents
		/// </summary>
		/// <returns>Description text in a format that can be easily shown to the user</returns>
		protected override string CreateDescription()
		{
			string deviceId = GetDeviceId();
			string description = string.Empty;
			
			if (ExpirationDate == null)
			{
				int? currentCount = GetCurrentCount();

				if (String.IsNullOrEmpty(deviceId))
				{
					if (currentCount != null)
						description = string.Format(App.GetString("AllowCopyWithLimit"), currentCount.Value);
					else
						description = App.GetString("AllowCopy");
				}
				else
				{
					if (currentCount != null)
						description = String.Format(App.GetString("AllowCopyWithLimitOnDevice"), deviceId, currentCount.Value);
					else
						description = String.Format(App.GetString("AllowCopyOnDevice"), deviceId);
				}
			}
			else
			{
                if (string.IsNullOrEmpty(deviceId))
                    description = String.Format(App.GetString("AllowCopyUntil"), ExpirationDate.Value.ToLocalTime().ToShortDateString());
                else
                    description = String.Format(App.GetString("AllowCopyOnDeviceUntil"), deviceId, ExpirationDate.Value.ToLocalTime().ToShortDateString());
			}

			return description;
		}
		#endregion Methods
	}
}
