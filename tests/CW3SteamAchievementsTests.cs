/*
 * One test for each thing the component offers, then the branches and error paths they rest on. Each test
 * starts the program as the host does: the engine stand-in creates SteamManager, then the
 * component, and plays frames; the Steam stand-in answers from a data file written here.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class CW3SteamAchievementsTests : IDisposable {
	string folder = Directory.CreateTempSubdirectory().FullName;
	string file;
	StringWriter log = new StringWriter();
	TextWriter console = Console.Out;
	GameObject manager, host;

	public CW3SteamAchievementsTests() {
		file = Path.Combine(folder, "user.txt");
		// ACH_0 starts achieved and ACH_1 does not. STAT_AOO has no maximum; STAT_BUILTRELAYS has
		// a maximum of 10, which RejectedStoreReloadsTheStoredValue exceeds.
		File.WriteAllLines(file, new[] {
			"appid\t7",
			"achievement\tACH_0\t1\tFirst\tFirst desc",
			"achievement\tACH_1\t0\tSecond\tSecond desc",
			"stat\tSTAT_AOO\t5",
			"stat\tSTAT_BUILTRELAYS\t2\t10",
		});
		// Set before Start, because SteamAPI.Init reads this file during SteamManager's Awake.
		Environment.SetEnvironmentVariable("STEAM_USER_FILE", file);
		Console.SetOut(log);
		// Without this, an instance left by an earlier test's component would carry over into this
		// one.
		typeof(CW3SteamAchievements).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
	}

	public void Dispose() {
		UnityEngine.Object.Destroy(manager);
		UnityEngine.Object.Destroy(host);
		Console.SetOut(console);
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// Scene order is creation order, so SteamManager's Update, which runs the callbacks, comes
	/// before the component's Update in each frame.
	/// </summary>
	CW3SteamAchievements Start(int frames) {
		manager = new GameObject("SteamManager");
		manager.AddComponent<SteamManager>();
		host = new GameObject("CW3SteamAchievements");
		CW3SteamAchievements component = host.AddComponent<CW3SteamAchievements>();
		GameObject.PlayFrames(frames);
		return component;
	}

	string[] Stored() {
		return File.ReadAllLines(file);
	}

	[Fact]
	public void StartKeepsTheFirstInstance() {
		CW3SteamAchievements first = Start(0);
		GameObject second = new GameObject("second");
		second.AddComponent<CW3SteamAchievements>();
		GameObject.PlayFrames(2);
		Assert.Same(first, CW3SteamAchievements.instance);
		// The implicit bool operator tests false once an object is destroyed, so this checks that
		// the second host was destroyed.
		Assert.False(second);
	}

	[Fact]
	public void LoadsStatsFromSteam() {
		CW3SteamAchievements component = Start(0);
		Assert.Equal(0, component.GetStat("STAT_AOO").val);
		GameObject.PlayFrames(1);
		Assert.Equal(5, component.GetStat("STAT_AOO").val);
		Assert.Contains("[ACH_0] [First] = True", log.ToString());
	}

	[Fact]
	public void UnlockAchievementIsSentOnceAfterLoad() {
		CW3SteamAchievements component = Start(0);
		// As Unity does when the component is enabled again.
		typeof(CW3SteamAchievements).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, null);
		component.UnlockAchievement(CW3SteamAchievements.Achievement.ACH_1);
		GameObject.PlayFrames(3);
		Assert.Contains("achievement\tACH_1\t1\tSecond\tSecond desc", Stored());
		Assert.Equal(2, log.ToString().Split("Achievement 'ACH_1' unlocked!").Length);
		Assert.Equal(2, log.ToString().Split("UnlockAchievementAtSteam: ACH_1").Length);
	}

	[Fact]
	public void SetStatReplacesTheValueOnTheNextStep() {
		CW3SteamAchievements component = Start(0);
		component.SetStat("STAT_BUILTRELAYS", 4);
		GameObject.PlayFrames(1);
		component.SetStat("STAT_AOO", 9);
		// The file still holds 5 here: the new value reaches Steam only on the following frame.
		Assert.Contains("stat\tSTAT_AOO\t5", Stored());
		GameObject.PlayFrames(1);
		Assert.Contains("stat\tSTAT_AOO\t9", Stored());
		Assert.Contains("stat\tSTAT_BUILTRELAYS\t4\t10", Stored());
	}

	[Fact]
	public void AddToStatReturnsTheTotalWithPendingAdds() {
		CW3SteamAchievements component = Start(0);
		component.AddToStat("STAT_BUILTRELAYS");
		GameObject.PlayFrames(1);
		// The default adds 1, so 5 becomes 6; then adding 3 gives 9, returned before any frame is
		// played. STAT_BUILTRELAYS goes from 2 to 3.
		Assert.Equal(6, component.AddToStat("STAT_AOO"));
		Assert.Equal(9, component.AddToStat("STAT_AOO", 3));
		GameObject.PlayFrames(1);
		Assert.Contains("stat\tSTAT_AOO\t9", Stored());
		Assert.Contains("stat\tSTAT_BUILTRELAYS\t3\t10", Stored());
	}

	[Fact]
	public void GetStatShowsQueuedChanges() {
		CW3SteamAchievements component = Start(1);
		CW3SteamAchievements.SteamStat stat = component.GetStat("STAT_AOO");
		component.AddToStat("STAT_AOO", 2);
		// The SteamStat fetched before the add already shows 5 + 2 = 7, so GetStat hands out the
		// component's own object, not a copy.
		Assert.Equal(7, stat.val);
	}

	[Fact]
	public void AchievementProgressIsShownAfterLoad() {
		CW3SteamAchievements component = Start(1);
		// Callback keeps its handler only through a weak reference, so forcing a collection checks
		// that the component keeps its Callback objects alive; otherwise the progress answer would
		// be dropped.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		component.SetAchievementProgress(CW3SteamAchievements.Achievement.ACH_1, 3, 10);
		GameObject.PlayFrames(1);
		Assert.Contains("Achievement 'ACH_1' progress callback, (3,10)", log.ToString());
	}

	[Fact]
	public void RichPresenceIsHandedToSteamAfterLoad() {
		CW3SteamAchievements component = Start(1);
		component.SetRichPresence("status", "In a mission");
		Assert.Contains("Steam rich presence: status = In a mission", log.ToString());
	}

	[Fact]
	public void RejectedStoreReloadsTheStoredValue() {
		CW3SteamAchievements component = Start(1);
		// 11 is above the maximum of 10, so StoreStats puts the stat back to its stored 2 and
		// answers k_EResultInvalidParam.
		component.SetStat("STAT_BUILTRELAYS", 11);
		GameObject.PlayFrames(1);
		Assert.Equal(2, component.GetStat("STAT_BUILTRELAYS").val);
		Assert.Contains("stat\tSTAT_BUILTRELAYS\t2\t10", Stored());
	}

	[Fact]
	public void DumpLogsEveryAchievementAndStat() {
		CW3SteamAchievements component = Start(1);
		// Clears what the dump printed at load, so that only this call's output is matched.
		log.GetStringBuilder().Clear();
		component.DumpAchievementsAndStats();
		Assert.Contains("[ACH_1] [Second] = False\r\n", log.ToString());
		// ACH_138 and STAT_KILLEDINHIBITORS are absent from the file, so they show an empty name
		// and 0.
		Assert.Contains("[ACH_138] [] = False\r\n", log.ToString());
		Assert.Contains("[STAT_AOO] = 5\r\n", log.ToString());
		Assert.Contains("[STAT_KILLEDINHIBITORS] = 0\r\n", log.ToString());
	}

	[Fact]
	public void ResetWipesAndReloads() {
		CW3SteamAchievements component = Start(1);
		component.Reset();
		GameObject.PlayFrames(1);
		Assert.Equal(0, component.GetStat("STAT_AOO").val);
		Assert.Contains("stat\tSTAT_AOO\t0", Stored());
		// The file shows the achievements cleared as well as the stats.
		Assert.Contains("achievement\tACH_0\t0\tFirst\tFirst desc", Stored());
		Assert.Contains("[ACH_0] [First] = False", log.ToString());
	}

	[Fact]
	public void UnknownStatNamesAreLoggedAndNothingIsSent() {
		CW3SteamAchievements component = Start(1);
		component.SetStat("STAT_NONE", 4);
		Assert.Equal(0, component.AddToStat("STAT_NONE"));
		Assert.Null(component.GetStat("STAT_NONE"));
		GameObject.PlayFrames(1);
		Assert.Contains("SetStat: STAT_NONE does not exist", log.ToString());
		Assert.Contains("GetStat: STAT_NONE does not exist", log.ToString());
		Assert.DoesNotContain("STAT_NONE", File.ReadAllText(file));
	}

	[Fact]
	public void ProgressAndRichPresenceAreDroppedBeforeLoad() {
		CW3SteamAchievements component = Start(0);
		component.SetAchievementProgress(CW3SteamAchievements.Achievement.ACH_1, 3, 10);
		component.SetRichPresence("status", "In a mission");
		// Two frames let the stats load, yet nothing is printed: calls made before loading are
		// dropped, not deferred.
		GameObject.PlayFrames(2);
		Assert.DoesNotContain("progress callback", log.ToString());
		Assert.DoesNotContain("rich presence", log.ToString());
	}

	[Fact]
	public void AchievedAchievementIsNotSentAgain() {
		CW3SteamAchievements component = Start(1);
		component.UnlockAchievement(CW3SteamAchievements.Achievement.ACH_0);
		GameObject.PlayFrames(2);
		// ACH_0 is already achieved in the file, so unlocking it again sends nothing.
		Assert.DoesNotContain("UnlockAchievementAtSteam: ACH_0", log.ToString());
		Assert.DoesNotContain("'ACH_0' unlocked", log.ToString());
	}

	[Fact]
	public void NothingLoadsWhileSteamIsNotRunning() {
		// With the variable unset, reading the file throws an ArgumentException, which Load
		// catches, so Init returns false.
		Environment.SetEnvironmentVariable("STEAM_USER_FILE", null);
		CW3SteamAchievements component = Start(3);
		Assert.Contains("Steam could not be started", log.ToString());
		Assert.DoesNotContain("--ACHIEVEMENTS", log.ToString());
		Assert.Equal(0, component.GetStat("STAT_AOO").val);
	}

	[Fact]
	public void FailedAnswersFromSteamAreLogged() {
		CW3SteamAchievements component = Start(1);
		File.Delete(file);
		Directory.CreateDirectory(file);
		component.SetStat("STAT_AOO", 9);
		GameObject.PlayFrames(1);
		Assert.Contains("StoreStats - failed, k_EResultFail", log.ToString());
		log.GetStringBuilder().Clear();
		// Reset's write fails, and the stats request that follows fails too, so no dump is
		// printed.
		component.Reset();
		GameObject.PlayFrames(1);
		Assert.Contains("RequestStats - failed, k_EResultFail", log.ToString());
		Assert.DoesNotContain("--ACHIEVEMENTS", log.ToString());
	}
}
