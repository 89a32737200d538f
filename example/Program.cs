/*
 * Gets one access token from the command line: it calls Init with the first three arguments,
 * starts a request for the fourth, and polls every 100 ms. It prints the token and exits 0, or
 * prints the stored error message and exits 1.
 */
using System;
using System.Threading;

namespace ROAM.OAuth
{
	static class Program
	{
		static int Main(string[] args)
		{
			var client = new NativeAuthClient();
			try
			{
				client.Init(args[0], args[1], args[2]);
				client.GetAccessTokenAsync(args[3], false, 0, true);
				string token;
				while (!client.GetAccessTokenResult(out token))
				{
					Thread.Sleep(100);
				}
				Console.WriteLine(token);
				return 0;
			}
			catch (Exception)
			{
				Console.WriteLine(client.GetExceptionMessage());
				return 1;
			}
		}
	}
}
