/*
 * Persists an MSAL user token cache in a file encrypted with Windows DPAPI for the current user.
 * Before each cache access the file is read, decrypted and loaded into the cache. After an access
 * that changed the cache, it is serialized, encrypted and written back. Both steps run under the
 * caller's lock.
 */
using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Security.Cryptography;

namespace ROAM.OAuth
{
	static class FileTokenCache
	{
		public static void EnableSerialization(ITokenCache tokenCache, string cacheFilePath, object fileLock)
		{
			tokenCache.SetBeforeAccess(args => BeforeAccessNotification(args, cacheFilePath, fileLock));
			tokenCache.SetAfterAccess(args => AfterAccessNotification(args, cacheFilePath, fileLock));
		}

		private static void BeforeAccessNotification(TokenCacheNotificationArgs args, string cacheFilePath, object fileLock)
		{
			lock (fileLock)
			{
				try
				{
					// A missing file gives null bytes instead of a read; failures to read or
					// decrypt are swallowed, so the cache is left as loaded.
					byte[] bytes = File.Exists(cacheFilePath) ? ProtectedData.Unprotect(File.ReadAllBytes(cacheFilePath), null, DataProtectionScope.CurrentUser) : null;

					args.TokenCache.DeserializeMsalV3(bytes);
				}
				catch (Exception)
				{
				}
			}
		}

		private static void AfterAccessNotification(TokenCacheNotificationArgs args, string cacheFilePath, object fileLock)
		{
			// Accesses that only read the cache never rewrite the file.
			if (!args.HasStateChanged)
			{
				return;
			}

			lock (fileLock)
			{
				try
				{
					byte[] bytes = ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser);
					File.WriteAllBytes(cacheFilePath, bytes);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
