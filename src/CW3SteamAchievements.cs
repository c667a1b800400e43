/*
 * Keeps the game's achievements and stat counters in step with Steam through one MonoBehaviour,
 * reached through the static instance. Game code can flag unlocks and change counters at any time.
 * FixedUpdate keeps requesting the current values until a request is accepted. Once
 * OnUserStatsReceived has loaded them, it sends flagged unlocks and dirty counters and then calls
 * StoreStats. stats and statsToApply hold the same SteamStat objects keyed by name, and the dirty
 * flag marks values still to be sent. Results come back through callbacks registered in OnEnable,
 * and a store rejected for invalid parameters triggers a full reload.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Steamworks;

public class CW3SteamAchievements : MonoBehaviour {
	#region Achievement ENUM
	/// <summary>
	/// Each member's name, taken through ToString, is the API name passed to SteamUserStats for
	/// that achievement, so renaming a member changes which achievement it targets. Values run from
	/// 0 to 138, and each has exactly one entry in the achievements array below.
	/// </summary>
	public enum Achievement : int{
		ACH_0,
		ACH_1,
		ACH_2,
		ACH_3,
		ACH_4,
		ACH_5,
		ACH_6,
		ACH_7,
		ACH_8,
		ACH_9,
		ACH_10,
		ACH_11,
		ACH_12,
		ACH_13,
		ACH_14,
		ACH_15,
		ACH_16,
		ACH_17,
		ACH_18,
		ACH_19,
		ACH_20,
		ACH_21,
		ACH_22,
		ACH_23,
		ACH_24,
		ACH_25,
		ACH_26,
		ACH_27,
		ACH_28,
		ACH_29,
		ACH_30,
		ACH_31,
		ACH_32,
		ACH_33,
		ACH_34,
		ACH_35,
		ACH_36,
		ACH_37,
		ACH_38,
		ACH_39,
		ACH_40,
		ACH_41,
		ACH_42,
		ACH_43,
		ACH_44,
		ACH_45,
		ACH_46,
		ACH_47,
		ACH_48,
		ACH_49,
		ACH_50,
		ACH_51,
		ACH_52,
		ACH_53,
		ACH_54,
		ACH_55,
		ACH_56,
		ACH_57,
		ACH_58,
		ACH_59,
		ACH_60,
		ACH_61,
		ACH_62,
		ACH_63,
		ACH_64,
		ACH_65,
		ACH_66,
		ACH_67,
		ACH_68,
		ACH_69,
		ACH_70,
		ACH_71,
		ACH_72,
		ACH_73,
		ACH_74,
		ACH_75,
		ACH_76,
		ACH_77,
		ACH_78,
		ACH_79,
		ACH_80,
		ACH_81,
		ACH_82,
		ACH_83,
		ACH_84,
		ACH_85,
		ACH_86,
		ACH_87,
		ACH_88,
		ACH_89,
		ACH_90,
		ACH_91,
		ACH_92,
		ACH_93,
		ACH_94,
		ACH_95,
		ACH_96,
		ACH_97,
		ACH_98,
		ACH_99,
		ACH_100,
		ACH_101,
		ACH_102,
		ACH_103,
		ACH_104,
		ACH_105,
		ACH_106,
		ACH_107,
		ACH_108,
		ACH_109,
		ACH_110,
		ACH_111,
		ACH_112,
		ACH_113,
		ACH_114,
		ACH_115,
		ACH_116,
		ACH_117,
		ACH_118,
		ACH_119,
		ACH_120,
		ACH_121,
		ACH_122,
		ACH_123,
		ACH_124,
		ACH_125,
		ACH_126,
		ACH_127,
		ACH_128,
		ACH_129,
		ACH_130,
		ACH_131,
		ACH_132,
		ACH_133,
		ACH_134,
		ACH_135,
		ACH_136,
		ACH_137,
		ACH_138,
	};
	#endregion

	#region SteamAchievement class
	/// <summary>
	/// Local mirror of one achievement. achieved, name and description are overwritten from Steam
	/// when stats are received, so they hold empty or false defaults until then.
	/// </summary>
	private class SteamAchievement {
		public Achievement achievementID;
		public string name;
		public string description;
		/// <summary>
		/// Set to true by UnlockAchievementAtSteam before Steam confirms anything, and replaced by
		/// Steam's own value on every stats reload.
		/// </summary>
		public bool achieved;
		public int icon;
		
		public SteamAchievement(Achievement achievement, string name , string desc, bool achieved, int icon) {
			this.achievementID = achievement;
			this.name = name;
			this.description = desc;
			this.achieved = achieved;
			this.icon = icon;
		}
	} 

    /// <summary>
    /// One integer stat. val holds the current or pending value, and dirty marks a value that
    /// StoreStatsIfNecessary still has to send.
    /// </summary>
    public class SteamStat {
        public string name;
        public int val;
        /// <summary>
        /// Left false by the constructor; set by SetStat and AddToStat, and cleared only when the
        /// value is pushed or dropped by Reset.
        /// </summary>
        public bool dirty;
        /// <summary>
        /// Set by SetStat, so a value queued before stats are received replaces Steam's value
        /// instead of being added to it.
        /// </summary>
        public bool replaced;
        public SteamStat(string name, int val) {
            this.name = name;
            this.val = val;
        }
    }
	#endregion

	/// <summary>
	/// Pending unlock requests, filled with false for every enum value in Awake. Because of that,
	/// the lookup in FixedUpdate always finds a key. An entry stays true after its unlock is sent,
	/// until Reset, but the achieved check keeps it from being sent twice.
	/// </summary>
	Dictionary<Achievement, bool>	unlockFlags = new Dictionary<Achievement, bool>();
	
	// Our GameID
	private CGameID			gameID;
	
	// Did we get the stats from Steam?
	private bool			requestedStats;
	/// <summary>
	/// Set only by a successful, matching OnUserStatsReceived and cleared by Reset. Unlocks,
	/// progress, rich presence and stores all wait on it.
	/// </summary>
	private bool			statsLoaded;
	/// <summary>
	/// Raised by any change that needs StoreStats. It stays raised after a failed StoreStats call,
	/// so the store is retried on the next FixedUpdate.
	/// </summary>
	private bool            shouldStoreStats = false;

	// Our result handlers
	private Callback<UserStatsReceived_t>		userStatsReceived;
	private Callback<UserStatsStored_t>		userStatsStored;
	private Callback<UserAchievementStored_t>	achievementStored;

	// Our actual achievements
	private SteamAchievement[] achievements = {
		new SteamAchievement(Achievement.ACH_0, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_1, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_2, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_3, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_4, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_5, 	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_6,	    String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_7,	    String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_8,	    String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_9,	    String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_10,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_11,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_12,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_13,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_14,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_15,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_16,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_17,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_18,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_19,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_20,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_21,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_22,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_23,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_24,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_25,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_26,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_27,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_28,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_29,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_30,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_31,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_32,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_33,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_34,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_35,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_36,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_37,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_38,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_39,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_40,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_41,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_42,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_43,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_44,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_45,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_46,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_47,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_48,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_49,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_50,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_51,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_52,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_53,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_54,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_55,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_56,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_57,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_58,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_59,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_60,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_61,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_62,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_63,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_64,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_65,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_66,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_67,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_68,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_69,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_70,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_71,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_72,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_73,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_74,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_75,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_76,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_77,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_78,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_79,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_80,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_81,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_82,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_83,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_84,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_85,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_86,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_87,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_88,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_89,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_90,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_91,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_92,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_93,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_94,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_95,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_96,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_97,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_98,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_99,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_100,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_101,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_102,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_103,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_104,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_105,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_106,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_107,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_108,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_109,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_110,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_111,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_112,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_113,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_114,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_115,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_116,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_117,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_118,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_119,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_120,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_121,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_122,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_123,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_124,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_125,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_126,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_127,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_128,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_129,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_130,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_131,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_132,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_133,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_134,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_135,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_136,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_137,	String.Empty,"", false, 0),
		new SteamAchievement(Achievement.ACH_138,	String.Empty,"", false, 0),
	};

    // Stat list
    Dictionary<string, SteamStat> statsToApply = new Dictionary<string, SteamStat>();
    /// <summary>
    /// Keys equal each SteamStat's name, and those names go straight to SteamUserStats.GetStat and
    /// SetStat. The 0 seeds are replaced by Steam's values once stats are received.
    /// </summary>
    Dictionary<string, SteamStat> stats = new Dictionary<string, SteamStat>()
	{
		{"STAT_AOO",new SteamStat("STAT_AOO",0)},

		{"STAT_INHIBITORS",new SteamStat("STAT_INHIBITORS",0)},
		{"STAT_COMPLETEDDMD", new SteamStat("STAT_COMPLETEDDMD",0)},
		{"STAT_MISSIONSCOMPLETE",new SteamStat("STAT_MISSIONSCOMPLETE", 0)},

		{"STAT_BUILTCOLLECTORS", new SteamStat("STAT_BUILTCOLLECTORS", 0)},
		{"STAT_BUILTRELAYS",new SteamStat("STAT_BUILTRELAYS", 0)},
		{"STAT_BUILTREACTORS",new SteamStat("STAT_BUILTREACTORS", 0)},
		{"STAT_BUILTSHIELDS",new SteamStat("STAT_BUILTSHIELDS", 0)},

		{"STAT_BUILTOREMINES",new SteamStat("STAT_BUILTOREMINES",0)},
		{"STAT_BUILTSIPHONS", new SteamStat("STAT_BUILTSIPHONS",0)},

		{"STAT_BUILTTERPS",new SteamStat("STAT_BUILTTERPS",0)},
		{"STAT_BUILTGUPPIES", new SteamStat("STAT_BUILTGUPPIES",0)},

		{"STAT_BUILTPULSECANNONS",new SteamStat("STAT_BUILTPULSECANNONS",0)},
		{"STAT_BUILTMORTARS", new SteamStat("STAT_BUILTMORTARS",0)},
		{"STAT_BUILTSTRAFERS",new SteamStat("STAT_BUILTSTRAFERS",0)},
		{"STAT_BUILTBOMBERS",new SteamStat("STAT_BUILTBOMBERS",0)},
		{"STAT_BUILTNULLIFIERS",new SteamStat("STAT_BUILTNULLIFIERS",0)},
		{"STAT_BUILTSPRAYERS", new SteamStat("STAT_BUILTSPRAYERS",0)},
		{"STAT_BUILTBEAMS",new SteamStat("STAT_BUILTBEAMS",0)},
		{"STAT_BUILTSNIPERS", new SteamStat("STAT_BUILTSNIPERS",0)},
        {"STAT_BUILTFORGES", new SteamStat("STAT_BUILTFORGES", 0)},

        {"STAT_BUILTBERTHAS", new SteamStat("STAT_BUILTBERTHAS", 0)},
        {"STAT_BUILTTHORS", new SteamStat("STAT_BUILTTHORS", 0)},

        {"STAT_KILLEDEMITTERS", new SteamStat("STAT_KILLEDEMITTERS", 0)},
		{"STAT_KILLEDSPORETOWERS", new SteamStat("STAT_KILLEDSPORETOWERS", 0)},
		{"STAT_KILLEDRUNNERS", new SteamStat("STAT_KILLEDRUNNERS", 0)},
		{"STAT_KILLEDRUNNERNESTS", new SteamStat("STAT_KILLEDRUNNERNESTS", 0)},
		{"STAT_KILLEDAIREXCLUSIONTOWERS", new SteamStat("STAT_KILLEDAIREXCLUSIONTOWERS", 0)},
		{"STAT_KILLEDINHIBITORS", new SteamStat("STAT_KILLEDINHIBITORS", 0)},
	};


	/// <summary>
	/// Assigned in OnEnable by the first enabled component, so instance is null until then.
	/// </summary>
	static CW3SteamAchievements _instance;
	public static CW3SteamAchievements instance { get {
			return _instance;
		} }

	// Generic function to indicate an achievement has been achieved
    /// <summary>
    /// Flags an achievement to be unlocked at steam
    /// </summary>
	public void UnlockAchievement(Achievement a) {
        // Only records the request; the unlock is sent from FixedUpdate once stats have loaded. A
        // request made earlier is therefore kept and sent later, and calling this twice has the
        // same effect as calling it once.
        unlockFlags[a] = true;
	}
    
    /// <summary>
    /// Sets a value for the supplied stat.  Do not use for incremental counters.
    /// For incremental counters, use AddToStat()
    /// </summary>
    public void SetStat(string stat, int amt) {
        // statsToApply is filled in Awake, so names that are not among the keys of stats are only
        // logged and ignored.
        if (statsToApply.ContainsKey(stat)) {
            // Overwrites rather than adds. For example, after SetStat("STAT_AOO", 7) the next
            // store sends 7 whatever the value was before.
            statsToApply[stat].val = amt;
            statsToApply[stat].dirty = true;
            statsToApply[stat].replaced = true;
            shouldStoreStats = true;
        }
        else {
            Debug.Log("SetStat: " + stat + " does not exist");
        }
    }
    
    /// <summary>
    /// Adds an amount to the current value of a stat
    /// </summary>
    /// <returns>The new value after applying amt</returns>
    public int AddToStat(string stat, int amt=1) {
        // Unknown names log and return 0 without touching any state.
        if (stats.ContainsKey(stat)) {
            // Example: STAT_BUILTRELAYS loaded as 5 and not dirty gives 5+1 = 6. A second call
            // before the store sees dirty and gives 7.
            int nval=amt;
            if (statsToApply[stat].dirty) {
                nval = statsToApply[stat].val + amt;
            }
            else {
                nval = stats[stat].val+amt;
            }
            // The new total is only queued here; it reaches Steam on the next FixedUpdate after
            // stats have loaded.
            statsToApply[stat].val = nval;
            statsToApply[stat].dirty = true;
            shouldStoreStats = true;
            return nval;
        }
        else {
            Debug.Log("SetStat: " + stat + " does not exist");
        }
        return 0;
    }

    /// <summary>
    /// Returns the live SteamStat object shared with statsToApply, so its val already shows changes
    /// queued by SetStat or AddToStat. Unknown names give null, which callers must check.
    /// </summary>
    public SteamStat GetStat(string stat) {
        if (stats.ContainsKey(stat)) {
            return stats[stat];
        }
        else {
            Debug.Log("GetStat: " + stat + " does not exist");
        }
        return null;
    }

    /// <summary>
    /// Ignored until stats have loaded. The enum name serves as the API name, and raising
    /// shouldStoreStats makes the next FixedUpdate call StoreStats.
    /// </summary>
    public void SetAchievementProgress(Achievement a, UInt32 current, UInt32 max) {
        if (statsLoaded) {
            SteamUserStats.IndicateAchievementProgress(a.ToString(), current, max);
            shouldStoreStats = true;
        }
    }

    /// <summary>
    /// Like progress, this is dropped silently while statsLoaded is false.
    /// </summary>
    public void SetRichPresence(string key, string value) {
        if (statsLoaded) {
            SteamFriends.SetRichPresence(key, value);
        }
    }

    /// <summary>
    /// Runs before OnEnable, so a second component sees the first one's _instance and destroys its
    /// own GameObject before building any tables.
    /// </summary>
    void Awake() {
		// Only one instance at a time!
		if (_instance != null) {
			Destroy(gameObject);
			return;
		}
        
        // Fills unlockFlags with every enum value so that FixedUpdate's lookup never misses.
        foreach (Achievement a in Enum.GetValues(typeof(Achievement))) {
            unlockFlags[a] = false;
        }
        // Stores the same SteamStat objects, not copies, so a val or dirty change made through
        // either dictionary shows in both.
        foreach (KeyValuePair<string, SteamStat> kvp in stats) {
            statsToApply[kvp.Value.name] = kvp.Value;
        }
    }

	void OnEnable ()
	{
		// Keeps the first enabled component as the singleton; a later one does not replace it.
		if (_instance == null) {
            _instance = this;
		}
		// Steam reports callbacks with a game ID, and every handler below compares it with this
		// value so it ignores other games.
		gameID = new CGameID (SteamUtils.GetAppID ());

		// Registers the three result handlers, which run when Steam dispatches callbacks. They are
		// kept in fields, since Steam drops a handler whose Callback is garbage collected, and made
		// once, so enabling the component again does not register them twice.
		if (userStatsReceived == null) {
			userStatsReceived = new Callback<UserStatsReceived_t> (OnUserStatsReceived);
			userStatsStored = new Callback<UserStatsStored_t>(OnUserStatsStored);
			achievementStored = new Callback<UserAchievementStored_t>(OnAchievementStored);
		}
	}

    /// <summary>
    /// Order matters: stats are requested, then flagged unlocks are sent, then
    /// StoreStatsIfNecessary runs. Unlocks raised in this step are therefore stored in the same
    /// step.
    /// </summary>
    void FixedUpdate() {
        if (!requestedStats) {
            // Stays false while Steam is not initialized or the request is refused, so the request
            // is retried every fixed step until it is accepted.
            requestedStats = RequestStats();
        }
        if (statsLoaded) {
            foreach (SteamAchievement achievement in achievements) {
                // An achievement already achieved, whether from Steam or from an earlier send, is
                // skipped even though its flag is still true.
                if (!achievement.achieved && unlockFlags[achievement.achievementID]) {
                    UnlockAchievementAtSteam(achievement);
                }
            }
            StoreStatsIfNecessary();
        }
        
    }
	/// <summary>
	/// Returns false without calling Steam while SteamManager.Instance reports Initialized as
	/// false. Otherwise it returns whether RequestCurrentStats accepted the request; the values
	/// themselves arrive later in OnUserStatsReceived.
	/// </summary>
	private bool RequestStats() {
		// Is Steam Loaded? if no, can't get stats, done
		if (!SteamManager.Instance.Initialized) {
			return false;
		}

       
		// If yes, request our stats
		return SteamUserStats.RequestCurrentStats ();
	}


	/// <summary>
	/// Marks the local copy as achieved first, so FixedUpdate stops selecting this entry. It then
	/// sets the achievement by its enum name and raises shouldStoreStats so the unlock is stored.
	/// </summary>
	void UnlockAchievementAtSteam(SteamAchievement achievement) {
		
		Debug.Log("UnlockAchievementAtSteam: " + achievement.achievementID.ToString());
		
		achievement.achieved = true;
		achievement.icon = 0;

        SteamUserStats.SetAchievement(achievement.achievementID.ToString());

        shouldStoreStats = true;
	}

    /// <summary>
    /// For each dirty entry, copies val into stats, hands it to SteamUserStats.SetStat and clears
    /// dirty, then calls StoreStats once for all of them. If StoreStats returns false, only the
    /// store is retried later, because the values were already set.
    /// </summary>
    void StoreStatsIfNecessary() {
        if (shouldStoreStats) {
            foreach (KeyValuePair<string, SteamStat> kvp in statsToApply) {
                if (kvp.Value.dirty == true) {
                    stats[kvp.Value.name].val = kvp.Value.val;
                    SteamUserStats.SetStat(kvp.Value.name, kvp.Value.val);
                    statsToApply[kvp.Value.name].dirty = false;
                }
            }
            bool ret = SteamUserStats.StoreStats();
            shouldStoreStats = !ret;    // no need to store if this was a success!
        }
    }

	/// <summary>
	/// Handles both real responses and the synthetic one built in OnUserStatsStored. Only a
	/// matching game ID with an OK result loads anything.
	/// </summary>
	void OnUserStatsReceived(UserStatsReceived_t pCallback) {
		if ((ulong)gameID == pCallback.m_nGameID) {
			if (pCallback.m_eResult == EResult.k_EResultOK) {
                // True only for the reload after a rejected store.
                bool reloading = statsLoaded;
                // Set before the loops, so FixedUpdate may begin sending unlocks and stores from
                // its next step onward.
                statsLoaded = true;
                foreach (SteamAchievement achievement in achievements) {
                    // Overwrites the local achieved flag with Steam's value for each enum name,
                    // and fills the display name and description from the "name" and "desc"
                    // attributes.
                    SteamUserStats.GetAchievement(achievement.achievementID.ToString(), out achievement.achieved);

                    achievement.name = SteamUserStats.GetAchievementDisplayAttribute(achievement.achievementID.ToString(), "name");
                    achievement.description = SteamUserStats.GetAchievementDisplayAttribute(achievement.achievementID.ToString(), "desc");
		        }
                foreach (KeyValuePair<string, SteamStat> kvp in stats) {
                    // Writes Steam's value into each shared SteamStat, which is also the object
                    // statsToApply holds. A change still queued is kept: on a reload, or after
                    // SetStat, as it is; adds made on the 0 seed before the first answer, on top
                    // of Steam's value.
                    int pending = kvp.Value.val;
                    SteamUserStats.GetStat(kvp.Value.name, out kvp.Value.val);
                    if (kvp.Value.dirty) {
                        kvp.Value.val = reloading || kvp.Value.replaced ? pending : kvp.Value.val + pending;
                    }
                }
                // dumps out data at startup after loading from Steam
                DumpAchievementsAndStats();
			} else {
				// On failure statsLoaded stays false. requestedStats is already true, so
				// FixedUpdate does not request again.
				Debug.Log("RequestStats - failed, " + pCallback.m_eResult);
			}
		}
	}

    /// <summary>
    /// Builds one log string with CRLF line endings: each achievement's enum name, display name and
    /// achieved flag, then each stat key with its value. Display names stay empty if called before
    /// stats are received.
    /// </summary>
    public void DumpAchievementsAndStats() {
        string dump = "--ACHIEVEMENTS-----------------------------------------------------------------\r\n";
        if (achievements!=null) {
            foreach (SteamAchievement achievement in achievements) {
                dump+="["+achievement.achievementID.ToString() + "] [" + achievement.name + "] = " + achievement.achieved + "\r\n";
            }
        }
        dump+="-------------------------------------------------------------------------------\r\n";
        dump+="--STATS------------------------------------------------------------------------\r\n";
        if (stats != null) {
            foreach (KeyValuePair<string, SteamStat> kvp in stats) {
                dump += "[" + kvp.Key + "] = " + kvp.Value.val.ToString() + "\r\n";
            }
        }
        dump+="-------------------------------------------------------------------------------\r\n";
        Debug.Log(dump);
	}

	/// <summary>
	/// An OK result needs no action. Results other than OK and invalid parameter are only logged.
	/// </summary>
	void OnUserStatsStored(UserStatsStored_t pCallback) {
		if ((ulong)gameID == pCallback.m_nGameID) {
			if (pCallback.m_eResult == EResult.k_EResultOK) {
			} 
            else if (pCallback.m_eResult == EResult.k_EResultInvalidParam) {
                // One or more stats we set broke a constraint. They've been reverted,
                // and we should re-iterate the values now to keep in sync.
                // Fake up a callback here so that we re-load the values.
                UserStatsReceived_t callback = new UserStatsReceived_t();
                // These two fields are the ones OnUserStatsReceived checks, so the synthetic
                // callback passes both tests and reloads every value.
                callback.m_eResult = EResult.k_EResultOK;
                callback.m_nGameID = (ulong)gameID;
                OnUserStatsReceived(callback);
            }
            else {
				Debug.Log("StoreStats - failed, " + pCallback.m_eResult);
			}
		}
	}
    /// <summary>
    /// Steam reports both unlocks and progress updates through this callback. m_nMaxProgress is 0
    /// only for an unlock, which is how the two cases are told apart here.
    /// </summary>
    void OnAchievementStored(UserAchievementStored_t pCallback) {
        //  We may get callbacks for other games' stats arriving, ignore them
        if ((ulong)gameID == pCallback.m_nGameID) {
            if (0 == pCallback.m_nMaxProgress) {
                Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' unlocked!");
            }
            else {
                Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
            }
        }
    }

    // for testing only
    public void Reset() {
        // Wipes Steam's stats and achievements, since true is passed for achievements too, and
        // then reloads.
        Debug.Log("*********** RESET ALL STATS AND ACHIEVEMENTS!!!! ***************************");
        SteamUserStats.ResetAllStats(true);
        // Drops the unlocks and stat changes queued before the reset, so the reload does not
        // send them again.
        foreach (Achievement a in Enum.GetValues(typeof(Achievement))) {
            unlockFlags[a] = false;
        }
        foreach (SteamStat stat in stats.Values) {
            stat.dirty = false;
        }
        // Clearing this pauses unlock sending and stat storing in FixedUpdate until the reload
        // callback sets it again and refreshes the local achieved flags.
        statsLoaded = false;
        SteamUserStats.RequestCurrentStats();
    }
}
