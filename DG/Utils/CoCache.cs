using System;
using System.Collections.Generic;

namespace DG.Utils
{
	/// <summary>A key/value cache whose entries expire TimeOutMinutes after they were written.</summary>
	public class CoCache
	{
		private class Entry
		{
			public object Value;
			public DateTime Written;
		}

		private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

		public int TimeOutMinutes { get; set; }

		/// <summary>The value written under the key, or null if there is none or it has expired.</summary>
		public object ReadValue(string sKey)
		{
			lock (_entries)
			{
				Entry e;
				if (!_entries.TryGetValue(sKey, out e))
					return null;
				if (TimeOutMinutes > 0 && e.Written.AddMinutes(TimeOutMinutes) <= DateTime.Now)
				{
					_entries.Remove(sKey);
					return null;
				}
				return e.Value;
			}
		}

		/// <summary>Writes the value; a live value already under the key is kept unless bOverWrite.</summary>
		public void WriteValue(string sKey, object oValue, bool bOverWrite)
		{
			lock (_entries)
			{
				if (!bOverWrite && ReadValue(sKey) != null)
					return;
				_entries[sKey] = new Entry { Value = oValue, Written = DateTime.Now };
			}
		}

		public void Clear()
		{
			lock (_entries)
				_entries.Clear();
		}
	}
}
