// The engine's part: builds the objects FBAppRequest needs, runs each line of standard input as a
// button, the inspector, the player's hand or the clock would, and prints what the screen shows.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the request window and game object in code, then runs each line of standard input as a
/// command, lets a second of game time pass and prints the state. The state printed is the request
/// count, the lives, the character sprite, each panel under Container with its tick, message and
/// picture, and the window's active children.
/// </summary>
public static class Program
{
	public static void Main()
	{
		FBAppRequest fb = Scene();
		for (string line; (line = Console.ReadLine()) != null;)
		{
			Run(line, fb);
			Transform window = fb.NoData.transform.parent, container = fb.ListObj.Find("Container");
			Console.WriteLine("Requests: " + fb.NotificationAmount.text + "  Lives: " + InitScript.Instance.GetLife() +
				"  Character: " + fb.Character.GetComponent<SpriteRenderer>().sprite?.name);
			for (int i = 0; i < container.childCount; i++)
			{
				Transform panel = container.GetChild(i);
				Console.WriteLine("  [" + (panel.GetComponent<Toggle>().isOn ? "x" : " ") + "] " + panel.gameObject.name + ": " +
					panel.Find("Message").GetComponent<Text>().text + "  " + panel.Find("Image").GetComponent<Image>().sprite?.name);
			}
			Console.WriteLine("  Shown: " + string.Join(" ", Enumerable.Range(0, window.childCount).Select(window.GetChild)
				.Where(child => child.gameObject.activeSelf).Select(child => child.gameObject.name)));
		}
	}

	// The scene: a new one drops what the last one left running.
	public static FBAppRequest Scene()
	{
		Time.updates.Clear();
		// The panel gets a Toggle, an Image child and a Message child, the names Main looks up
		// with Find when printing.
		GameObject panel = new GameObject("reqPanel");
		panel.AddComponent<Toggle>();
		Child(panel, "Image").AddComponent<Image>();
		Child(panel, "Message").AddComponent<Text>();
		GameObject window = new GameObject("Requests");
		GameObject list = Child(window, "List");
		Child(list, "Container");
		Child(window, "CheckAll").AddComponent<Toggle>();
		Child(window, "Accept");

		GameObject game = new GameObject("Game");
		InitScript lives = game.AddComponent<InitScript>();
		lives.CapOfLife = 5;
		lives.Lives = 3;
		game.AddComponent<ToggleGroupControl>();
		// AddComponent runs Awake at once, so an Awake here sees none of the fields set below;
		// InitScript.Instance is already set by then.
		FBAppRequest fb = game.AddComponent<FBAppRequest>();
		fb.NotificationAmount = new GameObject("NotificationAmount").AddComponent<Text>();
		fb.reqPanel = panel;
		fb.ListObj = list.transform;
		fb.NoData = Child(window, "NoData");
		fb.Character = new GameObject("Character");
		fb.Character.AddComponent<SpriteRenderer>();
		return fb;
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}

	// A public method or field of a game script with its arguments, "tick NAME" or "wait SECONDS";
	// then a second of game time passes.
	public static void Run(string line, FBAppRequest fb)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return;
		if (words[0] == "wait")
			Time.Wait(float.Parse(words[1]));
		else if (words[0] == "tick")
		{
			// A name is looked up under Container first, then among the window's children such as
			// CheckAll; a name found in neither throws a NullReferenceException.
			Toggle toggle = (fb.ListObj.Find("Container").Find(words[1]) ?? fb.NoData.transform.parent.Find(words[1])).GetComponent<Toggle>();
			toggle.isOn = !toggle.isOn;
		}
		else
		{
			// The first candidate whose type has a public member of that name wins, so
			// FBAppRequest hides same-named members; "AddLife 4" with 3 lives gives 7, capped to
			// 5.
			object script = new object[] { fb, InitScript.Instance, ToggleGroupControl.Instance, new LevelManager() }
				.FirstOrDefault(s => s.GetType().GetMember(words[0]).Length > 0);
			MemberInfo member = script?.GetType().GetMember(words[0])[0];
			// Missing arguments take the parameter's default, and a string[] parameter takes every
			// remaining word.
			if (member is FieldInfo field)
				field.SetValue(script, Convert.ChangeType(words[1], field.FieldType));
			else if (member is MethodInfo method)
				method.Invoke(script, method.GetParameters().Select((parameter, i) => i + 1 >= words.Length ? parameter.DefaultValue
					: parameter.ParameterType == typeof(string[]) ? words[(i + 1)..] : Convert.ChangeType(words[i + 1], parameter.ParameterType)).ToArray());
			else
				Console.WriteLine("No such command: " + words[0]);
		}
		// Ten frames run, so answers and coroutine steps queued in Time.updates happen before Main
		// prints.
		Time.Wait(1);
	}
}
