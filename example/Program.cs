using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using ValvaRel.Example;

// Loads the mod, builds a level with FluidLab water and the player in it, puts a shark in the water from the mod's
// menu and plays 40 seconds, printing the mod's log, the player's health as it changes and when she is held limp.
Host.Start();
RigManager player = Host.Load();
Host.Menu<FunctionElement>("Put a shark in the water").Press();
float health = player.health.curr_Health;
bool limp = false;
Host.Run(40f, () =>
{
    string now = UnityEngine.Time.time.ToString("F2").PadLeft(6) + " s: ";
    if (player.health.curr_Health != health)
    {
        health = player.health.curr_Health;
        System.Console.WriteLine(now + "the player's health is " + health.ToString("F1"));
    }
    if (player.physicsRig.ragdolled != limp)
    {
        limp = player.physicsRig.ragdolled;
        System.Console.WriteLine(now + (limp ? "the shark holds her, limp, in its jaws" : "the shark lets go; she stands up"));
    }
    return false;
});
