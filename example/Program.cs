// The host's part in its shortest form: BepInEx loads the plug-in, the game builds its level and
// runs its frames, and each typed command plays one of the game's events (see README.md).
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;

// Printed whenever a command is unknown, its arguments fail the guard of its case, or its value
// cannot be converted.
const string Usage = "Commands: enemy TIER NAME | wait SECONDS | map on|off | despawn ID | kill ID | noise RADIUS | menu on|off | host | client | set KEY VALUE | quit";

var plugin = Chainloader.LoadPlugin(typeof(EnemyTimer.Plugin));
LevelGenerator.Generate();
// Runs ten frames of 0.02 s so the new objects start and the panels move before the first
// printout.
Frames(0.2f);
Print();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // A count of three keeps everything after the second word together, so "enemy 2 Big Bird"
    // gives "enemy", "2" and "Big Bird", and a set value may hold spaces.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    // An absent argument becomes "", which no guard below accepts, so the command falls through to
    // the usage text.
    var arg = words.Length > 1 ? words[1] : "";
    var director = EnemyDirector.instance;
    bool handled;
    try
    {
        // Each case checks its arguments in its when clause and runs only if they pass; a tier
        // from 1 to 3 becomes Difficulty1 to Difficulty3 through tier - 1, and a despawn or kill
        // id must match the view id of an enemy in enemiesSpawned.
        handled = words.FirstOrDefault() switch
        {
            "enemy" when words.Length == 3 && int.TryParse(arg, out var tier) && tier >= 1 && tier <= 3 =>
                Do(() => director.Spawn((EnemyParent.Difficulty)(tier - 1), words[2])),
            "wait" when Number(arg, out var seconds) && seconds >= 0f => Do(() => Frames(seconds)),
            "map" when arg is "on" or "off" => Do(() => MapToolController.instance.held = arg == "on"),
            "despawn" or "kill" when int.TryParse(arg, out var id) && director.enemiesSpawned.FirstOrDefault(e => e.photonView.ViewID == id) is { } enemy =>
                Do(() => enemy.DespawnRPC(words[0] == "kill")),
            "noise" when Number(arg, out var radius) => Do(() => director.SetInvestigate(new Vector3(), radius)),
            "menu" when arg is "on" or "off" => Do(() => MenuPage.instance.gameObject.SetActive(arg == "on")),
            "host" or "client" when words.Length == 1 => Do(() => PhotonNetwork.IsMasterClient = words[0] == "host"),
            "set" when words.Length == 3 && plugin.Config.Values.FirstOrDefault(e => e.Definition.Key == arg) is { } entry =>
                Do(() => entry.SetSerializedValue(words[2])),
            _ => false,
        };
    }
    catch (FormatException)
    {
        // Thrown by SetSerializedValue when the value does not convert to the entry's type, as
        // with "set NameLimit abc", and shown as an unknown command.
        handled = false;
    }
    if (!handled)
    {
        Console.WriteLine(Usage);
        continue;
    }
    // A wait has already run its own frames; every other command gets 0.2 s so its effect reaches
    // the HUD before printing.
    if (words[0] != "wait")
        Frames(0.2f);
    Print();
}

// Turns a statement into a true result, so an arm of the switch expression can run it.
static bool Do(Action action)
{
    action();
    return true;
}

// Invariant culture, so "1.5" parses the same whatever the machine's locale.
static bool Number(string text, out float value) =>
    float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

// Unity's frames at 50 per second of game time.
static void Frames(float seconds)
{
    // Rounds to whole frames: "wait 1" runs 50 frames, while "wait 0.01" gives Math.Round(0.5),
    // which rounds to even, so 0 frames.
    for (var i = (int)Math.Round(seconds / 0.02f); i > 0; i--)
        PlayerLoop.RunFrame(0.02f);
}

static void Print()
{
    var hud = HUDCanvas.instance.transform.Find("HUD/Game Hud");
    // "shown" only when the panel sits exactly on its show position, so a panel still sliding
    // counts as hidden; "missing" when the child or its SemiUI is absent.
    string Shown(string name) => hud.Find(name)?.GetComponent<SemiUI>() is { } ui
        ? (ui.showPosition == ui.transform.localPosition ? "shown" : "hidden") + $" at {ui.showPosition}" : "missing";
    // Gives null when the path or the text component is missing, which the ?. in the callers print
    // as empty.
    TextMeshProUGUI Text(string path) => hud.Find(path)?.GetComponent<TextMeshProUGUI>();

    Console.WriteLine($"[{Time.time:0.00}s] level timer: {Text("EnemyTimer Level Timer")?.text} ({Shown("EnemyTimer Level Timer")})");
    Console.WriteLine($"  respawn message: \"{Text("EnemyTimer Respawn Message")?.GetParsedText()}\" ({Shown("EnemyTimer Respawn Message")})");
    var list = hud.Find("EnemyTimer Enemy List");
    var header = Text("EnemyTimer Enemy List/EnemiesHeader");
    var names = Text("EnemyTimer Enemy List/EnemyNames");
    // Unity's conversion of objects to bool: the list is printed only when its panel and both text
    // children exist.
    if (list && header && names)
    {
        Console.WriteLine($"  enemy list: {Shown("EnemyTimer Enemy List")}, header \"{(header.enabled ? header.text : "")}\", y {list.GetComponent<SemiUI>().showPosition.y:0.0}, font {names.fontSize:0.0}");
        // Names and times are separate texts whose lines pair up by index; a row without a
        // matching time prints blank.
        var times = Text("EnemyTimer Enemy List/RespawnTimes").GetParsedText().Split('\n');
        var rows = names.GetParsedText().Split('\n');
        // Stops at the first empty row, so a trailing newline in the names text adds no line.
        for (var i = 0; i < rows.Length && rows[i] != ""; i++)
            Console.WriteLine($"    {rows[i],-16} {(i < times.Length ? times[i] : "")}");
    }
    var level = LevelUI.instance;
    Console.WriteLine($"  level number: offset {level.transformOffset.localPosition}, moon {level.objectMoon.transform.localPosition}");
}
