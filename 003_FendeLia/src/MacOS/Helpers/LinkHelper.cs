/*
 * Creates and removes symbolic links in a macOS user folder such as ~/Applications. Each link is
 * named after the last part of the target path, and the work is skipped when the link already
 * exists or is already gone.
 */
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FendeLia.MacOS.Helpers
{
	public class LinkHelper
	{
		public const string UserApplicationsFolder = "~/Applications";
		public const string UserDesktopFolder = "~/Desktop";


		/// <summary>
		/// Creates a symbolic link in destination to path
		/// </summary>
		/// <param name="path"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public static async Task CreateAppLink(string path, string destination)
		{
			// The folder goes through the same PathHelper call as in RemoveLink, so both methods
			// check the same link path.
			string appLinkPath = PathHelper.CompleteMacOsUserPath(destination);

			Directory.CreateDirectory(appLinkPath);

			string finalName = Path.Combine(appLinkPath, Path.GetFileName(path)); // ln names the link like path, a bundle with its extension

			// A target path ending in a slash has an empty file name, so finalName becomes the
			// folder itself; that folder exists after CreateDirectory, so nothing is linked.
			if (Path.Exists(finalName))
			{
				Logger.I("Won't create app link, because it already exists (" + finalName + ")");
				return;
			}

			// ln gets the folder, not finalName, as its last argument, so it places the link
			// inside the folder; -f replaces an entry of the same name.
			await Task.Run(() =>
			{
				(string result, string error, int exitcode) = ProcessHelper.ExecuteProcess(
					new ProcessStartInfo("ln") { ArgumentList = { "-s", "-f", path, appLinkPath } },
					5000);

				if (exitcode != 0)
				{
					Logger.D(error.Trim() ?? "");
					throw new Exception($"Creating symbolic link did not work (exitcode was {exitcode} but must be 0)");
				}

				Logger.I($"Created app link from {path} to {appLinkPath}. {result.Trim()}");
				return;
			});
		}

		public static async Task RemoveLink(string path, string destination)
		{
			string appLinkPath = PathHelper.CompleteMacOsUserPath(destination);
			string finalName = Path.Combine(appLinkPath, Path.GetFileName(path)); // ln names the link like path, a bundle with its extension
			if (!Path.Exists(finalName))
			{
				Logger.I("Won't remove app link, because it does not exist (" + finalName + ")");
				return;
			}

			await Task.Run(() =>
			{
				// unlink deletes only the link entry and leaves the linked bundle in place.
				using var p = Process.Start(new ProcessStartInfo("unlink") { UseShellExecute = true, ArgumentList = { finalName } });

				if (p?.Id == null) throw new Exception("Removing symbolic link did not work (process could not be started)");

				if (!p.WaitForExit(5000)) throw new Exception($"Removing symbolic link did not work (timeout after {5000}ms)");

				if (p.ExitCode != 0) throw new Exception($"Removing symbolic link did not work (exitcode was {p.ExitCode} but must be 0)");

				Logger.I("Removed app link from " + path + " to " + appLinkPath);
				return;
			});
		}
	}
}
