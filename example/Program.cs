// The start: plays the part of Unity's scene files and of the player's finger. It builds each scene
// of the game from the real scripts in src/ on the engine stand-in in stubs/, loads "loading", then
// reads commands, one a line: wait S, click NAME, drag NAME X Y S, show.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public static class Program
{
    public static void Main() => Run(Console.In, Console.Out);

    /// <summary>
    /// Builds the scene table, asks for "loading" and runs one frame, so that scene is built and
    /// its behaviours have had Awake and Start before the first command. After that, each input
    /// line gets one reply line until the reader returns null.
    /// </summary>
    public static void Run(TextReader input, TextWriter output)
    {
        Scenes();
        SceneManager.LoadScene("loading");
        Engine.Frame();
        output.WriteLine("scene loading; commands: wait S, click NAME, drag NAME X Y S, show");
        for (string line; (line = input.ReadLine()) != null;)
            output.WriteLine(Command(line));
    }

    // The phone's screen, and the table of scene builders that SceneManager loads from.
    public static void Scenes()
    {
        Screen.width = 1080;
        Screen.height = 1920;
        // The loading scene has two root objects. The loadscene script on "loading" gets the Image
        // of a separate "bar" object in its im field. The assignment chain yields that Image, so
        // its fill can start at 0 instead of the stub's default of 1.
        SceneManager.builders["loading"] = () => (Make<loadscene>("loading").im = Make<Image>("bar")).fillAmount = 0;
        SceneManager.builders["main"] = MainScene;
        SceneManager.builders["shop"] = ShopScene;
        SceneManager.builders["inform"] = InformScene;
    }

    public static string Command(string line)
    {
        // Splitting drops repeated spaces, so "wait  1" still has two words. Only a
        // FormatException from Number becomes a reply; any other exception thrown by a script
        // reaches the caller.
        try { return Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
        catch (FormatException) { return "not a number in: " + line; }
    }

    static string Command(string[] words)
    {
        if (words.Length == 0) return "";
        // Find skips inactive and destroyed objects, so a hidden button counts as missing. The
        // when guards let a click or drag on a missing object fall through to the plain cases
        // below, which name it. A bare "click" breaks out to the unknown-command reply.
        GameObject target = words.Length > 1 ? GameObject.Find(words[1]) : null;
        switch (words[0])
        {
            case "wait" when words.Length == 2:
                Engine.Run(Number(words[1]));
                return "waited " + words[1] + " s in " + SceneManager.GetActiveScene().name;
            case "click" when target != null:
                target.SendMessage("OnMouseDown");
                // A click sends the mouse message to every behaviour and then runs any Button
                // listeners. The frame after it lets a scene change that a listener asked for take
                // effect, because scenes load at the end of a frame.
                target.GetComponent<Button>()?.onClick.Invoke();
                Engine.Frame();
                return "clicked " + target.name + ", now in " + SceneManager.GetActiveScene().name;
            case "drag" when target != null && words.Length == 5:
                Input.mousePosition = new Vector3(Number(words[2]), Number(words[3]), 0);
                // There is one OnMouseDrag and one frame per 0.02 s, rounded. For example, "drag
                // Player 540 1560 0.2" gives 0.2 / 0.02 = 10 frames, and the pointer stays at that
                // screen pixel throughout.
                for (int i = 0; i < Math.Round(Number(words[4]) / Engine.frame); i++)
                {
                    target.SendMessage("OnMouseDrag");
                    Engine.Frame();
                }
                return "dragged " + target.name + " to " + target.transform.position;
            case "show":
                // Lists the active objects in scene order with their world position and what each
                // shown component displays. Scale is added only when its x is not 1, and line
                // breaks inside a Text become spaces, so each object stays on one line.
                return "scene " + SceneManager.GetActiveScene().name + string.Concat(Engine.scene.Where(g => g.activeInHierarchy)
                    .Select(g => "\n  " + g.name + " " + g.transform.position + string.Concat(g.components.Select(Shows))
                    + (g.transform.localScale.x == 1 ? "" : " scale " + g.transform.localScale)));
            case "click":
            case "drag":
                if (words.Length > 1 && target == null) return "no active object " + words[1];
                break;
        }
        return "unknown command: " + string.Join(' ', words);
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static string Shows(Component component) => component switch
    {
        Text text => " text \"" + text.text.Replace("\n", " ") + "\"",
        Image image => " fill " + image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture),
        SpriteRenderer renderer => " sprite " + renderer.sprite?.name,
        AudioSource audio => " clip " + audio.clip?.name + (audio.isPlaying ? " playing" : " silent"),
        _ => ""
    };

    /// <summary>
    /// An object made inactive, or placed under an inactive parent, gets no Awake or Start until it
    /// is active, because the engine starts only behaviours on live objects.
    /// </summary>
    static T Make<T>(string name, GameObject parent = null, bool active = true) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.parent = parent?.transform;
        go.SetActive(active);
        return go.AddComponent<T>();
    }

    static void MainScene()
    {
        // The camera object carries Spawn, Camera and CamScale together. Its MainCamera tag is
        // what Camera.main searches for.
        var spawn = Make<Spawn>("Main Camera");
        GameObject camera = spawn.gameObject;
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0, 0, -10);
        camera.AddComponent<Camera>();
        camera.AddComponent<CamScale>();
        // Every public GameObject field of Spawn gets a prefab built from the field's name: names
        // starting with "enem" become enemies, all others falling objects. Prefab takes each one
        // out of the scene, so only its copies act.
        foreach (var field in typeof(Spawn).GetFields().Where(f => f.FieldType == typeof(GameObject)))
            field.SetValue(spawn, Engine.Prefab(field.Name.StartsWith("enem") ? Enemy(field.Name) : Falling(field.Name)));

        // The music object starts inactive. Its AudioSource is given clips named track1 to track3,
        // lasting 10, 12 and 14 s.
        var music = Make<Audio>("Musicalbox", null, false);
        music.gameObject.AddComponent<AudioSource>();
        music.mus = new[] { 10f, 12f, 14f }.Select((length, i) => new AudioClip { name = "track" + (i + 1), length = length }).ToArray();
        Make<AudioSource>("Bylk").clip = new AudioClip { name = "coin", length = 0.5f };

        var player = Make<Restart>("Player");
        player.gameObject.tag = "Player";
        player.transform.position = new Vector3(0, -3, 0);
        player.gameObject.AddComponent<SpriteRenderer>();
        // A solid circle of radius 0.5: blocks reach it through OnCollisionEnter2D, while the
        // trigger coins and enemies reach it through OnTriggerEnter2D.
        player.gameObject.AddComponent<Collider2D>();
        player.gameObject.AddComponent<Move>().pl = player.transform;
        player.scins = new[] { "skin0", "skin1", "skin2", "skin3", "superior" }.Select(n => new Sprite { name = n }).ToArray();

        var menunoui = new GameObject("menunoui");
        var menu = new GameObject("menu");
        var play = Make<Startgame>("Play", menunoui);
        Make<Goshop>("Shop", menunoui);
        Make<info>("Info", menunoui);
        player.topscore = Make<Text>("best", menu);
        player.allcoinss = Make<Text>("coins", menu);
        play.menunoui = menunoui;
        play.menu = menu;
        play.music = music.gameObject;
        play.score = (spawn.txt = Make<Text>("score", null, false)).gameObject;

        var pause = Make<Pause>("Pause", null, false);
        var resume = Make<Repause>("Resume", null, false);
        // The chained assignments give every script the same Pause and Resume objects, and both
        // start inactive.
        pause.pause = resume.pause = player.pause = play.pausee = pause.gameObject;
        pause.repause = resume.repause = player.repause = resume.gameObject;
        player.activtext = (player.txt = Make<Text>("cointext", null, false)).gameObject;

        // The lose panel is switched off only after its children exist. Because adsreward is also
        // off itself, turning the panel on shows message, Menu and ads but not the reward.
        player.losee = new GameObject("lose");
        var message = Make<Text>("message", player.losee);
        message.gameObject.AddComponent<Motivationtxt>().txt = message;
        Make<Gomenu>("Menu", player.losee);
        var ads = Make<Button>("ads", player.losee);
        ads.onClick.AddListener(player.ShowRewardedAd);
        player.ads = ads.gameObject;
        var reward = Make<Text>("adsreward", player.losee, false);
        reward.text = "+50";
        player.adsreward = reward.gameObject;
        player.losee.SetActive(false);
    }

    // An obstacle, or the coin: it falls, and touching it ends the run (the coin is picked up).
    static GameObject Falling(string name)
    {
        var fall = Make<Fall>(name);
        GameObject go = fall.gameObject;
        go.transform.position = new Vector3(0, 9, 0);
        var body = go.AddComponent<Collider2D>();
        go.tag = "block";
        fall.speed = 3;
        if (name == "weel") go.AddComponent<RotetWeel>();
        // Obstacles stay solid blocks of speed 3 that start at y 9. The coin becomes a trigger of
        // radius 0.3 and speed 2, with coin scripts added to Fall.
        if (name != "coin") return go;
        go.tag = "coin";
        body.isTrigger = true;
        body.radius = 0.3f;
        fall.speed = 2;
        go.AddComponent<Coinss>();
        go.AddComponent<Planimation>();
        return go;
    }

    static GameObject Enemy(string name)
    {
        var enemy = Make<MoveEnemy>(name);
        enemy.gameObject.tag = "enemy";
        var body = enemy.gameObject.AddComponent<Collider2D>();
        body.isTrigger = true;
        body.radius = 0.3f;
        // The child "ahead" sits one unit above the enemy in the enemy's own frame, so its world
        // position turns with the enemy. A copy dropped with rotation -180 at y 7 has it at y 6.
        enemy.vectorgm = new GameObject("ahead");
        enemy.vectorgm.transform.parent = enemy.transform;
        enemy.vectorgm.transform.localPosition = new Vector3(0, 1, 0);
        // "enem" moves at 2 and any other enemy name at 3, so the attack speed is 4 or 6.
        enemy.speed = name == "enem" ? 2 : 3;
        enemy.speedatack = enemy.speed * 2;
        enemy.dist1 = 1;
        enemy.dist2disactivate = 1.5f;
        return enemy.gameObject;
    }

    static void ShopScene()
    {
        var shop = Make<textshop>("shop");
        // Each public Text field of textshop gets an object with the same name, which is how
        // commands and tests find "allcoins" or "speedprice".
        foreach (var field in typeof(textshop).GetFields().Where(f => f.FieldType == typeof(Text)))
            field.SetValue(shop, Make<Text>(field.Name));
        shop.superiorscore.text = "3000";
        shop.superiorcoins.text = "800";
        Make<Button>("Speedup").onClick.AddListener(shop.Speedup);
        Make<Button>("Rangeup").onClick.AddListener(shop.Rangeup);
        Make<Button>("Stelthup").onClick.AddListener(shop.Stelthup);
        Make<Button>("Supeiorformoney").onClick.AddListener(shop.Supeiorformoney);
        Make<Button>("Getmoneyyyyy").onClick.AddListener(shop.Getmoneyyyyy);
        Make<Button>("Deletealllkeys").onClick.AddListener(shop.Deletealllkeys);
        Make<Gomenufromshop>("Back");
    }

    static void InformScene()
    {
        var back = Make<infoback>("Tap");
        back.arrow = Make<Witedarr>("arrow").gameObject;
        back.info = new GameObject("info");
        back.coins = new GameObject("coins");
        back.info.SetActive(false);
        back.coins.SetActive(false);
    }
}
