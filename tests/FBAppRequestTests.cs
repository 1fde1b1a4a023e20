using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine and Facebook stand-ins keep static state: the tests share one class, so they run one at a time.
public class FBAppRequestTests
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own temp file and FB.Save never
	/// touches the sample graph.json.
	/// </summary>
	readonly string graphPath = Path.GetTempFileName();
	/// <summary>
	/// Debug.Log and analytics events go through Console.WriteLine, so once Start redirects the
	/// console, tests search this text for messages.
	/// </summary>
	readonly StringWriter log = new StringWriter();
	FBAppRequest fb;

	// A fresh scene on a copy of the sample graph, started as the game starts it.
	void Start(string user = "1", string from = "{", string to = "{")
	{
		// from and to let a test change the sample before the scene starts; the default replaces
		// "{" with itself, leaving the file as it is.
		File.WriteAllText(graphPath, File.ReadAllText("graph.json").Replace(from, to));
		Environment.SetEnvironmentVariable("FB_GRAPH", graphPath);
		// A null user unsets FB_USER, which the stub's Login takes as the player closing the
		// dialog.
		Environment.SetEnvironmentVariable("FB_USER", user);
		Console.SetOut(log);
		fb = Program.Scene();
		Run("CallFBInit");
	}

	void Run(params string[] lines)
	{
		foreach (string line in lines)
			Program.Run(line, fb);
	}

	/// <summary>
	/// A plain text replace, so from must match the file exactly; after any Save it is compact
	/// ToJsonString output, with no spaces around colons.
	/// </summary>
	void Edit(string from, string to) => File.WriteAllText(graphPath, File.ReadAllText(graphPath).Replace(from, to));
	JsonNode Graph => JsonNode.Parse(File.ReadAllText(graphPath));
	/// <summary>
	/// A request id is the AppRequest counter, an underscore and the recipient: 20_3 is request 20
	/// to user 3. A null action_type leaves nothing after the colon.
	/// </summary>
	string Requests => string.Join(" ", Graph["requests"].AsArray().Select(r => r["id"] + ">" + r["to"] + ":" + r["action_type"]));
	Transform Container => fb.ListObj.Find("Container");
	bool Shown(string name) => fb.NoData.transform.parent.Find(name).gameObject.activeSelf;
	/// <summary>
	/// Gift puts a received send request, 12_1, first in the requests array.
	/// </summary>
	const string Gifts = "\"requests\":[", Gift = Gifts + "{\"id\":\"12_1\",\"to\":\"1\",\"action_type\":\"send\"},";

	[Fact]
	public void InitWithRememberedLoginShowsPictureAndPolls()
	{
		Start(from: "\"login\":null", to: "\"login\":\"1\"");
		// WWW names its texture after the URL, and Sprite.Create copies that name, so the sprite's
		// name is the picture URL.
		Assert.Equal("http://graph.facebook.com/1/picture?width=70&height=70", fb.Character.GetComponent<SpriteRenderer>().sprite.name);
		Assert.Null(fb.NotificationAmount.text);
		Time.Wait(1);
		Assert.Equal("2", fb.NotificationAmount.text);
		Edit("\"to\":\"1\"", "\"to\":\"2\"");
		// The edit shows only at the next poll: the count is still 2 after 29 more seconds and 0
		// one second later.
		Time.Wait(29);
		Assert.Equal("2", fb.NotificationAmount.text);
		Time.Wait(1);
		Assert.Equal("0", fb.NotificationAmount.text);
	}

	[Fact]
	public void LoginFetchesRequestsAndPicture()
	{
		Start();
		Run("CallFBLogin");
		Assert.Equal("2", fb.NotificationAmount.text);
		Assert.NotNull(fb.Character.GetComponent<SpriteRenderer>().sprite);
		Assert.Equal("1", (string)Graph["login"]);
	}

	[Fact]
	public void LoginClosedOrRefused()
	{
		Start(user: null);
		Run("CallFBLogin");
		Assert.Contains("Login cancelled by Player", log.ToString());
		Start(user: "9");
		Run("CallFBLogin");
		Assert.Contains("Error Response:\nNo such account: 9", log.ToString());
		Assert.False(Facebook.FB.IsLoggedIn);
	}

	[Fact]
	public void InviteLogsInThenInvitesFriendsWhoDontPlay()
	{
		Start();
		Run("Invite");
		// Both invites carry id 20, since one AppRequest call numbers all its recipients alike.
		Assert.EndsWith("20_3>3: 20_4>4:", Requests);
	}

	[Fact]
	public void AskForLifeAsksFriendsWhoPlay()
	{
		Start();
		Run("CallFBLogin", "AskForLife");
		Assert.EndsWith("11_1>1:askfor 20_2>2:askfor", Requests);
	}

	[Fact]
	public void AskForLifeCancelledOrLoggedOut()
	{
		Start(from: "\"Bob\",\"plays\":true", to: "\"Bob\",\"plays\":false");
		Run("AskForLife");
		Assert.Contains("Please Login to Facebook to ask for life", log.ToString());
		Run("CallFBLogin", "AskForLife");
		Assert.True(fb.askForLifeCancelled);
		// AppRequest answers cancelled before it takes an id when no friend fits, so nextId stays
		// at 20.
		Assert.Equal(20, (int)Graph["nextId"]);
	}

	[Fact]
	public void SendLifeToFriendsGivenOrToFriendsWhoPlay()
	{
		Start();
		Run("CallFBLogin", "SendLife 10_1 3 4");
		Assert.Equal("11_1>1:askfor 20_3>3:send 20_4>4:send", Requests);
		Run("SendLife 11_1");
		Assert.Equal("20_3>3:send 20_4>4:send 21_2>2:send", Requests);
	}

	[Fact]
	public void DeletingAGoneRequestAddsNoLife()
	{
		Start();
		Run("CallFBLogin", "setAppRequests true", "GetAppRequests", "tick 10_1");
		// Renaming the id leaves the DELETE for 10_1 with no match, so the stub answers with an
		// unsupported-request error.
		Edit("{\"id\":\"10_1\"", "{\"id\":\"gone\"");
		Run("Accept");
		Assert.Contains("Error Deleting request Id: 10_1", log.ToString());
		Assert.Equal(3, InitScript.Instance.GetLife());
	}

	[Fact]
	public void GetAppRequestsCountsPendingRequests()
	{
		Start();
		Run("CallFBLogin");
		Edit("\"to\":\"1\"", "\"to\":\"2\"");
		Run("GetAppRequests");
		Assert.Equal("0", fb.NotificationAmount.text);
	}

	[Fact]
	public void WindowShowsAPanelPerRequestAndRebuildsOnPoll()
	{
		Start();
		Run("CallFBLogin", "setAppRequests true", "wait 30");
		Assert.Equal(2, Container.childCount);
		Transform panel = Container.Find("11_1");
		Assert.Equal("Please help me with a life!", panel.Find("Message").GetComponent<Text>().text);
		Assert.Equal("http://graph.facebook.com/2/picture?width=50&height=50", panel.Find("Image").GetComponent<Image>().sprite.name);
	}

	[Fact]
	public void EmptyWindowShowsNoDataUntilRequestsCome()
	{
		Start(from: "\"to\":\"1\"", to: "\"to\":\"2\"");
		Run("CallFBLogin", "setAppRequests true", "GetAppRequests");
		Assert.True(Shown("NoData"));
		Assert.False(Shown("CheckAll") || Shown("Accept") || Shown("List"));
		Edit("\"to\":\"2\"", "\"to\":\"1\"");
		Run("GetAppRequests");
		Assert.False(Shown("NoData"));
		Assert.True(Shown("CheckAll") && Shown("Accept") && Shown("List"));
	}

	[Fact]
	public void TicksSelectRequests()
	{
		Start();
		Run("CallFBLogin", "setAppRequests true", "GetAppRequests", "tick 11_1");
		Assert.Equal(new[] { "11_1" }, fb.selectedFriend);
		Run("tick CheckAll");
		Assert.Equal(new[] { "11_1", "10_1" }, fb.selectedFriend);
		Run("tick 11_1");
		Assert.Equal(new[] { "10_1" }, fb.selectedFriend);
	}

	[Fact]
	public void AcceptTakesALifePerGiftAndAnswersAnAsk()
	{
		Start(from: Gifts, to: Gift);
		Run("CallFBLogin", "setAppRequests true", "GetAppRequests", "tick CheckAll", "Accept");
		Assert.Equal(5, InitScript.Instance.GetLife());
		Assert.Equal("20_2>2:send", Requests);
		Assert.Empty(fb.selectedFriend);
	}

	[Fact]
	public void AcceptAtTheCapLeavesTheLifePending()
	{
		Start(from: Gifts, to: Gift);
		Run("AddLife 1", "CallFBLogin", "setAppRequests true", "GetAppRequests", "tick 10_1", "tick 12_1", "Accept");
		Assert.Equal(InitScript.Instance.CapOfLife, InitScript.Instance.GetLife());
		// With lives already at the cap, gift 12_1 is still first in the requests array.
		Assert.StartsWith("12_1", Requests);
	}

	[Fact]
	public void UnsetAppRequestsClearsTheWindow()
	{
		Start();
		Run("CallFBLogin", "setAppRequests true", "GetAppRequests", "UnsetAppRequests");
		Assert.Equal(0, Container.childCount);
	}

	[Fact]
	public void ShareLogsInThenPostsTheScore()
	{
		Start();
		Run("Score 1200", "Share");
		JsonNode post = Graph["posts"][0];
		Assert.Equal("http://apps.facebook.com/1234567890/?challenge_brag=1", (string)post["link"]);
		Assert.Contains("1200", (string)post["caption"]);
		Assert.Contains("Analytics event fbShareAndroid", log.ToString());
	}
}
