/*
 * Runs the plug-in on the stub engine. Each test writes a config file, loads the plug-in onto a
 * loader object, may join a local player with a new routing instance, then runs frames with keys
 * held and reads the console output it captured. Time moves only through Engine.RunFrame and
 * Engine.Wait, at ten frames a second, so each wait is a count of tenths of a second. Checks are
 * made on log lines and on the stub AudioSource's Play line, which shows position, clip length,
 * volume and spatial settings.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using SignalHorn;
using UnityEngine;
using Xunit;

// The plug-in keeps static state (Instance, the cooldown, the sound file's path), so the tests
// share one class, which xunit runs one test at a time, and each starts clean of the last.
public class SignalHornTests : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Must match the plug-in's GUID, because BaseUnityPlugin opens GUID + ".cfg" under
    /// Paths.ConfigPath; under any other name every config written here would be ignored.
    /// </summary>
    private readonly string configFile = Path.Combine(Paths.ConfigPath, "com.signalhorn.cfg");
    private GameObject loader;

    public SignalHornTests()
    {
        // Cleared before the wait so that no player or routing instance from the previous test
        // gets those eight seconds of frames.
        Player.m_localPlayer = null;
        ZRoutedRpc.instance = null;
        // Past the cooldown, and past the removal of the last test's sound object.
        Engine.Wait(8);
        // Redirected only after the wait, so the previous test's removal lines never reach this
        // test's output.
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        // Destroy with no delay takes effect on the next frame, whose time is past the doomed
        // time, so the plug-in gets no more Update calls.
        GameObject.Destroy(loader);
        Engine.RunFrame();
        File.Delete(configFile);
    }

    // Loads the plug-in as the loader does, with these lines as its config file.
    private void Load(params string[] config)
    {
        // The earlier plug-in goes first; otherwise both behaviours would get Update every frame.
        if (loader != null)
        {
            GameObject.Destroy(loader);
            Engine.RunFrame();
        }
        Directory.CreateDirectory(Paths.ConfigPath);
        // Written before AddComponent because new T() runs the plug-in's constructor, which reads
        // this file; with no lines every setting keeps its default.
        File.WriteAllLines(configFile, config);
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<SignalHornPlugin>();
        // Runs the first Update, and any coroutine started in Awake takes its next step.
        Engine.RunFrame();
    }

    private static Player Join(float x, float y, float z)
    {
        ZRoutedRpc.instance = new ZRoutedRpc();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.transform.position = new Vector3(x, y, z);
        Engine.RunFrame();
        return Player.m_localPlayer;
    }

    private static ItemDrop.ItemData Item(string prefab, string token)
    {
        // The prefab's name and m_shared.m_name are the two names the tests match a horn by.
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
        item.m_shared.m_name = token;
        return item;
    }

    // What was written since the last call.
    private string Take()
    {
        string text = output.ToString();
        output.GetStringBuilder().Clear();
        return text;
    }

    [Fact]
    public void ConfigFileSetsModeKeyGlobalSoundAndVolume()
    {
        // Volume 1.5 is expected to play as 1.00, and GlobalSound gives spatialBlend 0, so the
        // Play line has no rolloff part, which the newline right after it checks.
        Load("[General]", "RequireMode = Disabled", "HornKey = J", "", "[Sound]", "GlobalSound = true", "Volume = 1.5");
        Join(1, 2, 3);
        string text = Take();
        Assert.Contains("Найден звуковой файл: " + Path.Combine(Paths.PluginPath, "SignalHorn", "horn.wav"), text);
        Assert.Contains("SignalHorn 1.4.0 успешно загружен! Режим: Disabled", text);

        // H, the default key, does nothing once HornKey is set to J.
        Engine.RunFrame(KeyCode.H);
        Engine.Wait(1);
        Assert.Equal("", Take());

        Engine.RunFrame(KeyCode.J);
        Engine.Wait(1);
        Assert.Contains("Play SignalHornAudioSource at (1.0, 2.0, 3.0): clip 3.00 s, volume 1.00, spatialBlend 0" + Environment.NewLine, Take());
    }

    [Fact]
    public void EquippedHornPlaysInThreeDimensionsSendsTheRpcAndIsRemovedAfterTheClip()
    {
        Load();
        Player player = Join(10, 0, 5);
        Take();
        // In the default mode a player with no horn equipped gets the skip line, with no sound and
        // no RPC.
        Engine.RunFrame(KeyCode.H);
        Engine.Wait(1);
        string text = Take();
        Assert.Contains("Условие рога не выполнено — пропуск.", text);
        Assert.DoesNotContain("Play", text);
        Assert.DoesNotContain("RPC_SignalHorn_PlaySound", text);

        player.EquipItem(Item("TankardAnniversary", "$item_tankard_anniversary"));
        Engine.RunFrame(KeyCode.H);
        Engine.RunFrame();
        text = Take();
        Assert.Contains("RPC RPC_SignalHorn_PlaySound to 0: (10.0, 0.0, 5.0)", text);
        Assert.Contains("Play SignalHornAudioSource at (10.0, 0.0, 5.0): clip 3.00 s, volume 1.00, spatialBlend 1, Linear rolloff 30-1000", text);

        // The sound plays one frame after the key press; 48 frames (4.8 s) later its object is
        // still there, and 3 frames after that it is gone, so removal falls between 4.8 and 5.1 s
        // after Play.
        Engine.Wait(4.8f);
        Assert.DoesNotContain("Destroyed", Take());
        Engine.Wait(0.3f);
        Assert.Contains("Destroyed SignalHornAudioSource", Take());
    }

    [Fact]
    public void ItemsMatchByExactNameOrByPrefabIgnoringCaseInEitherHand()
    {
        Load("[General]", "HornItemName = TankardAnniversary");
        Player player = Join(0, 0, 0);
        // Equipped mode: neither m_name in another case in the right hand nor the bag counts.
        player.EquipItem(Item("Club", "tankardanniversary"));
        player.GetInventory().AddItem(Item("TankardAnniversary", "$item_tankard_anniversary"));
        Take();
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Условие рога не выполнено", Take());

        // The prefab name in lower case still matches the configured TankardAnniversary.
        player.EquipItem(Item("tankardanniversary", "$item_other"));
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Рог снаряжён (в руке) — дудим!", Take());
    }

    [Fact]
    public void InventoryModeLooksInTheBagThenInCustomData()
    {
        Load("[General]", "RequireMode = Inventory");
        Player player = Join(0, 0, 0);
        // The bag is empty here, so only this custom data entry can meet Inventory mode.
        player.m_customData["slot"] = "belt:$item_tankard_anniversary:1";
        Take();
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Рог найден в customData (слот AEI) — дудим!", Take());

        Engine.Wait(8);
        player.GetInventory().AddItem(Item("TankardAnniversary", "$item_tankard_anniversary"));
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Рог в инвентаре — дудим!", Take());
    }

    [Fact]
    public void HeardHornPlaysAtTheSenderAndStartsTheSharedCooldown()
    {
        Load("[General]", "RequireMode = Disabled");
        Engine.Wait(1);
        Assert.DoesNotContain("зарегистрирован", Take());
        Join(0, 0, 0);
        Engine.Wait(1);
        // Exactly one registration line in ten frames, so the handler is registered once per
        // routing instance and not on every frame.
        Assert.Single(Regex.Matches(Take(), "Сетевой RPC успешно зарегистрирован!"));

        ZRoutedRpc.instance.Receive(42, "RPC_SignalHorn_PlaySound", new Vector3(100, 0, 0));
        Engine.RunFrame();
        Assert.Contains("Play SignalHornAudioSource at (100.0, 0.0, 0.0)", Take());

        // Counting from the last frame before Receive, the heard horn plays at 0.1 s, H is refused
        // at 6.7 s and accepted at 7.4 s, so the cooldown the heard horn started ends between
        // those two times.
        Engine.Wait(6.5f);
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Кулдаун ещё не прошёл — пропуск.", Take());
        Engine.Wait(0.6f);
        Engine.RunFrame(KeyCode.H);
        Assert.Contains("Play SignalHornAudioSource at (0.0, 0.0, 0.0)", Take());

        // Another session brings a new routing instance, which needs the handler too.
        Engine.Wait(7);
        Join(0, 0, 0);
        ZRoutedRpc.instance.Receive(42, "RPC_SignalHorn_PlaySound", new Vector3(200, 0, 0));
        Engine.RunFrame();
        Assert.Contains("Play SignalHornAudioSource at (200.0, 0.0, 0.0)", Take());
    }

    [Fact]
    public void WithoutALocalPlayerTheKeyAndTriggerDoNothing()
    {
        Load("[General]", "RequireMode = Disabled");
        Take();
        Engine.RunFrame(KeyCode.H);
        // Calling TriggerHorn directly is also expected to print nothing while
        // Player.m_localPlayer is null.
        SignalHornPlugin.Instance.TriggerHorn();
        Engine.Wait(1);
        Assert.Equal("", Take());
    }

    [Fact]
    public void MissingOrBadSoundFileGivesNoSoundUntilAGoodOneStandsInItsPlace()
    {
        string wav = Path.Combine(Paths.PluginPath, "SignalHorn", "horn.wav");
        byte[] good = File.ReadAllBytes(wav);
        try
        {
            File.Delete(wav);
            Load();
            SignalHornPlugin.Instance.PlayHornAtPosition(new Vector3(0, 0, 0));
            Engine.Wait(1);
            string text = Take();
            Assert.Contains("[Warning:SignalHorn] [SignalHorn] Файл horn.wav не найден в папке plugins!", text);
            Assert.Contains("[Warning:SignalHorn] [SignalHorn] Файл horn.wav не найден!", text);
            Assert.DoesNotContain("Play", text);

            // Eleven bytes are fewer than the twelve a RIFF header needs, so the stub's ReadWav
            // returns null and the request ends with DataProcessingError.
            File.WriteAllText(wav, "not a sound");
            Engine.Wait(8);
            Load();
            SignalHornPlugin.Instance.PlayHornAtPosition(new Vector3(0, 0, 0));
            Engine.Wait(1);
            text = Take();
            // The log format pads "Error" to seven characters, which gives the two spaces before
            // the colon.
            Assert.Contains("[Error  :SignalHorn] [SignalHorn] Ошибка загрузки звука: ", text);
            Assert.DoesNotContain("Play", text);

            File.WriteAllBytes(wav, good);
            Engine.Wait(8);
            // No new Load comes first: the test expects this play to pick up the repaired file and
            // not stay on the failed load.
            SignalHornPlugin.Instance.PlayHornAtPosition(new Vector3(0, 0, 0));
            Engine.Wait(1);
            Assert.Contains("Play SignalHornAudioSource", Take());
        }
        finally
        {
            File.WriteAllBytes(wav, good);
        }
    }
}
