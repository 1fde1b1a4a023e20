using UnityEngine;

public class LevelManager : MonoBehaviour
{
	/// <summary>
	/// The score of the level played. Share reports it.
	/// </summary>
	public static int Score;
}
