/*
 * The start: does Unity's part for a scene holding a SteamManager and the component. Steam is
 * started first, since the component reads Steam's app ID in OnEnable; then a few frames are
 * played, enough for the stats to be requested, received and dumped.
 */
using UnityEngine;

new GameObject("SteamManager").AddComponent<SteamManager>();
new GameObject("CW3SteamAchievements").AddComponent<CW3SteamAchievements>();
GameObject.PlayFrames(3);
