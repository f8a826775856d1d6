using NuGet.Common;

internal sealed partial class ExtensionPackageSet
{
	/// <summary>
	/// Whether the package's file is really there in its install folder.
	/// </summary>
	private static bool IsPackageFileInstalled(ILogger logger, string file, string installPath)
	{
		// A null file counts as missing, so it is logged and reported as not installed.
		var installed = file is not null && File.Exists(Path.Combine(installPath, file));
		if (!installed)
		{
			logger.LogWarning($"The file {file} is missing from {installPath}.");
		}
		return installed;
	}
}
