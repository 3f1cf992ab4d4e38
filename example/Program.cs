// The start: loads the plug-in as BepInEx does, then plays a short level as the game does. A player
// watches the Empress Angel for four seconds, then turns away.
using System;
using UnityEngine;

Host.LoadPlugin();
Host.AddLevelPoint(new Vector3(-6f, 0f, 8f));
Host.AddLevelPoint(new Vector3(6f, 0f, 16f));
var player = Host.AddPlayer(Vector3.zero, 1);
var angel = Host.SpawnAngel(new Vector3(0f, 0f, 14f));
for (var second = 1; second <= 8 && !player.isDisabled; second++)
{
    var watching = second <= 4;
    Host.Face(player, watching ? angel.transform.position : Vector3.zero - angel.transform.position);
    Host.Run(1f);
    Console.WriteLine($"{second} s: watching {watching}, angel {Vector3.Distance(player.transform.position, angel.transform.position):F1} away, health {player.playerHealth.health}");
}
