// The game's part for trying the plug-in: spawns the local player, loads SkywingCapePlugin on a
// manager object as the loader does, and steps frames of 1/60 s while it reads commands from the
// file named as its argument, or from standard input. "--export-art DIR" instead writes the
// placeholder art and data files into DIR.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using SkywingCape;
using UnityEngine;

if (args.Length == 2 && args[0] == "--export-art")
{
    PlaceholderArt.Export(args[1]);
    return;
}
Paths.ConfigPath = Path.Combine("BepInEx", "config");
Player player = Player.Spawn();
Rigidbody body = player.GetComponent<Rigidbody>();
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<SkywingCapePlugin>();
TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) { continue; }
    if (words[0] == "quit") { break; }
    try { Run(words); }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
    {
        Console.WriteLine("host: bad command or number: " + line);
    }
}
// Quitting destroys the manager object, so the plug-in shuts down.
UnityEngine.Object.Destroy(manager);
Frames.Step(1f / 60f);

void Run(string[] words)
{
    Transform spine2 = Bone(player.transform, "Spine2");
    switch (words[0])
    {
        case "equip": player.GetComponent<VisEquipment>().SetShoulderItem(words.Length > 1 ? words[1] : "SkywingCape"); break;
        case "unequip": player.GetComponent<VisEquipment>().SetShoulderItem(""); break;
        case "walk":
            // Forward for S seconds; on the ground the player stops afterwards, in the air it keeps going.
            float speed = words.Length > 2 ? Number(words[2]) : 4f;
            Step(Number(words[1]), () => body.linearVelocity = player.transform.forward * speed + Vector3.up * body.linearVelocity.y);
            if (player.IsOnGround()) { body.linearVelocity = Vector3.zero; }
            break;
        case "jump": ZInput.Press("Jump"); Step(1f / 60f, null); break;
        case "drop": player.transform.position += Vector3.up * Number(words[1]); break;
        case "turn": player.transform.rotation = Quaternion.AngleAxis(Number(words[1]), Vector3.up) * player.transform.rotation; break;
        case "twist": spine2.localRotation = Quaternion.Euler(0f, Number(words[1]), 0f); break;
        case "wind":
            EnvMan.instance.m_windDir = Quaternion.Euler(0f, Number(words[1]), 0f) * Vector3.forward;
            EnvMan.instance.m_windIntensity = Number(words[2]);
            break;
        case "die": player.SetHealth(0f); break;
        case "wait": Step(Number(words[1]), null); break;
        case "status": Status(); break;
        default: throw new FormatException();
    }
}

float Number(string word) { return float.Parse(word, CultureInfo.InvariantCulture); }

void Step(float seconds, Action eachFrame)
{
    for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)); i++)
    {
        eachFrame?.Invoke();
        Frames.Step(1f / 60f);
    }
}

Transform Bone(Transform under, string name)
{
    return under.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
}

// What the game would show: the cape and its bone, animator state, wing bones, body tilt, and
// which feather and vanilla renderers are drawn.
void Status()
{
    Transform visual = player.transform.Find("Visual");
    string text = "status | player at " + player.transform.position + " yaw " + player.transform.eulerAngles.y.ToString("F1")
        + " | body visual " + visual.localEulerAngles;
    Animator animator = player.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.name == "SWC_ANIMATED_LOCAL_ONLY");
    if (animator == null) { text += " | no animated cape"; }
    else
    {
        string state = new[] { "SWC_Closed", "SWC_Open", "SWC_Flap", "SWC_Glide", "SWC_Close" }
            .FirstOrDefault(s => animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer." + s));
        Transform cape = animator.transform;
        SkinnedMeshRenderer[] feathers = cape.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        feathers[0].GetPropertyBlock(block);
        Color tint = block.GetColor(Shader.PropertyToID("_Color"));
        text += " | cape on " + cape.parent.name + " at " + player.transform.InverseTransformPoint(cape.position)
            + " yaw " + cape.eulerAngles.y.ToString("F1") + " size " + cape.lossyScale.x.ToString("F2")
            + " tint (" + tint.r.ToString("F2") + ", " + tint.g.ToString("F2") + ", " + tint.b.ToString("F2") + ")"
            + " | state " + state + (animator.IsInTransition(0) ? " (fading)" : "")
            + " | wings L01 " + Bone(cape, "SWC_Wing_L_01").localEulerAngles + " R01 " + Bone(cape, "SWC_Wing_R_01").localEulerAngles
            + " L03 " + Bone(cape, "SWC_Wing_L_03").localEulerAngles + " R03 " + Bone(cape, "SWC_Wing_R_03").localEulerAngles
            + " | feathers drawn " + feathers.Count(f => f.enabled && !f.forceRenderingOff)
            + " | Pin25 displays on " + cape.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.enabled && r.gameObject.activeInHierarchy);
    }
    Renderer[] vanilla = player.GetComponentsInChildren<Renderer>(true).Where(r => r.transform.parent == visual && r.name != "Body").ToArray();
    text += " | vanilla drawn " + vanilla.Count(r => r.enabled && !r.forceRenderingOff) + "/" + vanilla.Length;
    Console.WriteLine(text);
}
