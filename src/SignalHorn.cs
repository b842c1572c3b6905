/*
 * Plays a WAV horn sound in Valheim when the local player presses a configured key and the horn
 * item requirement is met, then sends the player's position to other clients so they play the same
 * sound there. Awake binds the config, finds horn.wav under the plugins folder and starts a
 * coroutine that registers the RPC handler on each new ZRoutedRpc instance. Update checks the key
 * and the condition before calling TriggerHorn, which plays locally and sends the routed RPC.
 * Incoming RPCs reach PlayHornAtPosition through the static Instance. A shared static timestamp
 * applies the cooldown to both local and remote plays, and the clip is loaded on the first play
 * and reused after that.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;

namespace SignalHorn
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class SignalHornPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.signalhorn";
        public const string PluginName = "SignalHorn";
        public const string PluginVersion = "1.4.0";

        readonly Harmony harmony = new Harmony(PluginGuid);

        private ConfigEntry<KeyCode> cfgHornKey;
        private ConfigEntry<string> cfgHornItemName;
        private ConfigEntry<HornRequireMode> cfgRequireMode;
        private ConfigEntry<float> cfgCooldown;
        private ConfigEntry<float> cfgMaxDistance;
        private ConfigEntry<float> cfgMinDistance;
        private ConfigEntry<bool> cfgGlobalSound;   // глобальный звук для всех
        private ConfigEntry<float> cfgVolume;       // громкость (0–1)

        private AudioClip hornClip;
        /// <summary>
        /// Starts at -999 so the first play always passes the cooldown: with Time.time at 2 and a 7
        /// s cooldown, 2 - (-999) = 1001 is not below 7.
        /// </summary>
        private static float lastPlay = -999f;
        /// <summary>
        /// Stays empty when FindAudioFile finds nothing, and PlayHornAudioRoutine checks for that
        /// case before every play.
        /// </summary>
        private static string soundFilePath = "";
        private ManualLogSource Log;

        // Основной экземпляр плагина
        public static SignalHornPlugin Instance { get; private set; }

        /// <summary>
        /// These fields are resolved once, when the class loads, and IsHornWithPlayer reads them by
        /// reflection to get the items in the player's hands.
        /// </summary>
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        private void Awake()
        {
            // Instance is set first because the static RPC handler forwards through it.
            Instance = this;
            // Log must be assigned before FindAudioFile and the coroutine run, because both of
            // them write to it.
            Log = Logger;

            cfgHornKey = Config.Bind("General", "HornKey", KeyCode.H, "Клавиша, на которую дудим в рог");
            cfgHornItemName = Config.Bind("General", "HornItemName", "$item_tankard_anniversary", "Токен или ID префаба рога. Для Рога празднования: $item_tankard_anniversary или TankardAnniversary");
            cfgRequireMode = Config.Bind("General", "RequireMode", HornRequireMode.Equipped, "Когда разрешено дудеть: Disabled — всегда; Inventory — рог в инвентаре; Equipped — рог взят в руку (снаряжён)");
            cfgCooldown = Config.Bind("General", "CooldownSeconds", 7f, "Кулдаун между дудками, секунды");
            
            // MinDistance and MaxDistance apply only when GlobalSound is false.
            cfgMinDistance = Config.Bind("Sound", "MinDistance", 30f, "Расстояние, внутри которого звук слышен на полную громкость");
            cfgMaxDistance = Config.Bind("Sound", "MaxDistance", 1000f, "Радиус слышимости звука (для 3D-режима)");
            cfgGlobalSound = Config.Bind(
                "Sound",
                "GlobalSound",
                false,
                "true — звук слышат ВСЕ игроки одинаково громко, где бы они ни были (2D). " +
                "false — звук привязан к точке дудка и затухает с расстоянием (3D)");
            cfgVolume = Config.Bind("Sound", "Volume", 1f, "Громкость звука, от 0 до 1");

            FindAudioFile();
            StartCoroutine(RegisterRpcDelayed());

            Log.LogInfo($"[SignalHorn] SignalHorn {PluginVersion} успешно загружен! Режим: {cfgRequireMode.Value}");
        }

        /// <summary>
        /// Polls once per frame until the game creates ZRoutedRpc, then registers the handler once on
        /// each instance, as every joined session gets a new one.
        /// </summary>
        private IEnumerator RegisterRpcDelayed()
        {
            // Keeping a reference instead of a flag lets the loop notice when the instance is
            // replaced by a new object. Because it starts as null, the first non-null instance
            // counts as new.
            ZRoutedRpc registered = null;
            while (true)
            {
                // Ждем, пока ZRoutedRpc инициализируется Valheim
                while (ZRoutedRpc.instance == null || ZRoutedRpc.instance == registered)
                {
                    yield return null;
                }

                // Регистрируем RPC на всех клиентах
                registered = ZRoutedRpc.instance;
                // This name must match the string passed to InvokeRoutedRPC in TriggerHorn, or
                // remote plays will never arrive.
                ZRoutedRpc.instance.Register<Vector3>(
                    "RPC_SignalHorn_PlaySound",
                    RPC_PlaySound);

                Log.LogInfo("[SignalHorn] Сетевой RPC успешно зарегистрирован!");
            }
        }

        /// <summary>
        /// The sender id is ignored. A remote play goes through the same cooldown as a local one,
        /// so a horn that arrives within the cooldown of this client's last play is skipped.
        /// </summary>
        private static void RPC_PlaySound(long sender, Vector3 position)
        {
            if (Instance != null)
            {
                Instance.PlayHornAtPosition(position);
            }
        }

        private void Update()
        {
            if (Player.m_localPlayer == null) return;
            // GetKeyDown is true only on the frame the key goes down, so holding the key triggers
            // the horn once.
            if (!Input.GetKeyDown(cfgHornKey.Value)) return;

            if (!HornConditionMet())
            {
                Log.LogInfo("[SignalHorn] Условие рога не выполнено — пропуск.");
                return;
            }

            TriggerHorn();
        }

        /// <summary>
        /// Проверяет условие использования рога:
        /// Disabled — всегда, Inventory — рог в инвентаре, Equipped — рог в руке.
        /// </summary>
        private bool HornConditionMet()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;

            switch (cfgRequireMode.Value)
            {
                case HornRequireMode.Disabled:
                    return true;
                case HornRequireMode.Inventory:
                    return IsHornWithPlayer(p, false);
                case HornRequireMode.Equipped:
                    return IsHornWithPlayer(p, true);
                // Any value other than the three modes blocks the horn.
                default:
                    return false;
            }
        }

        private static string PrefabName(ItemDrop.ItemData item)
        {
            // Returns an empty string for a null item or an item with no drop prefab.
            if (item == null) return "";
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            return "";
        }

        // Сравнение предмета с целью: поддерживает и токен перевода
        // ("$item_tankard_anniversary"), и имя префаба ("TankardAnniversary").
        // m_name РАСКРЫВАЕТ токен в локализованное имя, поэтому токен сравнивается с префабом.
        private static bool Matches(ItemDrop.ItemData item, string target)
        {
            if (item == null || item.m_shared == null) return false;
            string t = target.Trim();
            // m_name is compared exactly and is case-sensitive. The prefab name ignores case, so a
            // target of " tankardanniversary " is trimmed and then matches the prefab
            // TankardAnniversary.
            return item.m_shared.m_name == t
                   || string.Equals(PrefabName(item), t, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks in three stages (hands, inventory, then customData) and returns at the first
        /// match. handsOnly stops after the hands stage, which is how Equipped mode differs from
        /// Inventory mode.
        /// </summary>
        private bool IsHornWithPlayer(Player p, bool handsOnly)
        {
            string target = cfgHornItemName.Value;

            // 1) В руке (рог снаряжён — настоящий режим)
            ItemDrop.ItemData right = (ItemDrop.ItemData)RightItemField.GetValue(p);
            ItemDrop.ItemData left = (ItemDrop.ItemData)LeftItemField.GetValue(p);
            if (Matches(right, target) || Matches(left, target))
            {
                Log.LogInfo("[SignalHorn] Рог снаряжён (в руке) — дудим!");
                return true;
            }

            if (handsOnly) return false;

            // 2) В инвентаре
            Inventory inv = p.GetInventory();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (Matches(item, target))
                    {
                        Log.LogInfo("[SignalHorn] Рог в инвентаре — дудим!");
                        return true;
                    }
                }
            }

            // 3) В customData (слот AEI на бэлте и т.п.)
            // m_customData хранит сериализованные String-данные дополнительного инвентаря,
            // но не сами ItemDrop.ItemData, поэтому ищем по подстроке в значении.
            if (p.m_customData != null)
            {
                // This stage uses the untrimmed target with a case-sensitive substring search, so
                // its matching differs from Matches.
                foreach (KeyValuePair<string, string> kv in p.m_customData)
                {
                    if (kv.Value != null && kv.Value.Contains(target))
                    {
                        Log.LogInfo("[SignalHorn] Рог найден в customData (слот AEI) — дудим!");
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The RPC is sent even when the local play is skipped by the cooldown. Each receiver
        /// applies its own cooldown.
        /// </summary>
        public void TriggerHorn()
        {
            if (Player.m_localPlayer == null) return;

            // 1. Проигрываем звук локально
            PlayHornAtPosition(Player.m_localPlayer.transform.position);

            // 2. Отправляем сетевой RPC всем остальным клиентам на сервере
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    0L, // 0 значит всем остальным
                    "RPC_SignalHorn_PlaySound", 
                    Player.m_localPlayer.transform.position);
            }
        }

        public void PlayHornAtPosition(Vector3 position)
        {
            // Example: with a 7 s cooldown, a last play at 10.0 and Time.time at 15.0, the
            // difference 5 is below 7, so the play is skipped. Time.time is measured separately on
            // each client.
            if (Time.time - lastPlay < cfgCooldown.Value)
            {
                Log.LogInfo("[SignalHorn] Кулдаун ещё не прошёл — пропуск.");
                return;
            }

            // The timestamp is set before the coroutine starts, so the cooldown begins even if the
            // file is missing or fails to load.
            lastPlay = Time.time;
            StartCoroutine(PlayHornAudioRoutine(position));
        }

        private IEnumerator PlayHornAudioRoutine(Vector3 position)
        {
            if (string.IsNullOrEmpty(soundFilePath) || !File.Exists(soundFilePath))
            {
                Log.LogWarning("[SignalHorn] Файл horn.wav не найден!");
                yield break;
            }

            if (hornClip == null)
            {
                string url = "file://" + soundFilePath.Replace('\\', '/');
                // The using block disposes the request after the clip has been taken out. The clip
                // itself stays in hornClip for later plays.
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.WAV))
                {
                    yield return www.SendWebRequest();
                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        Log.LogError("[SignalHorn] Ошибка загрузки звука: " + www.error);
                        yield break;
                    }
                    hornClip = DownloadHandlerAudioClip.GetContent(www);
                    Log.LogInfo($"[SignalHorn] Звук загружен. Длина: {hornClip.length:F2} сек");
                }
            }

            if (hornClip == null) yield break;

            // Создаём временный источник звука
            GameObject audioObj = new GameObject("SignalHornAudioSource");
            audioObj.transform.position = position;
            AudioSource audioSource = audioObj.AddComponent<AudioSource>();
            audioSource.clip = hornClip;
            // Clamp01 keeps the volume between 0 and 1, so 1.5 becomes 1 and -0.2 becomes 0.
            audioSource.volume = Mathf.Clamp01(cfgVolume.Value);

            if (cfgGlobalSound.Value)
            {
                // GLOBAL (2D): звук одинаково громкий для всех, где бы ни были
                audioSource.spatialBlend = 0f;
            }
            else
            {
                // 3D: привязан к точке дудка и затухает с расстоянием
                audioSource.spatialBlend = 1f;
                audioSource.minDistance = cfgMinDistance.Value;
                audioSource.maxDistance = cfgMaxDistance.Value;
                // With linear rolloff the sound is at full volume inside minDistance and fades to
                // silence at maxDistance. With 30 and 1000, a listener 515 m away hears about
                // (1000 - 515) / 970 = 0.5 of the volume.
                audioSource.rolloffMode = AudioRolloffMode.Linear;
            }

            audioSource.Play();
            Log.LogInfo("[SignalHorn] Звук запущен. Режим: " +
                (cfgGlobalSound.Value ? "глобальный (все слышат)" : "радиус: " + cfgMaxDistance.Value + " м"));

            // The delay adds 2 s to the clip length so playback ends before the object is removed.
            // A 3.5 s clip is destroyed after 5.5 s.
            Destroy(audioObj, hornClip.length + 2f);
        }

        private void FindAudioFile()
        {
            // Searches every subfolder of the plugins folder. If several horn.wav files exist, the
            // first entry returned is used.
            string[] files = Directory.GetFiles(Paths.PluginPath, "horn.wav", SearchOption.AllDirectories);
            if (files.Length > 0)
            {
                soundFilePath = files[0];
                Log.LogInfo($"[SignalHorn] Найден звуковой файл: {soundFilePath}");
            }
            else
            {
                Log.LogWarning("[SignalHorn] Файл horn.wav не найден в папке plugins!");
            }
        }
    }

    /// <summary>Режим необходимости рога для дудки.</summary>
    public enum HornRequireMode
    {
        Disabled,   // Всегда
        Inventory,  // Рог в инвентаре
        Equipped    // Рог взят в руку
    }
}
