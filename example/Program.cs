// The start: plays the loader's and the game's part around HammerThrow and no more. It builds the
// world, adds the plugin to a GameObject as the loader does, runs frames of 1/50 s, presses the
// keys named on the command line at the game times given (e.g. Mouse2@0.5 Mouse0@1.2 F10@4), and
// prints the plugin's log and, every 0.5 s, where the hammer is, the stamina and each target's
// health, until 5 s after the last press.
using System;
using System.Globalization;
using System.Linq;
using HammerThrow;
using UnityEngine;

const float FrameTime = 0.02f;
var presses = args.Select(arg => arg.Split('@'))
    .Select(parts => (Key: Enum.Parse<KeyCode>(parts[0]), Frame: (int)Math.Round(float.Parse(parts[1], CultureInfo.InvariantCulture) / FrameTime)))
    .ToList();
int lastFrame = presses.Select(p => p.Frame).DefaultIfEmpty(0).Max() + (int)(5f / FrameTime);

var world = new World();
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<HammerThrowPlugin>();
float farthest = 0f;
bool turned = false;

for (int frame = 1; frame <= lastFrame; frame++)
{
    KeyCode[] pressed = presses.Where(p => p.Frame == frame).Select(p => p.Key).ToArray();
    foreach (KeyCode key in pressed) Console.WriteLine($"{Time.time + FrameTime:F2}s press {key}");
    Engine.Frame(FrameTime, pressed);
    Renderer thrown = UnityEngine.Object.FindObjectsOfType<Renderer>().FirstOrDefault(r => r.name == "HammerThrow_Projectile");
    float distance = thrown != null ? (thrown.transform.position - world.Player.m_visEquipment.m_rightHand.position).magnitude : 0f;
    if (thrown == null) (farthest, turned) = (0f, false);
    else if (distance >= farthest) farthest = distance;
    else if (!turned)
    {
        turned = true;
        Console.WriteLine($"{Time.time:F2}s hammer turns back {farthest:F1} m from the hand");
    }
    if (frame % 25 != 0) continue;
    string hammer = thrown != null ? thrown.transform.position.ToString() : world.HammerInstance.activeSelf ? "in hand" : "leaving the hand";
    string motion = world.Player.m_zanim.m_playing != null ? world.Player.m_zanim.m_playing.name : "-";
    Console.WriteLine($"{Time.time:F2}s hammer {hammer}, motion {motion}, stamina {world.Player.m_stamina:F1}, " +
                      $"creature {world.Creature.m_health:F1}, bird {world.Bird.m_health:F1}");
}

UnityEngine.Object.Destroy(loader);
world.Destroy();
