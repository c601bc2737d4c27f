// Stand-in for the SOAP plumbing of the Worldpay Element and Sage client libraries: each proxy call is
// posted as form fields to payments.py (the local stand-in service) and its form-field reply is read back.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace payments
{
	internal static class Client
	{
		/// <summary>Posts the arguments (objects flattened to "Type.Property" fields) to url/method; fills reply.</summary>
		internal static T Call<T>(string url, string method, params object[] args) where T : new()
		{
			NameValueCollection fields = new NameValueCollection();
			foreach (object o in args)
				if (o != null)
					Put(fields, o.GetType().Name, o);
			T reply = new T();
			NameValueCollection r = Post(url, method, fields);
			foreach (string key in r.AllKeys)
				Set(reply, key.Split('.'), r[key]);
			return reply;
		}

		/// <summary>Posts the arguments under the parameter names of the calling proxy method; the reply is one row.</summary>
		internal static DataSet Table(string url, MethodBase method, params string[] args)
		{
			NameValueCollection fields = new NameValueCollection();
			ParameterInfo[] names = method.GetParameters();
			for (int i = 0; i < args.Length; i++)
				fields[names[i].Name] = args[i] ?? "";
			NameValueCollection r = Post(url, method.Name, fields);
			DataTable t = new DataTable();
			foreach (string key in r.AllKeys)
				t.Columns.Add(key);
			if (r.Count > 0)
			{
				DataRow row = t.NewRow();
				foreach (string key in r.AllKeys)
					row[key] = r[key];
				t.Rows.Add(row);
			}
			DataSet ds = new DataSet();
			ds.Tables.Add(t);
			return ds;
		}

		private static NameValueCollection Post(string url, string method, NameValueCollection fields)
		{
			using (WebClient web = new WebClient())
			{
				byte[] reply = web.UploadValues(url + "/" + method, fields);
				return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(reply));
			}
		}

		private static void Put(NameValueCollection fields, string name, object o)
		{
			Type t = o.GetType();
			if (o is string || t.IsPrimitive || t.IsEnum)
				fields[name] = o.ToString();
			else if (o is IEnumerable)
			{
				// extended parameters: each Key names its Value
				foreach (object item in (IEnumerable)o)
				{
					PropertyInfo key = item == null ? null : item.GetType().GetProperty("Key");
					object value = key == null ? null : item.GetType().GetProperty("Value").GetValue(item);
					if (value != null)
						Put(fields, (string)key.GetValue(item), value);
				}
			}
			else
				foreach (PropertyInfo p in t.GetProperties())
				{
					object v = p.GetValue(o);
					if (v != null)
						Put(fields, name + "." + p.Name, v);
				}
		}

		private static void Set(object o, string[] path, string value)
		{
			for (int i = 0; i < path.Length; i++)
			{
				PropertyInfo p = o.GetType().GetProperty(path[i]);
				if (p == null)
					return;
				if (i == path.Length - 1)
					p.SetValue(o, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, value) : value);
				else
				{
					object child = p.GetValue(o) ?? Activator.CreateInstance(p.PropertyType);
					p.SetValue(o, child);
					o = child;
				}
			}
		}
	}
}
