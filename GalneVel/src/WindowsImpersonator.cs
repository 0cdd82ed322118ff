using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalneVel {
	/// <summary>
	///     Runs the current thread as another Windows user (LogonUser, then impersonation) until stopImpersonation.
	/// </summary>
	public class WindowsImpersonator {
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_PROVIDER_DEFAULT = 0;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		private readonly string user;
		private readonly string password;
		private readonly string domain;
		private WindowsImpersonationContext context;

		public WindowsImpersonator(string user, string password, string domain) {
			this.user = user;
			this.password = password;
			this.domain = domain;
		}

		/// <summary>
		///     Logs the user on and impersonates them; false when the logon fails or is not available here.
		/// </summary>
		public bool Impersonate() {
			IntPtr token;
			try {
				if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
					return false;
			} catch (DllNotFoundException) {
				return false; // no Windows logon on this system
			}
			try {
				context = WindowsIdentity.Impersonate(token);
			} finally {
				CloseHandle(token);
			}
			return true;
		}

		public void stopImpersonation() {
			if (context != null) {
				context.Undo();
				context = null;
			}
		}
	}
}
