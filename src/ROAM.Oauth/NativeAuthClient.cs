/*
 * Wraps an MSAL public client whose token cache is persisted through FileTokenCache, for COM
 * callers. GetAccessTokenAsync cancels and waits for any earlier request, then starts a background
 * task. That task tries a silent token for the first cached account, then Integrated Windows Auth,
 * then an interactive prompt. The caller polls GetAccessTokenResult until it returns true. Init
 * must run first, because the other calls use _app.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ROAM.OAuth
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	sealed public class NativeAuthClient : INativeAuthClient, IDisposable
	{
		/// <summary>
		/// Shared by both cache callbacks so that file reads and writes do not overlap.
		/// </summary>
		private readonly object fileLock = new object();
		private IPublicClientApplication _app = null;
		private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Read by the parent-window callback given to MSAL in Init, so prompts attach to the
		/// window passed to the latest request.
		/// </summary>
		private IntPtr _parentWindow = IntPtr.Zero;
		private Exception _lastException = null;
		private Task<string> _childTask = null;

		public void Init(string clientid, string redirecturi, string fileTokenCacheFile)
		{
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				_lastException = null;
				_app = PublicClientApplicationBuilder
					.Create(clientid)
					.WithWindowsEmbeddedBrowserSupport()
					.WithRedirectUri(redirecturi)
					.WithParentActivityOrWindow(() => _parentWindow)
					.Build();
				FileTokenCache.EnableSerialization(_app.UserTokenCache, fileTokenCacheFile, fileLock);
			}
			catch (Exception e)
			{
				_lastException = e;
				throw;
			}
		}
		public void GetAccessTokenAsync(string scopes, bool forceInteractive, int parentWindow, bool preventInteractive)
		{
			try
			{
				_lastException = null;
				_parentWindow = new IntPtr(parentWindow);
				CancelAsyncTask();
				_cancellationTokenSource = new CancellationTokenSource();
				// Example: "user.read, mail.read ,," becomes ["user.read","mail.read"]; blank
				// entries are dropped.
				string[] scopeList = scopes.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
				_childTask = Task.Run(() => ChildTask(_app, _cancellationTokenSource, scopeList, forceInteractive, preventInteractive));
			}
			catch (Exception e)
			{
				_lastException = e;
				throw;
			}
		}
		public void CancelAsyncTask()
		{
			try
			{
				_cancellationTokenSource.Cancel();
				if (_childTask != null)
				{
					// Waiting lets the earlier task end before a new one starts; if it faulted or
					// was cancelled, Wait throws and the catch discards it.
					_childTask.Wait();
				}
			}
			catch(Exception)
			{
			}
		}

		private static async Task<string> ChildTask(IPublicClientApplication app, CancellationTokenSource cancellationTokenSource, IEnumerable<string> scopes, bool forceInteractive, bool preventInteractive)
		{
			CancellationToken cancellationToken = cancellationTokenSource.Token;

			// Try Acquire Silent
			if (!forceInteractive)
			{
				try
				{
					IEnumerable<IAccount> accounts = await app.GetAccountsAsync();
					// With no cached account, or when MSAL needs user interaction,
					// MsalUiRequiredException falls through to Integrated Windows Auth; other
					// errors end the task.
					return (await GetAuthenticationResultWithRetries(cancellationToken, async () => await app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync(cancellationToken))).AccessToken;
				}
				catch (MsalUiRequiredException) { }
				catch (Exception)
				{
					throw;
				}
			}

			// Try Acquire Silent Integrated Auth
			try
			{
				return (await GetAuthenticationResultWithRetries(cancellationToken, async () => await app.AcquireTokenByIntegratedWindowsAuth(scopes).ExecuteAsync(cancellationToken))).AccessToken;
			}
			catch (MsalException)
			{
				// Any MSAL failure of Integrated Windows Auth leads here; with preventInteractive,
				// a sentinel string is returned as the token instead of a prompt.
				if(preventInteractive)
				{
					return "ERROR:NeedsAuth";
				}
				return (await GetAuthenticationResultWithRetries(cancellationToken, async () => await app.AcquireTokenInteractive(scopes).ExecuteAsync(cancellationToken))).AccessToken;
			}
		}

		private static async Task<AuthenticationResult> GetAuthenticationResultWithRetries(CancellationToken cancellationToken, Func<Task<AuthenticationResult>> func)
		{
			while (true)
			{
				try
				{
					return await func();
				}
				catch (MsalServiceException exc)
				{
					// Retries only throttling (429) and server errors (500 and up): 400 rethrows,
					// while 503 waits and loops.
					if (exc.StatusCode != 429 && exc.StatusCode < 500)
						throw;
					// Uses the Retry-After delta when present, otherwise one second; cancellation
					// ends the wait with an exception.
					var retryAfter = exc.Headers?.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1);
					await Task.Delay(retryAfter, cancellationToken);
				}
			}
		}

		public bool GetAccessTokenResult(out string accessToken)
		{
			try
			{
				_lastException = null;
				if (_childTask == null)
				{
					// Polling before any request, or after the result was already taken, is
					// recorded as an error.
					throw new NullReferenceException();
				}
				if (!_childTask.IsCompleted)
				{
					accessToken = null;
					return false;
				}
				// A failed task rethrows here as an AggregateException and is recorded; on success
				// _childTask is cleared, so each result is returned once.
				accessToken = _childTask.Result;
				_childTask = null;
				return true;
			}
			catch (Exception e)
			{
				_lastException = e;
				throw;
			}
		}
		public string GetExceptionMessage()
		{
			if(_lastException == null)
			{
				return null;
			}
			string msg = _lastException.Message;
			if (_lastException.InnerException != null)
			{
				// For an AggregateException from the task, the first inner exception carries the
				// actual error text.
				msg += "\nInnerException : " + _lastException.InnerException.Message;
			}
			return msg;
		}
		public string GetExceptionStackTrace()
		{
			if (_lastException == null)
			{
				return null;
			}
			string msg = _lastException.StackTrace;
			if (_lastException.InnerException != null)
			{
				msg += "\nInnerException : " + _lastException.InnerException.StackTrace;
			}
			return msg;
		}

		#region IDisposable Support
		private bool disposedValue = false;

		void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_cancellationTokenSource?.Dispose();
					_childTask?.Dispose();
				}
				disposedValue = true;
			}
		}
		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
