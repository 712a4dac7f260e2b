// The host example: loads the plug-in as the game would, wears a Weldaria suit, walks, lets a remote
// player speak, presses the veil key and prints the log and what the components measured.
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using ZenreVex;
using ZenreVex.Example;

string suit = args.Length > 0 ? args[0] : "Weldaria Moonlight Whispers";
Host.Start(Host.TempRoot());
var round = Host.StartSession();
var local = GameHost.SpawnPlayer(true);
var remote = GameHost.SpawnPlayer(false);
Host.Wear(local, suit);
local.walkVelocity = new Vector3(0f, 0f, 1.4f);
local.turnSpeed = 30f;
Host.Frames(120);
local.walkVelocity = Vector3.zero;
local.turnSpeed = 0f;
remote.voicePlayerState.IsSpeaking = true;
remote.voicePlayerState.Amplitude = 0.05f;
Host.Frames(60);
InputAction.Press(Key.F7);
Host.Frames(200);

var model = local.GetComponent<WeldariaBody>()?.replacementModel;
Console.WriteLine("---- summary");
Console.WriteLine("suits: " + string.Join(", ", round.unlockablesList.unlockables.Select(u => u.unlockableName)));
var veil = model ? model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.EndsWith("_Veil")) : null;
Console.WriteLine("worn: " + (model ? model.name : "none") + (veil ? ", veil " + (veil.forceRenderingOff ? "hidden" : "shown") : ""));
if (model)
    foreach (var component in model.GetComponents<MonoBehaviour>())
    {
        var values = component.GetType().GetProperties()
            .Where(p => p.DeclaringType == component.GetType() && (p.Name.StartsWith("Max") || p.Name.EndsWith("Count")))
            .Select(p => p.Name + "=" + p.GetValue(component));
        if (values.Any()) Console.WriteLine(component.GetType().Name + ": " + string.Join(" ", values));
    }
