/*
 * Starts Steam for the game and hands Steam's results on. It must be created before
 * CW3SteamAchievements, which asks Instance whether Steam is running, and its Update runs Steam's
 * callbacks so that the results reach the handlers the component registers.
 */
using UnityEngine;
using Steamworks;

public class SteamManager : MonoBehaviour {
	static SteamManager _instance;
	public static SteamManager Instance { get {
			return _instance;
		} }

	private bool _initialized;
	public bool Initialized { get {
			return _initialized;
		} }

	void Awake() {
		_instance = this;
		_initialized = SteamAPI.Init();
		if (!_initialized) {
			Debug.Log("SteamManager: SteamAPI.Init() failed, Steam could not be started");
		}
	}

	void Update() {
		if (_initialized) {
			SteamAPI.RunCallbacks();
		}
	}
}
