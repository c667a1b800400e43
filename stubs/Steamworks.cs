/*
 * Stand-in for Steam: the Steam client and its user-stats service, which can't run here. It is
 * written from the project's calls and does their work for one user of one game, whose data lives
 * in a plain text file named by the environment variable STEAM_USER_FILE. Each line holds fields
 * separated by tabs:
 *   appid	<the game's app ID>
 *   achievement	<API name>	<1 if achieved, else 0>	<display name>	<description>
 *   stat	<API name>	<value>	[<maximum>]
 * The file stands for Steam's servers: RequestCurrentStats reads it and StoreStats writes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks {
	public enum EResult {
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultInvalidParam = 8,
	}

	public struct AppId_t {
		public uint m_AppId;
	}

	public struct CGameID {
		ulong m_GameID;

		public CGameID(AppId_t appId) {
			m_GameID = appId.m_AppId;
		}

		public static explicit operator ulong(CGameID gameID) {
			return gameID.m_GameID;
		}
	}

	public struct UserStatsReceived_t {
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserStatsStored_t {
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserAchievementStored_t {
		public ulong m_nGameID;
		public string m_rgchAchievementName;
		public uint m_nCurProgress;
		public uint m_nMaxProgress;
	}

	/// <summary>
	/// Registers a handler for Steam's results of type T. As with Steam, the handler runs only while
	/// this object is still referenced: once it is garbage collected, its results are dropped.
	/// </summary>
	public class Callback<T> {
		Action<T> handler;

		public Callback(Action<T> handler) {
			this.handler = handler;
			WeakReference<Callback<T>> self = new WeakReference<Callback<T>>(this);
			SteamAPI.handlers.Add(result => {
				Callback<T> callback;
				if (result is T && self.TryGetTarget(out callback)) {
					callback.handler((T)result);
				}
			});
		}
	}

	public static class SteamAPI {
		internal static List<Action<object>> handlers = new List<Action<object>>();
		static Queue<object> results = new Queue<object>();
		internal static bool initialized;
		internal static uint appId;

		/// <summary>
		/// Starts a fresh session for the user whose file STEAM_USER_FILE names. Returns false, as
		/// Steam does when its client is not running, when the variable is unset or the file
		/// can't be read.
		/// </summary>
		public static bool Init() {
			handlers.Clear();
			results.Clear();
			initialized = SteamUserStats.Load();
			return initialized;
		}

		public static void RunCallbacks() {
			while (results.Count > 0) {
				object result = results.Dequeue();
				foreach (Action<object> handler in handlers.ToArray()) {
					handler(result);
				}
			}
		}

		internal static void Queue(object result) {
			results.Enqueue(result);
		}
	}

	public static class SteamUtils {
		public static AppId_t GetAppID() {
			return new AppId_t { m_AppId = SteamAPI.initialized ? SteamAPI.appId : 0 };
		}
	}

	public static class SteamUserStats {
		class Achievement {
			public bool achieved, stored;
			public string name = "", desc = "";
		}

		class Stat {
			public int val, stored;
			public int? max;
		}

		static Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();
		static Dictionary<string, Stat> stats = new Dictionary<string, Stat>();

		static string FilePath {
			get { return Environment.GetEnvironmentVariable("STEAM_USER_FILE"); }
		}

		/// <summary>
		/// Reads the user's file into the values and the stored values. False when it can't be read.
		/// </summary>
		internal static bool Load() {
			string[] lines;
			try {
				lines = File.ReadAllLines(FilePath);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) {
				return false;
			}
			achievements.Clear();
			stats.Clear();
			foreach (string line in lines) {
				string[] f = line.Split('\t');
				if (f[0] == "appid") {
					SteamAPI.appId = uint.Parse(f[1]);
				}
				else if (f[0] == "achievement") {
					bool achieved = f[2] == "1";
					achievements[f[1]] = new Achievement { achieved = achieved, stored = achieved, name = f[3], desc = f[4] };
				}
				else if (f[0] == "stat") {
					int val = int.Parse(f[2]);
					stats[f[1]] = new Stat { val = val, stored = val, max = f.Length > 3 ? int.Parse(f[3]) : null };
				}
			}
			return true;
		}

		static bool Save() {
			List<string> lines = new List<string> { "appid\t" + SteamAPI.appId };
			foreach (KeyValuePair<string, Achievement> a in achievements) {
				lines.Add(string.Join("\t", "achievement", a.Key, a.Value.achieved ? "1" : "0", a.Value.name, a.Value.desc));
			}
			foreach (KeyValuePair<string, Stat> s in stats) {
				lines.Add(string.Join("\t", "stat", s.Key, s.Value.val) + (s.Value.max.HasValue ? "\t" + s.Value.max : ""));
			}
			try {
				File.WriteAllLines(FilePath, lines);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return false;
			}
		}

		static Achievement AchievementNamed(string name) {
			if (!achievements.ContainsKey(name)) {
				achievements[name] = new Achievement();
			}
			return achievements[name];
		}

		static Stat StatNamed(string name) {
			if (!stats.ContainsKey(name)) {
				stats[name] = new Stat();
			}
			return stats[name];
		}

		/// <summary>
		/// Reads the user's values from the file; the answer, a UserStatsReceived_t, comes later.
		/// </summary>
		public static bool RequestCurrentStats() {
			if (!SteamAPI.initialized) {
				return false;
			}
			EResult result = Load() ? EResult.k_EResultOK : EResult.k_EResultFail;
			SteamAPI.Queue(new UserStatsReceived_t { m_nGameID = SteamAPI.appId, m_eResult = result });
			return true;
		}

		public static bool GetAchievement(string name, out bool achieved) {
			achieved = achievements.ContainsKey(name) && achievements[name].achieved;
			return SteamAPI.initialized;
		}

		public static string GetAchievementDisplayAttribute(string name, string key) {
			if (!achievements.ContainsKey(name)) {
				return "";
			}
			return key == "name" ? achievements[name].name : key == "desc" ? achievements[name].desc : "";
		}

		public static bool GetStat(string name, out int data) {
			data = stats.ContainsKey(name) ? stats[name].val : 0;
			return SteamAPI.initialized;
		}

		public static bool SetStat(string name, int data) {
			StatNamed(name).val = data;
			return SteamAPI.initialized;
		}

		public static bool SetAchievement(string name) {
			AchievementNamed(name).achieved = true;
			return SteamAPI.initialized;
		}

		/// <summary>
		/// Has Steam show the progress; the answer is a UserAchievementStored_t carrying it.
		/// </summary>
		public static bool IndicateAchievementProgress(string name, uint current, uint max) {
			if (!SteamAPI.initialized) {
				return false;
			}
			SteamAPI.Queue(new UserAchievementStored_t { m_nGameID = SteamAPI.appId, m_rgchAchievementName = name, m_nCurProgress = current, m_nMaxProgress = max });
			return true;
		}

		/// <summary>
		/// Commits the values set since the last store to the file. A stat above its maximum is put
		/// back to its stored value and the store reports k_EResultInvalidParam; a file that can't
		/// be written reports k_EResultFail. Each achievement newly unlocked gets its own
		/// UserAchievementStored_t.
		/// </summary>
		public static bool StoreStats() {
			if (!SteamAPI.initialized) {
				return false;
			}
			EResult result = EResult.k_EResultOK;
			foreach (Stat s in stats.Values.Where(s => s.val > s.max)) {
				s.val = s.stored;
				result = EResult.k_EResultInvalidParam;
			}
			if (!Save()) {
				SteamAPI.Queue(new UserStatsStored_t { m_nGameID = SteamAPI.appId, m_eResult = EResult.k_EResultFail });
				return true;
			}
			foreach (Stat s in stats.Values) {
				s.stored = s.val;
			}
			SteamAPI.Queue(new UserStatsStored_t { m_nGameID = SteamAPI.appId, m_eResult = result });
			foreach (KeyValuePair<string, Achievement> a in achievements.Where(a => a.Value.achieved && !a.Value.stored)) {
				a.Value.stored = true;
				SteamAPI.Queue(new UserAchievementStored_t { m_nGameID = SteamAPI.appId, m_rgchAchievementName = a.Key });
			}
			return true;
		}

		/// <summary>
		/// Sets every stat to 0 and, when asked, every achievement to not achieved, and writes the file.
		/// </summary>
		public static bool ResetAllStats(bool achievementsToo) {
			if (!SteamAPI.initialized) {
				return false;
			}
			foreach (Stat s in stats.Values) {
				s.val = s.stored = 0;
			}
			if (achievementsToo) {
				foreach (Achievement a in achievements.Values) {
					a.achieved = a.stored = false;
				}
			}
			return Save();
		}
	}

	public static class SteamFriends {
		/// <summary>
		/// Prints the pair, so a run shows what friends would see.
		/// </summary>
		public static bool SetRichPresence(string key, string value) {
			Console.WriteLine("Steam rich presence: " + key + " = " + value);
			return true;
		}
	}
}
