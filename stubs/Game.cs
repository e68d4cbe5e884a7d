// Stand-in for the game's own types that the plug-in uses: Character, Humanoid, Player (with
// Player.Spawn, which builds the local player as the game would), VisEquipment with its vanilla
// shoulder cape, EnvMan's wind and ZInput's buttons.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected GameObject m_visual;
    private float m_health = 100f;

    /// <summary>The feet stand at the ground plane y = 0.</summary>
    public bool IsOnGround() { return transform.position.y <= 0.001f; }
    public bool IsDead() { return m_health <= 0f; }
    public void SetHealth(float health) { m_health = health; }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly string[] Armature = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" };
    private static readonly float[] BoneHeights = { 1.0f, 0.1f, 0.15f, 0.15f, 0.15f, 0.1f };

    /// <summary>
    /// Builds the local player: root with Player, VisEquipment and Rigidbody; child "Visual" with
    /// the armature and a body mesh bound to it; and the game's EnvMan.
    /// </summary>
    public static Player Spawn()
    {
        new GameObject("_GameMain").AddComponent<EnvMan>();
        GameObject root = new GameObject("Player");
        Player player = root.AddComponent<Player>();
        root.AddComponent<VisEquipment>();
        root.AddComponent<Rigidbody>();
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(root.transform, false);
        player.m_visual = visual;
        Transform parent = visual.transform;
        List<Transform> bones = new List<Transform>();
        for (int i = 0; i < Armature.Length; i++)
        {
            Transform bone = new GameObject(Armature[i]).transform;
            bone.SetParent(parent, false);
            bone.localPosition = new Vector3(0f, BoneHeights[i], 0f);
            bones.Add(bone); parent = bone;
        }
        GameObject body = new GameObject("Body");
        body.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        // Two vertices at each bone, bound to it alone.
        Mesh mesh = new Mesh { name = "Body" };
        mesh.vertices = bones.SelectMany(b => new[] { b.position + Vector3.left * 0.2f, b.position + Vector3.right * 0.2f }).ToArray();
        mesh.boneWeights = Enumerable.Range(0, bones.Count * 2).Select(i => new BoneWeight { boneIndex0 = i / 2, weight0 = 1f }).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
        skin.sharedMesh = mesh; skin.bones = bones.ToArray();
        m_localPlayer = player;
        return player;
    }

    /// <summary>Jump pressed on the ground lifts off with the next frame's physics.</summary>
    private void Update()
    {
        if (!ZInput.GetButtonDown("Jump") || !IsOnGround() || IsDead()) { return; }
        Rigidbody body = GetComponent<Rigidbody>();
        Vector3 v = body.linearVelocity;
        v.y = 8f;
        body.linearVelocity = v;
    }
}

public class VisEquipment : MonoBehaviour
{
    private string m_shoulderItem = "";
    private List<GameObject> m_shoulderItemInstances;

    /// <summary>Any shoulder item wears the vanilla cape model; "" takes it off.</summary>
    public void SetShoulderItem(string itemName)
    {
        if (m_shoulderItemInstances != null) { m_shoulderItemInstances.ForEach(Object.Destroy); }
        m_shoulderItemInstances = null;
        m_shoulderItem = itemName ?? "";
        if (m_shoulderItem.Length != 0) { m_shoulderItemInstances = new List<GameObject> { CreateCape() }; }
    }

    /// <summary>
    /// The vanilla cape: a 7x7 grid 0.6 m wide and 1 m long hanging behind the back from the
    /// shoulders, skinned to Spine2, with a Cloth.
    /// </summary>
    private GameObject CreateCape()
    {
        Transform visual = transform.Find("Visual");
        Transform spine2 = visual.GetComponentsInChildren<Transform>(true).First(t => t.name == "Spine2");
        GameObject cape = new GameObject(m_shoulderItem);
        cape.transform.SetParent(visual, false);
        Mesh mesh = new Mesh { name = "MageCape" };
        Vector3[] vertices = new Vector3[49];
        for (int row = 0; row < 7; row++)
        {
            for (int col = 0; col < 7; col++)
            {
                vertices[row * 7 + col] = new Vector3(-0.3f + 0.1f * col, 1.45f - row / 6f, -0.14f - 0.1f * row / 6f);
            }
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        mesh.boneWeights = vertices.Select(v => new BoneWeight { weight0 = 1f }).ToArray();
        mesh.bindposes = new[] { spine2.worldToLocalMatrix * cape.transform.localToWorldMatrix };
        SkinnedMeshRenderer skin = cape.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh; skin.bones = new[] { spine2 };
        cape.AddComponent<Cloth>();
        return cape;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>The direction the wind blows toward, and its strength 0..1; the host sets them.</summary>
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity;

    private void Awake() { instance = this; }
    public Vector3 GetWindDir() { return m_windDir; }
    public float GetWindIntensity() { return m_windIntensity; }
}

public static class ZInput
{
    private static readonly Dictionary<string, int> DownInFrame = new Dictionary<string, int>();

    /// <summary>The button goes down in the next frame, and only in it.</summary>
    public static void Press(string button) { DownInFrame[button] = Time.frameCount + 1; }
    public static bool GetButtonDown(string button) { return DownInFrame.TryGetValue(button, out int frame) && frame == Time.frameCount; }
}
