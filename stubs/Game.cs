// Stand-in for the game's own assemblies (PlayMaker and Easy Save 2 as My Winter Car ships them): the game
// cannot run here. The host enters the save states and calls the writer as the game does when it saves;
// both are real methods, not inlined, so that the plugin's Harmony patches take.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public GameObject GameObject { get; set; }
        public FsmState[] States { get; set; }
    }

    public class FsmState
    {
        public FsmState(Fsm fsm) { Fsm = fsm; }

        public string Name { get; set; }
        public Fsm Fsm { get; }

        // The game runs the state's actions here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter() { }
    }
}

public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.Fsm Fsm { get; set; }
}

public class ES2Settings
{
}

public class ES2Writer
{
    // The game opens its save file here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ES2Writer Create(string identifier, ES2Settings settings) { return new ES2Writer(); }
}
