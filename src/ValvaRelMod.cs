using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using ValvaRel.Sharks;
using ValvaRel.Tools;

[assembly: MelonInfo(typeof(ValvaRel.ValvaRelMod), "ValvaRel", "1.0.0", "ReefWorks")]
[assembly: MelonGame]

namespace ValvaRel;

// The start: MelonLoader makes this class and calls it. The mod's menu page goes to the shark, and every frame
// goes to the shark and the joints.
public class ValvaRelMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        SharkManager.Initialize(Page.Root.CreatePage("ValvaRel", Color.white));
    }

    public override void OnUpdate()
    {
        SharkManager.Update();
    }

    public override void OnFixedUpdate()
    {
        SharkManager.FixedUpdate();
        JointFirm.FixedUpdate();
    }

    public override void OnLateUpdate()
    {
        SharkManager.LateUpdate();
    }
}
