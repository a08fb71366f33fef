/*
 * Stand-in for the game's main scene and content: the object that carries the game, its network,
 * prefab scene, item database and inventory screen, a few items (wood, stone, resin), the player,
 * and a few build pieces with their costs and a box mesh each. It is what the game loads before a
 * world starts; the real game has hundreds of prefabs and their art.
 */
using UnityEngine;

public static class GameScene
{
    /// <summary>Builds the scene's main object; its components wake as the game's do.</summary>
    public static GameObject Load()
    {
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        ItemDrop wood = Item(prefabs, db, "Wood"), stone = Item(prefabs, db, "Stone"), resin = Item(prefabs, db, "Resin");
        ZNetScene scene = main.AddComponent<ZNetScene>();
        GameObject player = Prefab(prefabs, "Player");
        player.AddComponent<Player>();
        scene.m_prefabs.Add(player);
        scene.m_prefabs.Add(Piece(prefabs, "piece_chest_wood", (wood, 10)));
        scene.m_prefabs.Add(Piece(prefabs, "wood_wall", (wood, 2)));
        scene.m_prefabs.Add(Piece(prefabs, "stone_floor", (stone, 6)));
        scene.m_prefabs.Add(Piece(prefabs, "sconce", (wood, 1), (resin, 2)));
        scene.m_prefabs[1].AddComponent<Container>();
        main.AddComponent<Game>().m_playerPrefab = player;
        main.AddComponent<ZNet>();
        main.AddComponent<InventoryGui>();
        main.SetActive(true);
        return main;
    }

    private static GameObject Prefab(GameObject root, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(root.transform, false);
        prefab.AddComponent<ZNetView>();
        return prefab;
    }

    private static ItemDrop Item(GameObject root, ObjectDB db, string name)
    {
        GameObject prefab = Prefab(root, name);
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_itemData.m_dropPrefab = prefab;
        db.m_items.Add(prefab);
        return item;
    }

    private static GameObject Piece(GameObject root, string name, params (ItemDrop Item, int Amount)[] cost)
    {
        GameObject prefab = Prefab(root, name);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = System.Array.ConvertAll(cost, c => new Piece.Requirement { m_resItem = c.Item, m_amount = c.Amount });
        prefab.AddComponent<WearNTear>();
        var mesh = new Mesh { name = name, vertices = Box };
        mesh.SetTriangles(BoxTriangles, 0);
        prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name };
        return prefab;
    }

    private static readonly Vector3[] Box =
    {
        new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0),
        new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1),
    };

    private static readonly int[] BoxTriangles =
    {
        0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5,
    };
}
