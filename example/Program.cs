// The start: plays the loader's and the game's part for one short session with the plugin. Every
// call here is the stand-in host's (stubs/): a player's keys and console, and one other plugin's
// item. The plugin's own code does the rest.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace ChamberExample
{
    /// <summary>
    /// Aim and Press are public as well as StartSession, so other code can drive a body's inputs
    /// the same way Main does.
    /// </summary>
    public static class Program
    {
        // The loader loads the plugins beside this program, the game loads, Chamber is picked in the
        // lobby and a run starts with it; the tests start their world the same way.
        public static CharacterMaster StartSession(string pluginFolder)
        {
            string game = Path.Combine(pluginFolder, "game");
            // An outer WINMM_OUT is left as it is; only when it is unset does it get pointed at
            // the audio folder under the game folder.
            if (Environment.GetEnvironmentVariable("WINMM_OUT") == null)
            {
                Environment.SetEnvironmentVariable("WINMM_OUT", Path.Combine(game, "audio"));
                // .NET keeps its own copy of the environment outside Windows; the audio device reads the process's.
                if (!OperatingSystem.IsWindows()) setenv("WINMM_OUT", Path.Combine(game, "audio"), 1);
            }
            // This runs in both cases, so a folder named by a preset WINMM_OUT is created too, and
            // an existing folder is left as is.
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("WINMM_OUT"));
            Screen.SetResolution(1920, 1080, true);

            // The game folder becomes the game root and the given folder the plugin path. Start
            // does nothing on a second call in the same process, so plugins load only once.
            BepInEx.Bootstrap.Chainloader.Start(game, pluginFolder);
            // The provider is registered before LoadGame so that the Deadeye item is among the
            // content the game loads. Its ItemDef name, "Deadeye", is what FindItemIndex looks up
            // later.
            ContentManager.collectContentPackProviders += add => add(new ItemContent("example.deadeye", "Deadeye", "ITEM_DEADEYE_NAME"));
            GameHost.LoadGame();
            GameHost.PickSurvivor("Chamber");
            EngineLoop.RunFrames(120);

            CharacterMaster player = GameHost.StartRun("ChamberBody");
            EngineLoop.RunFrames(2);
            return player;
        }

        private static void Main()
        {
            // AppContext.BaseDirectory is the program's own folder, so the plugin DLLs beside the
            // executable are the ones loaded.
            CharacterMaster player = StartSession(AppContext.BaseDirectory);
            CharacterBody body = player.GetBody();
            ItemIndex deadeye = ItemCatalog.FindItemIndex("Deadeye");
            Say($"run started: {body.name}, Deadeye x{player.inventory.GetItemCount(deadeye)}");
            // A grant of -1 shows what the inventory does with a negative count, and the next line
            // prints the count after it.
            player.inventory.GiveItemPermanent(deadeye, -1);
            Say($"after a negative grant: Deadeye x{player.inventory.GetItemCount(deadeye)}");

            CharacterBody monster = GameHost.SpawnMonster("Lemurian", new Vector3(0f, 0f, 15f));
            // This second Lemurian stands 6 m to the right and 30 m ahead. It becomes the target
            // once the first one dies during the Tour De Force shots.
            CharacterBody other = GameHost.SpawnMonster("Lemurian", new Vector3(6f, 0f, 30f));
            var input = body.inputBank;

            Say("Headhunter at the monster");
            Aim(input, monster.corePosition);
            Press(ref input.skill1, input, 20);
            Say($"monster health {monster.healthComponent.health:F0}/{monster.healthComponent.fullHealth:F0}");

            Say("Trademark at the sky (no ground in range)");
            input.aimDirection = Vector3.up;
            Press(ref input.skill2, input, 10);
            Say($"Trademark stock {body.skillLocator.secondary.stock}/{body.skillLocator.secondary.maxStock}: nothing thrown ('too far')");
            Say("Trademark at the ground before the monster");
            // The aim point is 3 m short of the monster at z 15, so the Trademark lands in front
            // of it.
            Aim(input, new Vector3(0f, 0f, 12f));
            Press(ref input.skill2, input, 30);
            EngineLoop.RunFrames(60 * 4);
            Say($"monster health {monster.healthComponent.health:F0}, slowed {monster.HasBuff(RoR2Content.Buffs.Slow80)}");

            Say("Rendezvous at the sky (no ground in range)");
            input.aimDirection = Vector3.up;
            Press(ref input.skill3, input, 10);
            Say("Rendezvous: anchor, then teleport");
            Aim(input, new Vector3(-8f, 0f, 6f));
            Press(ref input.skill3, input, 10);
            EngineLoop.RunFrames(30);
            // A sprite that is missing or destroyed is false under Unity's bool test and prints as
            // "none".
            Say("HUD skill icons: " + string.Join(", ", Array.ConvertAll(UnityEngine.Object.FindObjectsOfType<RoR2.UI.SkillIcon>(),
                icon => icon.iconImage.sprite ? icon.iconImage.sprite.name : "none")) + (body.portraitIcon ? ", a portrait" : ", no portrait"));
            Press(ref input.skill3, input, 10);
            EngineLoop.RunFrames(90);
            Say($"body at {body.transform.position}, barrier {body.healthComponent.barrier:F1}");

            EngineLoop.RunFrames(60); // the Trademark's field ends first
            Say("Tour De Force: equip, scope, five shots at weak points (one each 0.8 s)");
            Press(ref input.skill4, input, 10);
            Press(ref input.skill4, input, 30);
            BuffIndex streak = BuffCatalog.FindBuffIndex("bdChamberTdfStreak");
            for (int i = 0; i < 5; i++)
            {
                // Unity's bool test treats a destroyed monster as gone, so the remaining shots
                // switch to the second one.
                CharacterBody target = monster && monster.healthComponent.alive ? monster : other;
                float before = target.healthComponent.health;
                // The shot aims 0.6 m above the core, the point this script treats as the weak
                // point.
                Aim(input, target.corePosition + Vector3.up * 0.6f);
                Press(ref input.skill1, input, 50);
                // Damage is the drop in health across the 50 frames of the press.
                Say($"shot {i + 1}: {target.name} took {before - target.healthComponent.health:F0}, " +
                    $"streak {target.GetBuffCount(streak)}, alive {target.healthComponent.alive}");
            }
            EngineLoop.RunFrames(60);
            Say($"special stock {body.skillLocator.special.stock}, cooldown {body.skillLocator.special.cooldownRemaining:F1} s");

            Say("console: chamber_cam side, chamber_cam_dist 5");
            RoR2.Console.instance.SubmitCmd(null, "chamber_cam side");
            RoR2.Console.instance.SubmitCmd(null, "chamber_cam_dist 5");
            EngineLoop.RunFrames(10);
            // The camera drawn on top is the one with the highest depth.
            Camera view = Camera.main;
            foreach (Camera c in UnityEngine.Object.FindObjectsOfType<Camera>()) if (c.depth > view.depth) view = c;
            // This falls back to the body's own transform when the body has no model locator or no
            // model.
            Transform model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform : body.transform;
            Vector3 offset = view.transform.position - body.corePosition;
            // The angle is measured in the horizontal plane, between the model's facing and the
            // camera's offset: 0° is straight in front and 180° straight behind. For example,
            // facing (0,0,1) with offset (5,1,0) projects to (5,0,0) and gives 90°, a camera to
            // the side.
            Say($"{view.name} (depth {view.depth}) at {view.transform.position}, {offset.magnitude:F1} m from the survivor's core at "
                + $"{body.corePosition}, {Vector3.Angle(Vector3.ProjectOnPlane(model.forward, Vector3.up), Vector3.ProjectOnPlane(offset, Vector3.up)):F0}° from its facing");
        }

        public static void Aim(InputBankTest input, Vector3 at)
        {
            // The direction is not normalised, so its length is the distance from the bank's aim
            // origin to the point.
            input.aimDirection = at - input.aimOrigin;
        }

        public static void Press(ref InputBankTest.ButtonState key, InputBankTest input, int frames)
        {
            // Press holds the key for half the frames, rounded down, and releases it for the rest:
            // 25 frames give 12 down and 13 up. The key is passed by ref so that the pushes change
            // the field in the input bank itself.
            key.PushState(true);
            EngineLoop.RunFrames(frames / 2);
            key.PushState(false);
            EngineLoop.RunFrames(frames - frames / 2);
        }

        /// <summary>
        /// Debug.Log reaches the console through the log hook that the chainloader adds.
        /// </summary>
        private static void Say(string line) => Debug.Log("[example] " + line);

        /// <summary>
        /// setenv is called only outside Windows, where the process environment has to be set
        /// through this call.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }

    // An item of another plugin, added with that plugin's own content pack: "Deadeye" comes this way.
    public sealed class ItemContent : IContentPackProvider
    {
        /// <summary>
        /// LoadStaticContentAsync fills this pack and GenerateContentPackAsync copies it out, so
        /// the item appears only if they are called in that order.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
        private readonly string itemName, nameToken;
        public string identifier { get; }

        public ItemContent(string identifier, string itemName, string nameToken)
        {
            this.identifier = identifier;
            this.itemName = itemName;
            this.nameToken = nameToken;
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Only the name, name token and tier are set on the new ItemDef.
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = itemName;
            item.nameToken = nameToken;
            item.tier = ItemTier.Tier3;
            pack.itemDefs.Add(new[] { item });
            // Progress jumps straight to done, and yield break ends the step without waiting a
            // frame.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
