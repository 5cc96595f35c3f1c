using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds a scene with the start's builders and plays it as the program does.
public class GameTests
{
    // A fresh start of the program, on the given scene and save.
    static void Load(string scene, Restart.Savee save = null)
    {
        // An earlier test may leave time stopped at 0, for example after a loss or a pause.
        Time.timeScale = 1;
        PlayerPrefs.DeleteAll();
        if (save != null) PlayerPrefs.SetString("Savee", JsonUtility.ToJson(save));
        Program.Scenes();
        SceneManager.LoadScene(scene);
        // During this frame SceneManager hands over the requested scene, the engine builds it, and
        // Awake and Start run.
        Engine.Frame();
    }

    static Restart.Savee Saved() => JsonUtility.FromJson<Restart.Savee>(PlayerPrefs.GetString("Savee"));
    static T Get<T>(string name) => GameObject.Find(name).GetComponent<T>();
    static string Scene => SceneManager.GetActiveScene().name;
    static Spawn Spawner => Get<Spawn>("Main Camera");
    static Transform Player => GameObject.Find("Player").transform;

    /// <summary>
    /// The Vector2 converts to a Vector3 with z 0. The rotation of -180 turns a copy's own up
    /// direction downward, and the copy starts only on the next frame.
    /// </summary>
    static GameObject Drop(GameObject prefab, float x, float y) => Object.Instantiate(prefab, new Vector2(x, y), Quaternion.Euler(0, 0, -180));

    // Stops the spawner and clears what it has copied, so that only the test's own objects move.
    static Spawn Quiet()
    {
        // With the camera object inactive, its Spawn gets no further calls. The clones are removed
        // at the end of the next frame, because Destroy is deferred.
        Spawn spawn = Spawner;
        spawn.gameObject.SetActive(false);
        Engine.scene.Where(g => g.name.EndsWith("(Clone)")).ToList().ForEach(Object.Destroy);
        return spawn;
    }

    // Plays a run and ends it against a block, or an enemy; returns the lose panel's message.
    static string Lose(Restart.Savee save = null, bool enemy = false)
    {
        // The run lasts 1 s, then the obstacle or enemy is dropped onto the player, and the 5
        // frames of 0.1 s are enough for the contact to register.
        Load("main", save);
        Program.Command("click Play");
        Engine.Run(1);
        Drop(enemy ? Spawner.enem : Spawner.cave, Player.position.x, Player.position.y);
        Engine.Run(0.1f);
        return Get<Text>("message").text;
    }

    [Fact]
    public void LoadingFillsTheBarThenOpensMain()
    {
        Load("loading");
        var bar = Get<Image>("bar");
        var fills = new List<float> { bar.fillAmount };
        // The loop stops as soon as "main" is active, with a limit of 50 frames so a stuck loading
        // scene fails the test instead of hanging it.
        for (int i = 0; i < 50 && Scene == "loading"; i++)
        {
            Engine.Frame();
            fills.Add(bar.fillAmount);
        }
        Assert.Equal("main", Scene);
        Assert.Equal(0, fills[0]);
        Assert.Equal(1, fills.Last(), 3);
        // Sorting leaves the list unchanged only if the fill never went down.
        Assert.Equal(fills.OrderBy(f => f), fills);
    }

    [Fact]
    public void PlayHidesTheMenuAndStartsTheRun()
    {
        Load("main");
        Assert.Equal(0, Time.timeScale);
        Assert.Null(GameObject.Find("Musicalbox"));
        Assert.Null(GameObject.Find("Pause"));
        Program.Command("click Play");
        Assert.Equal(1, Time.timeScale);
        Assert.Null(GameObject.Find("Play"));
        Assert.Null(GameObject.Find("best"));
        Assert.NotNull(GameObject.Find("Pause"));
        Assert.NotNull(GameObject.Find("score"));
        Assert.True(Get<AudioSource>("Musicalbox").isPlaying);
    }

    [Fact]
    public void ScoreCountsOnlyWhileTimeRuns()
    {
        Load("main");
        Engine.Run(1);
        Assert.Equal(1, Spawner.score);
        Program.Command("click Play");
        Engine.Run(1);
        Assert.InRange(Spawner.score, 10, 12);
        Assert.Equal("" + Spawner.score, Get<Text>("score").text);
    }

