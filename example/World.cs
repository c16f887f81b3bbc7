using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// The host's part: the game's world made of the stand-ins, and the plug-in loaded into it as
    /// the loader does.
    /// </summary>
    public static class World
    {
        public static readonly string[] Ingredients = { "FreezeGland", "Crystal", "WolfClaw", "Obsidian", "LinenThread", "DragonTear", "MeadHealthMinor", "MeadStaminaMinor", "LoxPelt" };
        public static GameObject Prefabs;
        public static PortablePals.Plugin Plugin;
        public static Player Player;

        /// <summary>
        /// The start scene with its item database, the plug-in with the given other plug-ins beside
        /// it, the vanilla prefabs announced, and then the main scene with the local player.
        /// </summary>
        public static void Load(params string[] otherPlugins)
        {
            SceneManager.LoadScene("start");
            Prefabs = new GameObject("Prefabs");
            Prefabs.SetActive(false);
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>().m_prefabs.Add(Prefab("piece_workbench", typeof(CraftingStation)));
            game.AddComponent<MessageHud>();
            game.AddComponent<InventoryGui>();
            NewObjectDB();

            Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new BepInEx.PluginInfo();
            foreach (string id in otherPlugins) Chainloader.PluginInfos[id] = new BepInEx.PluginInfo();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<PortablePals.Plugin>();
            Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();

            SceneManager.LoadScene("main");
            NewObjectDB();
            Player = Spawn(Prefab("Player", typeof(ZNetView), typeof(Player), typeof(ZSyncAnimation), typeof(Animator)), Vector3.zero).GetComponent<Player>();
            Player.m_eye = new GameObject("eye").transform;
            Player.m_eye.position = new Vector3(0, 1.6f, 0);
            Player.m_localPlayer = Player;
        }

        /// <summary>
        /// A new item database holding the ingredients, as each scene brings one.
        /// </summary>
        public static ObjectDB NewObjectDB()
        {
            var go = new GameObject("_ObjectDB");
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(Ingredients.Select(name => ObjectDB.instance?.GetItemPrefab(name) ?? Prefab(name, typeof(ItemDrop))));
            go.SetActive(true);
            return db;
        }

        /// <summary>
        /// A prefab: an inactive object that the game copies, known to ZNetScene.
        /// </summary>
        public static GameObject Prefab(string name, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            foreach (System.Type type in components) go.AddComponent(type);
            ZNetScene.instance?.m_prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// A creature prefab with a coloured body, as a boar or wolf has.
        /// </summary>
        public static GameObject CreaturePrefab(string name, params System.Type[] extra)
        {
            GameObject prefab = Prefab(name, new[] { typeof(ZNetView), typeof(Character), typeof(BaseAI), typeof(Tameable), typeof(Rigidbody) }.Concat(extra).ToArray());
            prefab.GetComponent<Character>().m_name = name;
            prefab.GetComponent<Character>().m_health = 100f;
            prefab.GetComponent<Rigidbody>().mass = 60f;
            var body = new GameObject("body");
            body.transform.SetParent(prefab.transform);
            body.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material(name + "_mat") };
            return prefab;
        }

        public static GameObject Spawn(GameObject prefab, Vector3 position)
        {
            return Object.Instantiate(prefab, position, Quaternion.identity, null);
        }

        /// <summary>
        /// A creature the player has tamed and named, in front of the player, aimed at.
        /// </summary>
        public static Character SpawnTamed(GameObject prefab, string tamedName, int level, float distance = 5f)
        {
            Character creature = Spawn(prefab, new Vector3(0, 0, distance)).GetComponent<Character>();
            creature.m_tamed = true;
            creature.m_level = level;
            creature.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            creature.m_nview.GetZDO().Set(ZDOVars.s_level, level);
            creature.GetComponent<Tameable>().SetText(tamedName);
            Player.m_aimedAt = creature.gameObject;
            return creature;
        }

        /// <summary>
        /// A new stone of the given kind, full durability, in the player's right hand.
        /// </summary>
        public static ItemDrop.ItemData GiveStone(string stone)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(stone).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_durability = item.GetMaxDurability();
            Player.GetInventory().AddItem(item);
            Player.EquipItem(item);
            return item;
        }

        /// <summary>
        /// The player swings what is in the right hand, as the attack button does.
        /// </summary>
        public static bool Swing()
        {
            return Player.StartAttack(null, false);
        }
    }
}
