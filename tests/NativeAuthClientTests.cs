/*
 * Tests NativeAuthClient against token caches written to fresh temp files. Each test builds a
 * client on a file, starts a request and polls its result, then checks the token or the stored
 * error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace ROAM.OAuth
{
	public class NativeAuthClientTests
	{
		static string NewFile()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		}

		/// <summary>
		/// Writes a cache, DPAPI-protected for the current user, with account U.T, an access token
		/// CACHED for user.read mail.read, and refresh token U.T:old. An expiresIn of -60 makes the
		/// access token expire a minute before now.
		/// </summary>
		static string Cache(string clientId, long expiresIn)
		{
			string file = NewFile();
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string json = ("{'Account':{'a':{'home_account_id':'U.T','environment':'login.microsoftonline.com','realm':'T','local_account_id':'U','username':'user@example.com','authority_type':'MSSTS'}},"
				+ "'AccessToken':{'a':{'home_account_id':'U.T','environment':'login.microsoftonline.com','client_id':'CLIENT','secret':'CACHED','credential_type':'AccessToken','realm':'T','target':'user.read mail.read','cached_at':'NOW','expires_on':'EXPIRY','extended_expires_on':'EXPIRY'}},"
				+ "'RefreshToken':{'a':{'home_account_id':'U.T','environment':'login.microsoftonline.com','client_id':'CLIENT','secret':'U.T:old','credential_type':'RefreshToken'}}}")
				.Replace('\'', '"').Replace("CLIENT", clientId).Replace("NOW", now.ToString()).Replace("EXPIRY", (now + expiresIn).ToString());
			File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
			return file;
		}

		static NativeAuthClient Client(string clientId, string cacheFile)
		{
			var client = new NativeAuthClient();
			client.Init(clientId, "http://localhost", cacheFile);
			return client;
		}

		/// <summary>
		/// Loops while GetAccessTokenResult returns false, sleeping 50 ms between checks.
		/// </summary>
		static string Token(NativeAuthClient client, string scopes, bool forceInteractive = false)
		{
			client.GetAccessTokenAsync(scopes, forceInteractive, 0, true);
			string token;
			while (!client.GetAccessTokenResult(out token))
			{
				Thread.Sleep(50);
			}
			return token;
		}

		static string Refreshed(string clientId, string cacheFile, string scopes)
		{
			string token = Token(Client(clientId, cacheFile), scopes);
			// A refresh must yield neither the cached secret nor the NeedsAuth error string.
			Assert.DoesNotContain(token, new[] { "CACHED", "ERROR:NeedsAuth" });
			return token;
		}

		[Fact]
		public void CachedSignInIsReturned()
		{
			Assert.Equal("CACHED", Token(Client("c1", Cache("c1", 3600)), "User.Read"));
		}

		[Fact]
		public void FailuresReachTheHost()
		{
			var client = new NativeAuthClient();
			// Before Init, GetAccessTokenResult throws, yet the message and stack trace stay
			// readable through the getters.
			Assert.Throws<NullReferenceException>(() => client.GetAccessTokenResult(out _));
			Assert.NotEmpty(client.GetExceptionMessage());
			Assert.NotEmpty(client.GetExceptionStackTrace());
			// An empty client id makes Init throw, and GetExceptionMessage then returns that
			// exception's message.
			var e = Assert.ThrowsAny<Exception>(() => client.Init("", "http://localhost", NewFile()));
			Assert.Equal(e.Message, client.GetExceptionMessage());
		}

		[Fact]
		public void InteractionPreventedNeedsAuth()
		{
			Assert.Equal("ERROR:NeedsAuth", Token(Client("c2", NewFile()), "User.Read"));
			// Forcing interaction skips a valid cached token and gives NeedsAuth.
			Assert.Equal("ERROR:NeedsAuth", Token(Client("c2", Cache("c2", 3600)), "User.Read", true));
		}

		[Fact]
		public void ExpiredSignInIsRefreshedAndKept()
		{
			string file = Cache("c3", -60);
			// Stray spaces, commas and an empty entry in the scopes still allow a refresh. A
			// second client on the same file then gets that same token, so the token was written
			// back.
			Assert.Equal(Refreshed("c3", file, " User.Read, ,Mail.Read"), Token(Client("c3", file), "Mail.Read"));
		}

		[Fact]
		public void ThrottledRefreshIsRetried()
		{
			// Two refreshes for one client id in quick succession must both yield a new token.
			Refreshed("c4", Cache("c4", -60), "User.Read");
			Refreshed("c4", Cache("c4", -60), "User.Read");
		}

		[Fact]
		public void CancelEndsARequestWaitingToRetry()
		{
			Refreshed("c5", Cache("c5", -60), "User.Read");
			// This request starts right after a refresh for the same client id; cancelling it
			// after 500 ms makes the result throw a task-canceled error.
			var client = Client("c5", Cache("c5", -60));
			client.GetAccessTokenAsync("User.Read", false, 0, true);
			Thread.Sleep(500);
			client.CancelAsyncTask();
			Assert.ThrowsAny<Exception>(() => client.GetAccessTokenResult(out _));
			Assert.Contains("A task was canceled.", client.GetExceptionMessage());
		}
	}
}