    [Fact]
    public void SpawnCopiesObstaclesEnemiesAndCoins()
    {
        Load("main");
        Program.Command("click Play");
        // At x 50 the player is far from anything the spawner drops, so the run lasts all 750
        // frames, which is 15 s.
        Player.position = new Vector3(50, -3, 0);
        var seen = new HashSet<string>();
        for (int i = 0; i < 750; i++)
        {
            Engine.Frame();
            seen.UnionWith(Engine.scene.Where(g => g.name.EndsWith("(Clone)")).Select(g => g.tag));
        }
        Assert.Equal(new[] { "block", "coin", "enemy" }, seen.OrderBy(t => t));
    }

    [Fact]
    public void ObstaclesAndCoinsFallAndAreGoneBelowTheField()
    {
        Load("main");
        Program.Command("click Play");
        Spawn spawn = Quiet();
        // Both copies are dropped at x 40, clear of the player. The wheel falls at speed 3, so
        // after 0.5 s it is at -20 - 3 × 0.5 = -21.5.
        GameObject wheel = Drop(spawn.weel, 40, -20), coin = Drop(spawn.coin, 40, 0);
        Quaternion turn = wheel.transform.rotation;
        Engine.Run(0.5f);
        Assert.Equal(-21.5f, wheel.transform.position.y, 1);
        Assert.NotEqual(turn, wheel.transform.rotation);
        Engine.Run(0.6f);
        Assert.True(wheel.destroyed);
        float smallest = 1;
        // Samples the coin's x scale over 300 frames and keeps the smallest value.
        for (int i = 0; i < 300; i++, Engine.Frame()) smallest = Math.Min(smallest, coin.transform.localScale.x);
        Assert.InRange(smallest, 0.39f, 0.41f);
        Assert.InRange(coin.transform.localScale.x, 0.5f, 1);
        Engine.Run(6);
        Assert.True(coin.destroyed);
    }

    [Fact]
    public void EnemyFliesDownAttacksWithinItsStealthDistanceAndDies()
    {
        // A stealth level of 3 is expected to give an attack distance of 2.6. The enemy falls at
        // speed 2 from y 9, so after 1 s it is at 7, with "ahead" one unit lower at 6.
        Load("main", new Restart.Savee { stelth = 3 });
        Program.Command("click Play");
        Spawn spawn = Quiet();
        Player.position = new Vector3(3, 3, 0);
        var enemy = Drop(spawn.enem, 4.5f, 9).GetComponent<MoveEnemy>();
        Engine.Run(1);
        Assert.Equal(2.6f, enemy.attakdist);
        Assert.Equal(7, enemy.transform.position.y, 1);
        Assert.Equal(6, enemy.vectorgm.transform.position.y, 1);
        Engine.Run(0.5f);
        Assert.Equal(2, enemy.speed);
        Engine.Run(0.6f);
        Assert.Equal(enemy.speedatack, enemy.speed);
        Assert.True(enemy.vectorgm.transform.position.x < enemy.transform.position.x);
        Player.position = new Vector3(50, -3, 0);

        // The enem1 copy at (-4, 0) overlaps the block at (-4, 0.2), since 0.2 is less than 0.3 +
        // 0.5.
        var low = Drop(spawn.enem, 0, -6.9f);
        var blocked = Drop(spawn.enem1, -4, 0);
        Drop(spawn.cave, -4, 0.2f);
        Engine.Run(0.2f);
        Assert.True(low.destroyed && blocked.destroyed);
    }

    [Fact]
    public void DragMovesThePlayerAtItsSpeedLevel()
    {
        Load("main", new Restart.Savee { speed = 2 });
        Program.Command("click Play");
        Program.Command("drag Player 540 1560 0.2");
        // Ten frames of 0.02 s at 6.25 units per second, the speed expected for level 2, take the
        // player from -3 to -1.75. Pixel 540 is the middle of a 1080-wide screen, so x stays 0.
        Assert.Equal(-3 + 10 * 0.02f * 6.25f, Player.position.y, 3);
        Assert.Equal(0, Player.position.x, 3);
    }

    [Fact]
    public void TouchingACoinSavesItAndShowsTheCountForTwoSeconds()
    {
        Load("main", new Restart.Savee { allcoins = 5 });
        Program.Command("click Play");
        // Dropping the coin onto the player makes the two touch on the very next frame.
        var coin = Drop(Quiet().coin, Player.position.x, Player.position.y);
        Engine.Frame();
        Assert.True(Get<AudioSource>("Bylk").isPlaying);
        Assert.Equal(6, Saved().allcoins);
        Assert.Equal("1", Get<Text>("cointext").text);
        Assert.True(coin.destroyed);
        Engine.Run(2);
        Assert.Null(GameObject.Find("cointext"));
    }

