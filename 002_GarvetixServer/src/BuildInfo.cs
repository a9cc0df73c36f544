/*
 * Exposes the build date, parsed with invariant culture, and the commit hash, both read from
 * embedded resource text and trimmed of surrounding whitespace.
 */
using System;
using Halfling;

namespace Garvetix.Server
{
	static class BuildInfo
	{
		public static DateTime BuildDate { get; } = DateTime.Parse(Properties.Resources.BuildDate.Trim(), provider: System.Globalization.CultureInfo.InvariantCulture);
		public static string GitCommitHash { get; } = Properties.Resources.GitHash.Trim();
	}
}
