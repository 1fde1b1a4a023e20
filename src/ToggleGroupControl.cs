using UnityEngine;
using UnityEngine.UI;

public class ToggleGroupControl : MonoBehaviour
{
	public static ToggleGroupControl Instance = null;

	void Awake()
	{
		Instance = this;
	}

	/// <summary>
	/// Joins the request list to FBAppRequest.Instance.selectedFriend. Each panel under Container is
	/// named by its request id: ticking its Toggle selects that request, unticking drops it. The
	/// CheckAll Toggle ticks or unticks every panel.
	/// </summary>
	public void SetToggleGroupControl()
	{
		Transform container = FBAppRequest.Instance.ListObj.Find("Container");
		for (int i = 0; i < container.childCount; i++)
		{
			string reqId = container.GetChild(i).gameObject.name;
			container.GetChild(i).GetComponent<Toggle>().onValueChanged.AddListener((bool isOn) =>
				{
					if (isOn)
					{
						FBAppRequest.Instance.selectedFriend.Add(reqId);
					}
					else
					{
						FBAppRequest.Instance.selectedFriend.Remove(reqId);
					}
				}
			);
		}

		// CheckAll stays from one list to the next, so its listener is set anew.
		Toggle checkAll = FBAppRequest.Instance.NoData.transform.parent.Find("CheckAll").GetComponent<Toggle>();
		checkAll.onValueChanged.RemoveAllListeners();
		checkAll.onValueChanged.AddListener((bool isOn) =>
			{
				for (int i = 0; i < container.childCount; i++)
				{
					container.GetChild(i).GetComponent<Toggle>().isOn = isOn;
				}
			}
		);
	}
}
