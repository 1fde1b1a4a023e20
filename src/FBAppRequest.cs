/*
 * Connects the game to Facebook: it initialises the SDK, logs in, sends invites, gives and asks
 * for lives, and lists pending app requests for the player to accept. One component is kept across
 * scenes through Instance, and most entry points go through it. Login is deferred: Invite and
 * Share set a flag and call CallFBLogin, and LoginCallback replays the action once login succeeds.
 * After init or login, GetAppRequests runs every 30 seconds and AppRequests parses the Graph reply
 * into AppRequestsList. Accept then walks selectedFriend: it answers ask-for requests with
 * SendLife and takes received lives through DeleteRequest.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Facebook;
using System;
using Facebook.MiniJSON;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Analytics;


public class FBAppRequest : MonoBehaviour 
{
	/// <summary>
	/// Open Graph object id sent with every life gift and every life request, paired with the Send
	/// or AskFor action type.
	/// </summary>
	private readonly static string FBLifeObjId = "YOUR_FB_LIFE_OBJECT_ID";
	public static FBAppRequest Instance = null;
	/// <summary>
	/// loginForInvite makes LoginCallback replay Invite. askForLifeCancelled is set when an ask is
	/// cancelled. addLife is the grant flag that Accept raises and DeleteRequest consumes.
	/// setAppRequests decides whether a fetch also rebuilds the panels.
	/// </summary>
	public bool loginForInvite, askForLifeCancelled, addLife, setAppRequests;

	public Text NotificationAmount;
	public GameObject reqPanel, NoData;
	public Transform ListObj;

	/// <summary>
	/// Keyed by request id and replaced by a new dictionary on every fetch; each value holds one
	/// request's parsed fields.
	/// </summary>
	public Dictionary<string, FBAppRequest> AppRequestsList = null;
	/// <summary>
	/// Request ids read by Accept and cleared when it finishes.
	/// </summary>
	public List<string> selectedFriend = null;

	/// <summary>
	/// These request fields are filled only on the per-request entries that AppRequests builds.
	/// </summary>
	private string reqId = null;
	private string reqData = null;
	private string reqMessage = null;
	private string reqActionType = null;

	private string reqFromId = null;
	private string reqFromName = null;
	private string reqObjectId = null;
	private string reqObjectTitle = null;

	private string lastResponse = null;
	/// <summary>
	/// Set by Share before logging in so LoginCallback can resume the share.
	/// </summary>
	private bool loginForSharing = false;
	public GameObject Character;

	void Awake() 
	{
		Instance = this;
		Instance.selectedFriend = new List<string>();

		// Keeps this object, and the SDK callbacks bound to it, alive across scene loads.
		DontDestroyOnLoad(gameObject);
	}

	public void Invite()
	{
		if (FB.IsLoggedIn) {
			// The app_non_users filter limits the selector to friends who don't use the app yet.
			FB.AppRequest(
				message: "You are invited to play Match 3: Wizard of Oz",
				title: "Invite for Match 3: Wizard of Oz",
				filters: new List<object>() { "app_non_users" },
				callback: appRequestCallback
			);	
		} else {
			loginForInvite = true;
			Instance.CallFBLogin ();
			Debug.Log ("not logged, logging");
		}
	}

	private void appRequestCallback (FBResult result)
	{
		Debug.Log("appRequestCallback");
		if (result != null) 
		{
			// The dialog replies in JSON: a "cancelled" key means it was closed, and a "request"
			// key means it was sent. Either way this callback only logs.
			var responseObject = Json.Deserialize(result.Text) as Dictionary<string, object>;
			object obj;
			if (responseObject.TryGetValue ("cancelled", out obj)) 
			{
				Debug.Log("Request cancelled");
			} 
			else if (responseObject.TryGetValue ("request", out obj)) 
			{
				Debug.Log("Request sent");
			}
		}
	}

	/// <summary>
	/// With GiftToFriends the gift goes straight to those ids; without them, the selector offers
	/// friends who use the app. On success the request GiftAgainstReqId is deleted, so answering an
	/// ask-for removes it from the player's list. For example, Accept on an "askfor" passes its own
	/// id and a one-element array holding the asker's id.
	/// </summary>
	public void SendLife(string GiftAgainstReqId, string[] GiftToFriends = null)
	{
		Debug.Log ("GiftAgainstReqId: " + GiftAgainstReqId + " GiftToFriends: " + (GiftToFriends != null ? GiftToFriends.Length : 0));
		if (FB.IsLoggedIn) 
		{
			if (GiftToFriends != null) 
			{
				FB.AppRequest(
					message: "Here is a free life!",
					actionType: OGActionType.Send,
					objectId: FBLifeObjId,
					to:GiftToFriends,
					data: string.Empty,
					title:"Gift", 
					callback: ((FBResult result) =>
						{
							if (result != null) 
							{
								var responseObject = Json.Deserialize(result.Text) as Dictionary<string, object>;
								object obj;
								if (responseObject.TryGetValue ("cancelled", out obj)) 
								{
									Debug.Log("Request cancelled");
								} 
								else if (responseObject.TryGetValue ("request", out obj)) 
								{
									Debug.Log("Request sent");
									DeleteRequest(GiftAgainstReqId);
								}
							}
						}
					)
				);	
			} 
			else
			{
				FB.AppRequest(
					message: "Here is a free life!",
					actionType: OGActionType.Send,
					objectId: FBLifeObjId,
					filters:new List<object>() {"app_users"},
					data: string.Empty,
					title:"Gift", 
					callback: ((FBResult result) =>
						{
							if (result != null) 
							{
								var responseObject = Json.Deserialize(result.Text) as Dictionary<string, object>;
								object obj;
								if (responseObject.TryGetValue ("cancelled", out obj)) 
								{
									Debug.Log("Request cancelled");
								} 
								else if (responseObject.TryGetValue ("request", out obj)) 
								{
									Debug.Log("Request sent");
									DeleteRequest(GiftAgainstReqId);
								}
							}
						}
					)
				);	
			}
		} 
		else
		{
			Debug.Log("Please Login to Facebook to send a life to your friend.");
		}
	}

	private void DeleteRequest(string Id)
	{
		Debug.Log("Id: " + Id);
		// Each delete keeps the addLife that Accept set for it, so every accepted gift gives its
		// own life.
		bool giveLife = addLife;
		addLife = false;
		// On an error the request stays and no life is given. The flag has already been cleared,
		// so nothing retries.
		FB.API(Id, HttpMethod.DELETE, (FBResult result) => 	
			{
				if (result.Error == null) 
				{
					Debug.Log("Successfully Deleted request Id: " + Id);
					if(giveLife)
					{
						InitScript.Instance.AddLife(1);
					}
				} 
				else
				{
					Debug.Log("Error Deleting request Id: " + Id);
				}
			}
		);
	}


	/// <summary>
	/// this function is used to request for the life from facebook friends
	/// </summary>
	public void AskForLife()
	{
		if (FB.IsLoggedIn) 
		{
			// A cancelled dialog is recorded through AskForCallback.
			FB.AppRequest(
				message: "Please help me with a life!",
				actionType: OGActionType.AskFor,
				objectId: FBLifeObjId,
				filters:new List<object>() {"app_users"},
				data: string.Empty,
				title:string.Empty, 
				callback: AskForCallback
			);	
		} 
		else
		{
			Debug.Log("Please Login to Facebook to ask for life from your friends.");
		}
	}


	/// <summary>
	/// Ask for friend life callback.
	/// </summary>
	/// <param name="result">Result.</param>
	private void AskForCallback(FBResult result)
	{
		if (result != null) 
		{
			var responseObject = Json.Deserialize(result.Text) as Dictionary<string, object>;
			object obj;
			if (responseObject.TryGetValue ("cancelled", out obj)) 
			{
				Debug.Log("Request cancelled");
				// Nothing shown here resets this flag.
				Instance.askForLifeCancelled = true;
			} 
			else if (responseObject.TryGetValue ("request", out obj)) 
			{
				Debug.Log("Request sent");
			}
		}
	}


	/// <summary>
	/// Unsets the app requests.
	/// </summary>
	public void UnsetAppRequests()
	{
		// Destroy only takes effect at the end of the frame, so the index loop over childCount
		// reaches every child.
		Transform trans = ListObj.Find ("Container");
		for (int i = 0; i < trans.childCount; i++) 
		{
			Destroy(trans.GetChild(i).gameObject);
		}
	}

	public void GetAppRequests()
	{
		Debug.Log ("GetAppRequests");
		if (FB.IsLoggedIn)
		{
			// Requests only the fields that AppRequests reads.
			FB.API ("me/apprequests?fields=id,data,message,action_type,from,object", HttpMethod.GET, AppRequests);
		}
	}

	private void AppRequests(FBResult result)
	{
		// Replaced before the result is checked, so a null or data-less reply leaves zero entries
		// and the badge shows 0.
		AppRequestsList = new Dictionary<string, FBAppRequest> ();
		if (result != null) 
		{
			Debug.Log ("result: " + result.Text);
			// For {"data":[{"id":"1","action_type":"send","from":{"id":"2"}}]}, this builds one
			// entry under key "1" with reqActionType "send" and reqFromId "2". Missing keys leave
			// fields null.
			var dict = Json.Deserialize(result.Text) as Dictionary<string, object>;
			if (dict != null && dict.ContainsKey ("data")) 
			{
				List<object> data = (List<object>)dict ["data"];
				foreach (object requestObj in data) 
				{
					FBAppRequest appRequestInfo = new FBAppRequest ();
					Dictionary<string, object> request = (Dictionary<string, object>)requestObj;
					if (request.ContainsKey ("id")) 
					{
						appRequestInfo.reqId = (string)request ["id"];
					}
					if (request.ContainsKey ("data")) 
					{
						appRequestInfo.reqData =  (string)request ["data"];
					}
					if (request.ContainsKey ("message")) 
					{
						appRequestInfo.reqMessage = (string)request ["message"];
					}
					if (request.ContainsKey ("action_type")) 
					{
						appRequestInfo.reqActionType =  (string)request ["action_type"];
					}
					if (request.ContainsKey ("from")) 
					{
						Dictionary<string, object> from = (Dictionary<string, object>)request ["from"];
						if (from.ContainsKey ("id")) 
						{
							appRequestInfo.reqFromId = (string)from ["id"];
						}
						if (from.ContainsKey ("name")) 
						{
							appRequestInfo.reqFromName = (string)from ["name"];
						}
					}
					if (request.ContainsKey ("object")) 
					{
						Dictionary<string, object> _object = (Dictionary<string, object>)request ["object"];
						if (_object.ContainsKey ("id")) 
						{
							appRequestInfo.reqObjectId = (string)_object ["id"];
						}
						if (_object.ContainsKey ("title")) 
						{
							appRequestInfo.reqObjectTitle = (string)_object ["title"];
						}
					}
					// Dictionary.Add throws on a repeated id, which would stop parsing before the
					// badge update.
					Instance.AppRequestsList.Add(appRequestInfo.reqId, appRequestInfo);
				}
				// The badge below updates on every fetch, but panels are rebuilt only when this
				// flag is set.
				if(Instance.setAppRequests)
				{
					SetAppRequests();
				}
			}
			else
			{
				Debug.Log("No requests Pending. Data is Empty.");
			}
		}
		else
		{
			Debug.Log("No requests Pending.");
		}
		NotificationAmount.text = Instance.AppRequestsList.Count.ToString ();
	}

	public void SetAppRequests()
	{
		Debug.Log ("SetAppRequests");
		// A rebuild replaces the panels of the last one.
		UnsetAppRequests();
		if (AppRequestsList != null && AppRequestsList.Count > 0) 
		{
			ListObj.gameObject.SetActive(true);
			NoData.SetActive(false);
			// The CheckAll and Accept buttons are siblings of NoData and show only when requests
			// exist.
			NoData.transform.parent.Find("CheckAll").gameObject.SetActive(true);
			NoData.transform.parent.Find("Accept").gameObject.SetActive(true);
			foreach (KeyValuePair<string, FBAppRequest> pair in Instance.AppRequestsList) 
			{
				FBAppRequest value = pair.Value;
				var g = Instantiate(reqPanel, Vector2.zero, Quaternion.identity) as GameObject;
				g.transform.parent = ListObj.transform.Find("Container");
				// Each panel is named by its request id, the key of AppRequestsList.
				g.name = value.reqId;

				// The picture loads in a coroutine, so the message appears before the picture
				// does.
				StartCoroutine(Instance.UserImage(g.transform.Find("Image").gameObject.GetComponent<Image>(), value.reqFromId));
				g.transform.Find("Message").GetComponent<Text>().text = value.reqMessage;

				// Reparenting keeps the world scale, so the local scale is reset to one inside the
				// container.
				g.transform.localScale = Vector2.one;
			}
		} 
		else
		{
			NoData.SetActive(true);
			NoData.transform.parent.Find("CheckAll").gameObject.SetActive(false);
			NoData.transform.parent.Find("Accept").gameObject.SetActive(false);
			ListObj.gameObject.SetActive(false);
		}
		ToggleGroupControl.Instance.SetToggleGroupControl ();
	}

	public void Accept()
	{
		// lives is a local count started from GetLife. With CapOfLife 5, 3 lives and three
		// selected "send" requests, the first two are taken (4, then 5) and the third stays
		// pending. Ask-for replies don't count toward the cap.
		if (Instance.selectedFriend.Count > 0 && Instance.AppRequestsList.Count > 0) 
		{
			int lives = InitScript.Instance.GetLife();
			foreach (string reqId in Instance.selectedFriend) 
			{
				if (Instance.AppRequestsList.ContainsKey(reqId)) 
				{
					FBAppRequest value = Instance.AppRequestsList [reqId];
					try 
					{
						if(value.reqActionType == "askfor")
						{
							SendLife(value.reqId, new string[] {value.reqFromId});
						}
						else if(value.reqActionType == "send")
						{
							// A received life is taken only below CapOfLife, counting the lives
							// taken before it. At the cap, the request stays pending.
							if (lives < InitScript.Instance.CapOfLife) 
							{
								lives++;
								addLife = true;
								DeleteRequest(value.reqId);
							}
						}
					} 
					catch (UnityException e) 
					{
						Debug.Log ("UnityException Error: " + e.Message + " StackTrace: " + e.StackTrace);
					}
					catch (Exception e1) 
					{
						Debug.Log ("System Error: " + e1.Message + " StackTrace: " + e1.StackTrace);
					}
				}
			}
			// The whole selection is cleared, including ids not found and requests left at the
			// cap.
			Instance.selectedFriend.Clear ();
		}
	}

	/// <summary>
	/// Waits for the 50x50 profile picture, then turns it into a sprite for a UI Image.
	/// </summary>
	public IEnumerator UserImage(Image UserImg, string id)
	{
		if (FB.IsLoggedIn) 
		{
			WWW www = new WWW("http://graph.facebook.com/" + id + "/picture?width=50&height=50");
			yield return www;
			// The rect covers the whole picture. The pivot sits at the bottom-left corner.
			UserImg.sprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0, 0));
			Debug.Log ("done");
		}
	}
	public void CallFBInit()
	{
		// OnHideUnity only logs.
		FB.Init(OnInitComplete, OnHideUnity);
	}

	private void OnInitComplete()
	{
		Debug.Log("FB.Init completed: Is user logged in? " + FB.IsLoggedIn);
		if (FB.IsLoggedIn)
		{
			// A session already active at init gets the avatar and polling straight away. The
			// first poll runs after one second, then every 30 seconds.
			StartCoroutine(Instance.UserImage(Character.GetComponent<SpriteRenderer>(), FB.UserId));
			InvokeRepeating("GetAppRequests", 1f, 30f);
		}
	}

	private void OnHideUnity(bool isGameShown)
	{
		Debug.Log("Is game showing? " + isGameShown);
	}

	public void CallFBLogin()
	{
		if (!FB.IsLoggedIn)
		{
			FB.Login("public_profile,email,user_friends", LoginCallback);
		}
	}

	/// <summary>
	/// Handles three outcomes: error, cancelled, or success. On success it fetches requests at
	/// once, replays a deferred share and then a deferred invite, and starts the avatar load and
	/// polling.
	/// </summary>
	private void LoginCallback(FBResult result)
	{
		if (result.Error != null)
			lastResponse = "Error Response:\n" + result.Error;
		else if (!FB.IsLoggedIn)
		{
			lastResponse = "Login cancelled by Player";
		}
		else 
		{
			lastResponse = "Login was successful!";

			Instance.GetAppRequests();
			if(loginForSharing)
			{
				// The flag is cleared before Share so that a later login doesn't repeat the share.
				loginForSharing = false;
				Share();
			}
			//for invite
			if(Instance.loginForInvite)
			{
				Instance.loginForInvite = false;
				Instance.Invite ();
			}
			StartCoroutine(Instance.UserImage(Character.GetComponent<SpriteRenderer>(), FB.UserId));
			InvokeRepeating("GetAppRequests", 1f, 30f);
		}
		
		Debug.Log(lastResponse);
	}

	private void CallFBLogout()
	{
		FB.Logout();
	}

	public void Share()
	{
		if (!FB.IsLoggedIn)
		{
			loginForSharing = true;
			CallFBLogin ();
			Debug.Log ("not logged, logging");
		} 
		else
		{
			// The link carries the player's user id in challenge_brag, and the caption carries
			// LevelManager.Score.
			string Link = "http://apps.facebook.com/" + FB.AppId + "/?challenge_brag=" + (FB.IsLoggedIn ? FB.UserId : "guest");
			FB.Feed(
				toId: string.Empty,
				link: Link,
				linkName: string.Empty,
				linkCaption: "I'm got " + LevelManager.Score + " scores! Try to beat me!",
				linkDescription:string.Empty,
				picture: string.Empty,
				mediaSource: string.Empty,
				actionName: string.Empty,
				actionLink: string.Empty,
				reference: string.Empty,
				properties: null,
				callback: null
			);
			// The event is counted when the feed dialog opens, because the feed callback is null.
			Analytics.CustomEvent("fbShareAndroid", new Dictionary<string, object>
			{
				{ "share", 1 }
			});
		}
	}

	/// <summary>
	/// SpriteRenderer overload used for Character: a 70x70 picture with a centred pivot.
	/// </summary>
	public IEnumerator UserImage(SpriteRenderer UserImg, string id)
	{
		if (FB.IsLoggedIn) 
		{
			WWW www = new WWW("http://graph.facebook.com/" + id + "/picture?width=70&height=70");
			yield return www;
			// The rect covers the whole picture. The pivot is centred for the SpriteRenderer.
			UserImg.sprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
			Debug.Log ("done");
		}
	}
}
