// Stand-in for the Facebook SDK for Unity and Facebook's servers. The graph (app id, users, app
// requests, feed posts, the remembered log-in) is the JSON file that the setting FB_GRAPH names, and
// every change is written back to it at once; every user in it is a friend of every other. The
// account typed into the log-in dialog is the setting FB_USER. Answers arrive on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace Facebook
{
	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isGameShown);
	public delegate void FacebookDelegate(FBResult result);
	public enum HttpMethod { GET, POST, DELETE }
	public enum OGActionType { Send, AskFor }

	public class FBResult
	{
		public string Text, Error;
	}

	public static class FB
	{
		public static string UserId;
		public static bool IsLoggedIn => UserId != null;
		public static string AppId => (string)Graph()["appId"];

		static string GraphPath => Environment.GetEnvironmentVariable("FB_GRAPH");
		static JsonNode Graph() => JsonNode.Parse(File.ReadAllText(GraphPath));
		static void Save(JsonNode graph) => File.WriteAllText(GraphPath, graph.ToJsonString());
		static JsonNode User(JsonNode graph, string id) => graph["users"].AsArray().FirstOrDefault(user => (string)user["id"] == id);

		static void Answer(FacebookDelegate callback, string text, string error = null)
		{
			Time.updates.Add(() =>
			{
				callback?.Invoke(new FBResult { Text = text, Error = error });
				return false;
			});
		}

		// When not logged in, the answer is an error.
		static bool LoggedOut(FacebookDelegate callback)
		{
			if (!IsLoggedIn)
				Answer(callback, null, "Not logged in");
			return !IsLoggedIn;
		}

		// The log-in is remembered between runs, as the SDK keeps its token.
		public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity)
		{
			UserId = (string)Graph()["login"];
			Answer(result => onInitComplete(), null);
		}

		// The log-in dialog: with no FB_USER the player closed it.
		public static void Login(string scope, FacebookDelegate callback)
		{
			JsonNode graph = Graph();
			string account = Environment.GetEnvironmentVariable("FB_USER");
			if (account != null && User(graph, account) == null)
			{
				Answer(callback, null, "No such account: " + account);
				return;
			}
			if (account != null)
			{
				graph["login"] = UserId = account;
				Save(graph);
			}
			Answer(callback, "{}");
		}

		public static void Logout()
		{
			JsonNode graph = Graph();
			graph["login"] = UserId = null;
			Save(graph);
		}

		// The request dialog: to the friends given, else to every friend that fits the filters.
		public static void AppRequest(string message, OGActionType? actionType = null, string objectId = null, string[] to = null,
			List<object> filters = null, string data = null, string title = null, FacebookDelegate callback = null)
		{
			if (LoggedOut(callback))
				return;
			JsonNode graph = Graph();
			to ??= graph["users"].AsArray()
				.Where(user => (string)user["id"] != UserId && (filters == null || filters.Contains((bool)user["plays"] ? "app_users" : "app_non_users")))
				.Select(user => (string)user["id"]).ToArray();
			if (to.Length == 0)
			{
				Answer(callback, "{\"cancelled\":true}");
				return;
			}
			int request = (int)graph["nextId"];
			graph["nextId"] = request + 1;
			foreach (string id in to)
			{
				graph["requests"].AsArray().Add(new JsonObject
				{
					["id"] = request + "_" + id, ["to"] = id, ["from"] = new JsonObject { ["id"] = UserId, ["name"] = User(graph, UserId)["name"].DeepClone() },
					["message"] = message, ["data"] = data, ["action_type"] = actionType?.ToString().ToLower(), ["object"] = new JsonObject { ["id"] = objectId },
				});
			}
			Save(graph);
			Answer(callback, JsonSerializer.Serialize(new { request = request.ToString(), to }));
		}

		public static void API(string query, HttpMethod method, FacebookDelegate callback)
		{
			if (LoggedOut(callback))
				return;
			JsonNode graph = Graph();
			JsonArray requests = graph["requests"].AsArray();
			JsonNode request = requests.FirstOrDefault(r => (string)r["id"] == query);
			if (method == HttpMethod.GET && query.StartsWith("me/apprequests?"))
				Answer(callback, JsonSerializer.Serialize(new { data = requests.Where(r => (string)r["to"] == UserId) }));
			else if (method == HttpMethod.DELETE && request != null)
			{
				requests.Remove(request);
				Save(graph);
				Answer(callback, "true");
			}
			else
				Answer(callback, null, "Unsupported request: " + method + " " + query);
		}

		public static void Feed(string toId = "", string link = "", string linkName = "", string linkCaption = "", string linkDescription = "",
			string picture = "", string mediaSource = "", string actionName = "", string actionLink = "", string reference = "",
			Dictionary<string, string[]> properties = null, FacebookDelegate callback = null)
		{
			if (LoggedOut(callback))
				return;
			JsonNode graph = Graph();
			graph["posts"].AsArray().Add(new JsonObject
			{
				["from"] = UserId, ["to"] = toId, ["link"] = link, ["name"] = linkName, ["caption"] = linkCaption, ["description"] = linkDescription,
				["picture"] = picture, ["source"] = mediaSource, ["action_name"] = actionName, ["action_link"] = actionLink, ["ref"] = reference,
			});
			Save(graph);
			Answer(callback, "{}");
		}
	}
}

namespace Facebook.MiniJSON
{
	public static class Json
	{
		// Objects as Dictionary<string, object>, arrays as List<object>, numbers as long or double.
		public static object Deserialize(string json) => json == null ? null : Value(JsonDocument.Parse(json).RootElement);

		static object Value(JsonElement element) => element.ValueKind switch
		{
			JsonValueKind.Object => element.EnumerateObject().ToDictionary(property => property.Name, property => Value(property.Value)),
			JsonValueKind.Array => element.EnumerateArray().Select(Value).ToList(),
			JsonValueKind.String => element.GetString(),
			JsonValueKind.Number => element.TryGetInt64(out long number) ? (object)number : element.GetDouble(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => null,
		};
	}
}
