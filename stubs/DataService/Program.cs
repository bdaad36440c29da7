// Stands in for the interview server's data service (OData V3, JSON light) that answer sources load from:
// the DefineAnswerFileDataSource service operation and entity sets served in pages with a next link.
// Usage: mono DataService.exe <port> <data folder> [page size, default 50]; listens on http://127.0.0.1:<port>/.
// Each <Name>.json in the data folder is a JSON array of row objects, served as the entity set <Name>; an
// answer-file data source with id <Id> is served from <Id>.json. Dates are ISO 8601 strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace EvmeDex.Server.DataService
{
	static class Program
	{
		static readonly JavaScriptSerializer s_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

		static void Main(string[] args)
		{
			string root = string.Format("http://127.0.0.1:{0}/", int.Parse(args[0]));
			string folder = args[1];
			int pageSize = args.Length > 2 ? int.Parse(args[2]) : 50;

			var listener = new HttpListener();
			listener.Prefixes.Add(root);
			listener.Start();
			Console.WriteLine("Listening on " + root);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				int status = 200;
				object answer;
				try
				{
					answer = Answer(context.Request, root, folder, pageSize);
					if (answer == null)
					{
						status = 404;
						answer = Error("No data file for '" + context.Request.Url.PathAndQuery + "'.");
					}
				}
				catch (Exception ex)
				{
					status = 500;
					answer = Error(ex.Message);
				}
				Console.WriteLine("{0} {1}", status, context.Request.Url);
				byte[] body = Encoding.UTF8.GetBytes(s_json.Serialize(answer));
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json;odata=minimalmetadata;charset=utf-8";
				context.Response.AddHeader("DataServiceVersion", "3.0;");
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		/// <summary>
		/// The JSON object answering a request, or null when its data file does not exist.
		/// </summary>
		static object Answer(HttpListenerRequest request, string root, string folder, int pageSize)
		{
			string name = Uri.UnescapeDataString(request.Url.AbsolutePath.Trim('/'));
			if (name == "DefineAnswerFileDataSource")
			{
				// The answer file's rows are the entity set named after the data source id.
				string dataSourceId = Literal(request.QueryString["dataSourceId"]);
				if (!File.Exists(Path.Combine(folder, dataSourceId + ".json")))
					return null;
				return new Dictionary<string, object> { { "odata.metadata", root + "$metadata#Edm.String" }, { "value", dataSourceId } };
			}

			string file = Path.Combine(folder, name + ".json");
			if (name.Length == 0 || !File.Exists(file))
				return null;
			var rows = (object[])s_json.DeserializeObject(File.ReadAllText(file));
			int skip = int.Parse(request.QueryString["$skiptoken"] ?? "0");
			var feed = new Dictionary<string, object>
			{
				{ "odata.metadata", root + "$metadata#" + name },
				{ "value", rows.Skip(skip).Take(pageSize).ToArray() }
			};
			if (skip + pageSize < rows.Length)
				feed.Add("odata.nextLink", root + Uri.EscapeDataString(name) + "?$skiptoken=" + (skip + pageSize));
			return feed;
		}

		/// <summary>
		/// Value of an OData string literal ('...' with quotes doubled).
		/// </summary>
		static string Literal(string value)
		{
			return value.Substring(1, value.Length - 2).Replace("''", "'");
		}

		static object Error(string message)
		{
			return new Dictionary<string, object> { { "odata.error", new Dictionary<string, object> { { "code", "" }, { "message", new Dictionary<string, object> { { "lang", "en-US" }, { "value", message } } } } } };
		}
	}
}
