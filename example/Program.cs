// The start: does the host's part and no more. It loads the plug-in as the loader does, then runs
// the game's frames for what a player types, one command a line.
using System;
using System.Globalization;
using SignalHorn;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<SignalHornPlugin>();
Engine.RunFrame();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    KeyCode[] keys = new KeyCode[0];
    try
    {
        switch (w[0])
        {
            case "join":
                ZRoutedRpc.instance = new ZRoutedRpc();
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
                Player.m_localPlayer.transform.position = At(w, 1);
                break;
            case "equip":
                Player.m_localPlayer.EquipItem(Item(w));
                break;
            case "carry":
                Player.m_localPlayer.GetInventory().AddItem(Item(w));
                break;
            case "custom":
                Player.m_localPlayer.m_customData[w[1]] = w[2];
                break;
            case "press":
                keys = new[] { Enum.Parse<KeyCode>(w[1], true) };
                break;
            case "wait":
                Engine.Wait(Number(w[1]));
                continue;
            case "hear":
                ZRoutedRpc.instance.Receive(long.Parse(w[1]), "RPC_SignalHorn_PlaySound", At(w, 2));
                break;
            default:
                Console.WriteLine($"Unknown command: {line}");
                break;
        }
    }
    catch (Exception e)
    {
        // A command given too early (no world yet) or cut short is told, and the session goes on.
        Console.WriteLine($"Cannot do \"{line}\" now: {e.Message}");
    }
    Engine.RunFrame(keys);
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static Vector3 At(string[] w, int i) => new Vector3(Number(w[i]), Number(w[i + 1]), Number(w[i + 2]));

// An item by its prefab name and its m_shared.m_name.
static ItemDrop.ItemData Item(string[] w)
{
    ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(w[1]) };
    item.m_shared.m_name = w[2];
    return item;
}
