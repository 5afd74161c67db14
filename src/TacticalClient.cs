/*
 * Calls a remote-management HTTP API with JSON. Call appends the path to the base URL,
 * authenticates with an X-API-KEY header, serializes any body and returns the response
 * deserialized into nested dictionaries and lists. Get, First and Str navigate that untyped tree
 * by key, collapsing lists to their first element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace NiimbotBt {
  public sealed class TacticalClient {
	  readonly string _url, _key;
	  /// <summary>
	  /// Shared by all instances; the raised limits let large responses deserialize without size
	  /// errors.
	  /// </summary>
	  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
/// <summary>
/// Trailing slashes are trimmed so joining with the path yields one slash. The TLS 1.2 setting is
/// process-wide and affects every later connection.
/// </summary>
public TacticalClient (string url, string key) { _url = url.TrimEnd ('/'); _key = key; ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

	  // Sends the request and returns the parsed JSON response.
	  public object Call (string method, string path, object body = null, int timeoutMs = 30000) {
		  var req = (HttpWebRequest) WebRequest.Create (_url + "/" + path.TrimStart ('/'));
		  req.Method = method;
		  req.Timeout = req.ReadWriteTimeout = timeoutMs;
		  req.Headers["X-API-KEY"] = _key;
		  req.Accept = "application/json";
		  req.UserAgent = "niimbot-bt";
		  // ContentLength is set before the request stream is opened and the body written.
		  if (body != null) {
			  var data = Encoding.UTF8.GetBytes (Json.Serialize (body));
			  req.ContentType = "application/json; charset=utf-8";
			  req.ContentLength = data.Length;
			  using (var s = req.GetRequestStream ())
			      s.Write (data, 0, data.Length);
		  }
		  HttpWebResponse response = null;
		  // Only WebExceptions that carry an HTTP response are rewrapped; timeouts and connection
		  // failures propagate unchanged.
		  try {
			  response = (HttpWebResponse) req.GetResponse ();
			  using (response) using (var r = new StreamReader (response.GetResponseStream (), Encoding.UTF8))
			      return Json.DeserializeObject (r.ReadToEnd ());
		  }
		  catch (WebException x) when ((response = x.Response as HttpWebResponse) != null) {
			  string msg = ""; try { using (var r = new StreamReader (response.GetResponseStream (), Encoding.UTF8)) msg = r.ReadToEnd (); } catch {}
			  // The error body is read on a best-effort basis and cut to 300 characters before
			  // being put into the message, with the original exception kept as the inner
			  // exception.
			  if (msg.Length > 300) msg = msg.Substring (0, 300);
			  throw new Exception (string.Format ("Tactical {0} {1}: HTTP {2} {3}", method, path, (int) response.StatusCode, msg), x);
		  }
	  }

	  public static object Parse (string json) {
		  return Json.DeserializeObject (json);
	  }

	  // Follows the keys through nested objects, taking the first element of any list on the way.
	  public static object Get (object o, params string[] keys) {
		  // Example: keys a, b on {"a":[{"b":5}]} give 5. A missing key or a non-object step gives
		  // null, and with no keys o is returned without unwrapping.
		  foreach (string k in keys) {
			  o = First (o);
			  IDictionary<string, object> d = o as IDictionary<string, object>;
			  if (d == null || !d.TryGetValue (k, out o)) return null;
		  }
		  return o;
	  }

	  // Unwraps lists down to their first element; an empty list yields null.
	  public static object First (object o) {
		  // Nested lists unwrap repeatedly, so [[x]] gives x, and anything that is not a list is
		  // returned as is.
		  while (true) { IList l = o as IList; if (l == null || o is string) return o; if (l.Count == 0) return null; o = l[0]; }
	  }

	  public static string Str (object o, params string[] keys) {
		  // A missing path yields an empty string; the invariant culture formats numbers such as
		  // 1.5 with a dot.
		  return Convert.ToString (Get (o, keys), CultureInfo.InvariantCulture) ?? "";
	  }
  }
}
