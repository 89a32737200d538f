// Stand-in for the unserved Microsoft.Identity.Client.Desktop package: keeps MSAL's own embedded browser.
namespace Microsoft.Identity.Client.Desktop
{
	public static class DesktopExtensions
	{
		/// <summary>
		/// Returns the builder unchanged, unlike the real extension, which enables the WebView2
		/// embedded browser.
		/// </summary>
		public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
		{
			return builder;
		}
	}
}
