using System;

namespace einfoAPP
{
	public static class AssemblyInfo
	{
		// Assembly properties:
		public const string Title = "e-info";
		public const string Configuration = "Release";
		public const string Product = "e-info";
		public const string Company = "Northwind Traders, Inc.";
		public const string Copyright = "Copyright © 2005-2021 Northwind Traders, Inc.";
		public const int CopyrightYear_Begin = 2005;
		public const int CopyrightYear_End = 2021;

		public static readonly Version _version = new Version(AssemblyVersion);

		public static int AssemblyVersion_Major { get { return _version.Major; } }
		public static int AssemblyVersion_Minor { get { return _version.Minor; } }
		public static int AssemblyVersion_Build { get { return _version.Build; } }
		public static int AssemblyVersion_Revision { get { return _version.Revision; } }

		public const string AssemblyVersion = "21.0.0";
		public const string AssemblyFileVersion = "21.0.0";
		public const string AssemblyInformationalVersion = "21.0.0";
		public const bool AssemblyComVisible = false;
	}
}
