using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DG.Environment
{
	/// <summary>Facts about the running application.</summary>
	public static class Common
	{
		/// <summary>The name of the running program (the entry assembly, else the application domain).</summary>
		public static string ExecutingAppName
		{
			get
			{
				Assembly entry = Assembly.GetEntryAssembly();
				return entry != null ? entry.GetName().Name : AppDomain.CurrentDomain.FriendlyName;
			}
		}

		/// <summary>The account the application runs under (recorded as the updater of what it writes).</summary>
		public static string AppUserName
		{
			get { return System.Environment.UserName; }
		}

		/// <summary>When the calling assembly was built (its file's time; deterministic builds leave no time in the PE header).</summary>
		public static DateTime LinkerTimestamp
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return File.GetLastWriteTime(Assembly.GetCallingAssembly().Location); }
		}
	}
}
