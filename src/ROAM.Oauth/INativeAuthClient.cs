/*
 * Defines the COM-dispatch contract for token acquisition: Init once, start a background request,
 * poll for its result or cancel it, and read the recorded exception's message and stack trace.
 */
using System.Runtime.InteropServices;

namespace ROAM.OAuth
{
	//Interface exposed to COM.
	[ComVisible(true)]
	[GuidAttribute("87D474DB-0402-4767-B868-3F270F981960")]
	public interface INativeAuthClient
	{
		[DispId(1)]
		void Init(string clientid, string redirecturi, string fileTokenCacheFile);
		[DispId(2)]
		void GetAccessTokenAsync(string scopes, bool forceInteractive, int parentWindow, bool preventInteractive);
		[DispId(3)]
		bool GetAccessTokenResult(out string authToken);
		[DispId(4)]
		void CancelAsyncTask();
		[DispId(5)]
		string GetExceptionMessage();
		[DispId(6)]
		string GetExceptionStackTrace();
	}
}
