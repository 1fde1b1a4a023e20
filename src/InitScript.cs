using UnityEngine;

/// <summary>
/// The player's lives. CapOfLife and the lives to start with are set on the scene object.
/// </summary>
public class InitScript : MonoBehaviour
{
	public static InitScript Instance = null;
	public int CapOfLife = 5;
	public int Lives = 5;

	void Awake()
	{
		Instance = this;
	}

	public int GetLife()
	{
		return Lives;
	}

	/// <summary>
	/// Adds count lives, no further than CapOfLife.
	/// </summary>
	public void AddLife(int count)
	{
		Lives += count;
		if (Lives > CapOfLife)
		{
			Lives = CapOfLife;
		}
	}
}