    [Fact]
    public void LosingShowsThePanelSavesABeatenRecordAndStopsTheGame()
    {
        // Captures standard output, where the ad stub's Show logs "ad: " followed by the
        // placement.
        var shown = new StringWriter();
        Console.SetOut(shown);
        // The private static field videoads keeps its value from earlier tests, so it is set to 0
        // here before the runs.
        typeof(Restart).GetField("videoads", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        var messages = new List<string> { Lose(new Restart.Savee { record = 100000 }) };
        Assert.Null(GameObject.Find("Pause"));
        Assert.NotNull(GameObject.Find("lose"));
        Assert.Equal(100000, Saved().record);
        Assert.False(Get<AudioSource>("Musicalbox").isPlaying);
        Assert.Equal(0, Time.timeScale);

        messages.Add(Lose(new Restart.Savee { record = 5 }, enemy: true));
        Assert.NotNull(GameObject.Find("lose"));
        // A record of 5 is beaten, so the saved record becomes this run's score. The record of
        // 100000 above was kept.
        Assert.Equal(Spawner.score, Saved().record);
        messages.Add(Lose());
        Assert.DoesNotContain("ad: video", shown.ToString());
        messages.Add(Lose());
        Assert.Contains("ad: video", shown.ToString());
        // Zip pairs each message with the one before it, so any two losses in a row must show
        // different messages.
        Assert.All(messages.Skip(1).Zip(messages), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public void RewardedAdGivesFiftyCoinsOnlyWhenWatched()
    {
        try
        {
            Lose(new Restart.Savee { allcoins = 7 });
            // The stub delivers the ad result at the start of the next frame, and the click
            // command runs a frame after its listeners, so the callback has run by the time the
            // next line checks.
            Advertisement.result = ShowResult.Skipped;
            Program.Command("click ads");
            Assert.Equal(7, Saved().allcoins);
            Assert.NotNull(GameObject.Find("ads"));
            Advertisement.result = ShowResult.Finished;
            Program.Command("click ads");
            Assert.Equal(57, Saved().allcoins);
            Assert.Null(GameObject.Find("ads"));
            Assert.NotNull(GameObject.Find("adsreward"));
        }
        finally { Advertisement.result = ShowResult.Finished; }
    }

    [Fact]
    public void MenuShowsTheSaveAndTheSkinThatItEarns()
    {
        Load("main", new Restart.Savee { range = 2, allcoins = 40, record = 120 });
        Assert.Equal("skin2", Get<SpriteRenderer>("Player").sprite.name);
        Assert.Equal("120", Get<Text>("best").text);
        Assert.Equal("40", Get<Text>("coins").text);
        Assert.Equal(1, Player.localScale.x);
        Load("main", new Restart.Savee { superior = 1 });
        Assert.Equal("superior", Get<SpriteRenderer>("Player").sprite.name);
        Load("main", new Restart.Savee { record = 3000 });
        Assert.Equal("superior", Get<SpriteRenderer>("Player").sprite.name);
        // Reloading without Load keeps the record of 3000. The next Load resets the screen,
        // because Program.Scenes sets 1080 by 1920 every time.
        Screen.height = 2160;
        SceneManager.LoadScene("main");
        Engine.Frame();
        Assert.Equal(0.4f, Player.localScale.x);
    }

    [Fact]
    public void PauseStopsTimeAndMusicUntilResume()
    {
        Load("main");
        Program.Command("click Play");
        Program.Command("click Pause");
        int score = Spawner.score;
        Engine.Run(1);
        Assert.Equal(score, Spawner.score);
        Assert.False(Get<AudioSource>("Musicalbox").isPlaying);
        Assert.Null(GameObject.Find("Pause"));
        Program.Command("click Resume");
        Assert.Equal(1, Time.timeScale);
        Assert.True(Get<AudioSource>("Musicalbox").isPlaying);
        Assert.Null(GameObject.Find("Resume"));
        Assert.NotNull(GameObject.Find("Pause"));
    }

    [Fact]
    public void MusicStartsANewTrackWhenOneEnds()
    {
        Load("main");
        Program.Command("click Play");
        var music = Get<AudioSource>("Musicalbox");
        Assert.Contains(music.clip, Get<Audio>("Musicalbox").mus);
        // A clip whose time has reached its length no longer counts as playing.
        music.time = music.clip.length;
        Engine.Frame();
        Assert.True(music.isPlaying);
        Assert.True(music.time < 0.1f);
    }

    [Fact]
    public void ShopSellsEachUpgradeUpToItsTop()
    {
        Load("shop", new Restart.Savee { allcoins = 560, record = 7, stelth = 2 });
        Assert.Equal("560", Get<Text>("allcoins").text);
        Assert.Equal("Best : 7", Get<Text>("bestt").text);
        Assert.Equal("Up : 100", Get<Text>("speedprice").text);
        Program.Command("click Speedup");
        Program.Command("click Rangeup");
        Program.Command("click Stelthup");
        // From 560 coins the three upgrades cost 500 in all, and stealth going from 2 to 3 reaches
        // its top and shows "Max".
        Assert.Equal(new[] { "60", "1/5", "1/3", "3/3", "Max" }, new[] { "allcoins", "speed", "range", "stelth", "stelthprice" }.Select(n => Get<Text>(n).text));
        Assert.Equal((1, 1, 3, 60), (Saved().speed, Saved().range, Saved().stelth, Saved().allcoins));
        Program.Command("click Speedup");
        Assert.Equal("60", Get<Text>("allcoins").text);
        Program.Command("click Supeiorformoney");
        Assert.Equal(0, Saved().superior);

        Program.Command("click Getmoneyyyyy");
        Assert.Equal(3000, Saved().allcoins);
        Program.Command("click Supeiorformoney");
        Program.Command("click Supeiorformoney");
        // Starting from 3000 coins, only the first of the two purchases goes through: 3000 - 800 =
        // 2200.
        Assert.Equal((1, 2200), (Saved().superior, Saved().allcoins));
        Assert.Equal("Max", Get<Text>("superiorcoins").text);
        Program.Command("click Deletealllkeys");
        Assert.False(PlayerPrefs.HasKey("Savee"));
    }

    [Fact]
    public void ButtonsOpenTheirScenes()
    {
        Load("main");
        // Each reply names the scene that is active after the frame that follows the click.
        Assert.Equal("clicked Shop, now in shop", Program.Command("click Shop"));
        Assert.Equal("clicked Back, now in main", Program.Command("click Back"));
        Assert.Equal("clicked Info, now in inform", Program.Command("click Info"));
        Lose();
        Assert.Equal("clicked Menu, now in main", Program.Command("click Menu"));
    }

    [Fact]
    public void InfoArrowShrinksToMainUnlessTapped()
    {
        Load("main");
        Program.Command("click Info");
        Assert.Equal(1, Time.timeScale);
        Engine.Run(1);
        Assert.Equal(0.5f, Get<Transform>("arrow").localScale.x, 1);
        Engine.Run(1.1f);
        Assert.Equal("main", Scene);

        Load("inform");
        Program.Command("click Tap");
        Assert.NotNull(GameObject.Find("info"));
        Assert.NotNull(GameObject.Find("coins"));
        Assert.Null(GameObject.Find("arrow"));
        Engine.Run(3);
        Assert.Equal("inform", Scene);
    }

    [Fact]
    public void TheStartAnswersTypedCommands()
    {
        var output = new StringWriter();
        PlayerPrefs.DeleteAll();
        Time.timeScale = 1;
        // "wait x" fails to parse, "Nowhere" matches no active object, and "jump" is not a
        // command. The first "show" still sees the loading scene.
        Program.Run(new StringReader("show\nwait 0.2\nclick Nowhere\njump\nwait x\nshow\n"), output);
        string[] lines = output.ToString().Split('\n');
        Assert.Contains("  bar (0.00, 0.00, 0.00) fill 0.00", lines);
        Assert.Contains("waited 0.2 s in main", lines);
        Assert.Contains("no active object Nowhere", lines);
        Assert.Contains("unknown command: jump", lines);
        Assert.Contains("not a number in: wait x", lines);
        // After 0.2 s in main with no save, the player is at its start position with the first
        // skin.
        Assert.Contains("  Player (0.00, -3.00, 0.00) sprite skin0", lines);
    }
}
