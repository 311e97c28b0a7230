// Game callbacks run as their seat, each camera sees its own seat's things, sounds are
// heard and played as the nearest seat, and the wheel, backpacks and voice act per seat.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakSplitScreen;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using STATUS = CharacterAfflictions.STATUSTYPE;

namespace Tests;

public class ContextTests
{
    static Character CharOf(int seat) => Split.CharOf(seat);

    static float Status(int seat, STATUS s) => CharOf(seat).refs.afflictions.GetCurrentStatus(s);

    // The one T under seat k's copies (or player one's originals).
    static T OfSeat<T>(int seat) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(x => Owners.Of(x) == seat);

    static Character[] Ticked => Bugfix.AllAttachedBugs.Where(kv => kv.Key).Select(kv => kv.Value).ToArray();

    // Runs a call with another seat live and switches back.
    static void As(int seat, System.Action call)
    {
        Ctx.Enter(seat);
        try { call(); } finally { Ctx.Enter(1); }
    }

    // What was live inside a game method: a postfix reads it before the program's finalizers put
    // the caller's seat back.
    static readonly Harmony probes = new("tests.context");
    static readonly HashSet<MethodBase> probed = new();
    static readonly List<(int seat, int rights, bool master)> inside = new();

    static void Probe(MethodBase m)
    {
        if (probed.Add(m)) probes.Patch(m, postfix: new HarmonyMethod(typeof(ContextTests), nameof(Inside)));
        inside.Clear();
    }

    static void Inside() => inside.Add((Ctx.Cur, Net.HostRights, PhotonNetwork.IsMasterClient));

    // Renders a frame and records, for each seat's camera, what the look picks while it renders.
    static List<(int seat, T seen)> WhileRendering<T>(System.Func<T> look, int frames = 1)
    {
        var seen = new List<(int, T)>();
        void Begin(ScriptableRenderContext _, Camera cam)
        {
            int s = Split.SeatOfCamera(cam);
            if (s > 0) seen.Add((s, look()));
        }
        RenderPipelineManager.beginCameraRendering += Begin;
        try { World.Frames(frames); }
        finally { RenderPipelineManager.beginCameraRendering -= Begin; }
        return seen.Skip(seen.Count - Split.Count).OrderBy(x => x.Item1).ToList();
    }

    // ------------------------------------------------------------------ per-seat context

    [Fact]
    public void EachSeatsHudRunsAsThatSeat()
    {
        World.Session(2);
        CharOf(2).refs.afflictions.SetStatus(STATUS.Injury, 0.5f);
        World.Frames(1);
        // each stamina bar reads Character.localCharacter in its Update: seat 2's copy shows seat 2
        float Injury(int seat) => OfSeat<StaminaBar>(seat).afflictions.Single(a => a.afflictionType == STATUS.Injury).size;
        Assert.Equal(0f, Injury(1));
        Assert.Equal(0.5f, Injury(2));
        Assert.Equal(1, Ctx.Cur);
        // the statics it reads are its seat's while it runs, player one's again after
        As(2, () => Assert.Equal((CharOf(2), OfSeat<GUIManager>(2)), (Character.localCharacter, GUIManager.instance)));
        Assert.Equal((CharOf(1), OfSeat<GUIManager>(1)), (Character.localCharacter, GUIManager.instance));
    }

    [Fact]
    public void AThrowingGameCallbackStillGivesTheSeatBack()
    {
        World.Session(2);
        var mine = CharOf(2).refs.afflictions;
        CharOf(2).refs.afflictions = null;   // seat 2's stamina bar throws in its Update
        try { World.Frames(1); }
        finally { CharOf(2).refs.afflictions = mine; }
        Assert.Equal(1, Ctx.Cur);
        World.Frames(1);
        Assert.DoesNotContain(World.Log, l => l.Contains("was still running as player"));
    }

    [Fact]
    public void TheSeatThatOwnsAnObject()
    {
        World.Session(2);
        // under a seat's copy of the rig or HUD: that seat
        Assert.Equal(2, Owners.Of(Split.CamOf(2)));
        Assert.Equal(1, Owners.Of(Split.CamOf(1)));
        // an item goes with whoever holds it, asked again each time
        var item = new GameObject("rope", typeof(PhotonView)).AddComponent<Item>();
        var part = new GameObject("coil").transform;
        part.SetParent(item.transform);
        Assert.Equal(1, Owners.Of(part));
        item.holderCharacter = CharOf(2);
        Assert.Equal(2, Owners.Of(part));
        // a view with no id yet follows whichever seat is running
        var loose = new GameObject("loose", typeof(PhotonView)).transform;
        As(2, () => Assert.Equal(2, Owners.Of(loose)));
        Assert.Equal(1, Owners.Of(loose));
    }

    [Fact]
    public void ACoroutineKeepsTheSeatThatStartedIt()
    {
        World.Session(2);
        // started by a guest on player one's object: the guest's on every later step
        var onPlayerOne = new GameObject("tick nest").AddComponent<TickTrigger>();
        As(2, () => onPlayerOne.StartCoroutine("Latch"));
        World.Frames(2);
        Assert.Equal(new[] { CharOf(2) }, Ticked);
        // started by player one on seat 2's object: the object's owner's
        var onSeatTwo = new GameObject("tick nest 2").AddComponent<TickTrigger>();
        onSeatTwo.transform.SetParent(Split.CamOf(2).transform);
        onSeatTwo.StartCoroutine("Latch");
        World.Frames(2);
        Assert.Equal(new[] { CharOf(2), CharOf(2) }, Ticked);
    }

    [Fact]
    public void WhatTouchesACharacterRunsAsThatCharactersSeat()
    {
        World.Session(2);
        // a trigger entered by seat 2's character, called while player one is live
        var trigger = new GameObject("tick grass").AddComponent<TickTrigger>();
        trigger.tickChance = 1f;
        var body = CharOf(2).gameObject.AddComponent<CapsuleCollider>();
        AccessTools.Method(typeof(TickTrigger), "OnTriggerEnter").Invoke(trigger, new object[] { body });
        World.Frames(2);
        Assert.Equal(new[] { CharOf(2) }, Ticked);
        // a flytrap holding seat 2's character bites as seat 2
        var trap = new GameObject("flytrap").AddComponent<VenusFlyTrap>();
        trap.RPC_BitePlayer(CharOf(2).photonView);
        World.Frames(2);
        Assert.True(Status(2, STATUS.Poison) > 0f);
        Assert.Equal(0f, Status(1, STATUS.Poison));
    }

    [Fact]
    public void AFixtureRunsAgainForEachSeatWithItsOwnTimers()
    {
        World.Session(2);
        Assert.True(Vector3.Distance(CharOf(1).Center, CharOf(2).Center) > 5f);
        var cloud = new GameObject("poison cloud");
        cloud.transform.position = CharOf(2).Center;
        var emitter = cloud.AddComponent<StatusEmitter>();
        emitter.statusType = STATUS.Poison;
        emitter.amount = 0.1f;
        emitter.radius = 2f;
        var counter = AccessTools.FieldRefAccess<StatusEmitter, float>("counter");
        var inZone = AccessTools.FieldRefAccess<StatusEmitter, bool>("inZone");
        counter(emitter) = 0.99f;
        World.Frames(1);
        // seat 2 starts from the fixture's own timer, so its first second is up at once
        Assert.Equal(0.1f, Status(2, STATUS.Poison), 4);
        Assert.Equal(0f, Status(1, STATUS.Poison));
        // the fixture's own values are put back: player one's timer and state
        Assert.Equal(0.99f, counter(emitter));
        Assert.False(inZone(emitter));
        // later runs resume from what seat 2 left, not from the fixture's value
        World.Frames(30);
        Assert.Equal(0.1f, Status(2, STATUS.Poison), 4);
        World.Frames(31);
        Assert.Equal(0.2f, Status(2, STATUS.Poison), 4);
    }

    [Fact]
    public void AreaEffectsReachEveryPlayer()
    {
        World.Session(3);
        for (int k = 1; k <= 3; k++) CharOf(k).transform.position = new Vector3(k, 0f, 0f);
        var go = new GameObject("orb");
        go.transform.position = Vector3.up;
        go.AddComponent<OrbThatMakesYouSleepy>().Tick();
        Assert.All(new[] { 1, 2, 3 }, k => Assert.Equal(0.05f, Status(k, STATUS.Drowsy), 4));

        var mass = go.AddComponent<Action_ApplyMassAffliction>();
        mass.affliction = new Affliction_InfiniteStamina(5f);
        mass.TryAddAfflictionToLocalCharacter(false);
        Assert.All(new[] { 1, 2, 3 }, k => Assert.Single(CharOf(k).refs.afflictions.afflictionList));
        // a forced call is for the local character alone
        mass.TryAddAfflictionToLocalCharacter(true);
        Assert.Equal(new[] { 2, 1, 1 }, new[] { 1, 2, 3 }.Select(k => CharOf(k).refs.afflictions.afflictionList.Count));

        // the aura of player one's character gives everyone within its radius infinite stamina
        CharOf(3).transform.position = new Vector3(30f, 0f, 0f);
        var aura = new Affliction_RadiateInfiniteStam { radius = 5f, character = CharOf(1) };
        aura.UpdateEffectNetworked();
        Assert.Equal(new[] { 3, 2, 1 }, new[] { 1, 2, 3 }.Select(k => CharOf(k).refs.afflictions.afflictionList.Count));
        // and again only when its tick comes round
        aura.UpdateEffectNetworked();
        Assert.Equal(new[] { 3, 2, 1 }, new[] { 1, 2, 3 }.Select(k => CharOf(k).refs.afflictions.afflictionList.Count));
        Assert.IsType<Affliction_InfiniteStamina>(CharOf(2).refs.afflictions.afflictionList.Last());
    }

    // ------------------------------------------------------------- per-view rendering

    [Fact]
    public void EachCameraHidesTheOtherSeatsObjects()
    {
        World.Session(2);
        Renderer Edge(int seat) => OfSeat<GUIManager>(seat).injurySVFX.renderer;
        Edge(1).enabled = Edge(2).enabled = true;
        var seen = WhileRendering(() => (Edge(1).enabled, Edge(2).enabled));
        Assert.Equal(new[] { (1, (true, false)), (2, (false, true)) }, seen);
        // put back after
        Assert.True(Edge(1).enabled && Edge(2).enabled);
    }

    [Fact]
    public void FallAndPassOutEffectsFollowTheirSeat()
    {
        World.Session(2);
        var fall = Object.FindAnyObjectByType<FallPost>().GetComponent<Volume>();
        var pass = Object.FindAnyObjectByType<PassOutPost>().GetComponent<Volume>();
        CharOf(2).data.passOutValue = 0.7f;
        CharOf(1).data.fallSeconds = 1f;
        var seen = WhileRendering(() => (fall.weight, pass.weight), frames: 3);
        Assert.True(seen[0].seen.Item1 > 0f);
        Assert.Equal(0f, seen[0].seen.Item2);
        Assert.Equal((0f, 0.7f), seen[1].seen);
        Assert.True(fall.enabled && pass.enabled);
    }

    [Fact]
    public void EachViewGhostsItsOwnBodyAndHidesItsOwnGhost()
    {
        World.Session(2);
        float Ghosted(int seat) => CharOf(seat).GetComponentInChildren<HideTheBody>().body.sharedMaterial.GetFloat("_VertexGhost");
        Assert.Equal(new[] { (1, (1f, 0f)), (2, (0f, 1f)) }, WhileRendering(() => (Ghosted(1), Ghosted(2))));
        // a dead player's ghost is hidden from that player's own view alone
        var ghost = PhotonNetwork.Instantiate(GameScenes.GhostPrefab, CharOf(2).Center, Quaternion.identity).GetComponent<PlayerGhost>();
        ghost.RPCA_InitGhost(CharOf(2).photonView, CharOf(1).photonView);
        var body = ghost.PlayerRenderers[0];
        Assert.Equal(new[] { (1, true), (2, false) }, WhileRendering(() => body.enabled));
        Assert.True(body.enabled);
    }

    [Fact]
    public void OverlaysAndItemFeaturesShowInTheirOwnSeatsView()
    {
        World.Session(2);
        World.Frames(1);
        // player one's fog overlay gets a copy on player two's camera; each view draws its own
        var fog = Object.FindObjectsByType<CameraQuad>(FindObjectsSortMode.None).Select(q => q.GetComponent<Renderer>()).OrderBy(r => r.name).ToArray();
        Assert.Equal(new[] { "Post Fog", "Post Fog (Player 2)" }, fog.Select(r => r.name));
        Assert.Equal(Split.CamOf(2).transform, fog[1].transform.parent);
        Assert.Equal(new[] { (1, (true, false)), (2, (false, true)) }, WhileRendering(() => (fog[0].enabled, fog[1].enabled)));
        // binoculars held by player two switch their feature on in player two's view only
        var binoculars = PhotonNetwork.InstantiateItemRoom("Binoculars", CharOf(2).Center, Quaternion.identity, true).GetComponent<Item>();
        binoculars.holderCharacter = CharOf(2);
        var manager = binoculars.GetComponent<ItemRenderFeatureManager>();
        var feature = AccessTools.FieldRefAccess<ItemRenderFeatureManager, ScriptableRendererFeature>("rendererFeature")(manager);
        As(2, () => manager.setFeatureActive(true));
        Assert.Equal(new[] { (1, false), (2, true) }, WhileRendering(() => feature.isActive));
        As(2, () => manager.setFeatureActive(false));
        Assert.Equal(new[] { (1, false), (2, false) }, WhileRendering(() => feature.isActive));
    }

    // ------------------------------------------------------------------------ sound

    [Fact]
    public void APlayingSoundIsHeardAsTheNearestSeatHearsIt()
    {
        World.Session(2);
        CharOf(2).data.lookValues = new Vector2(90f, 0f);   // seat 2 looks along +x, player one along +z
        World.Frames(2);
        Transform one = Split.CamOf(1).transform, two = Split.CamOf(2).transform;
        var s = Object.FindAnyObjectByType<SFX_Player>().sources[0];
        s.isPlaying = true;
        s.source.spatialBlend = 1f;
        s.source.transform.position = two.position + two.forward * 3f + two.right;
        World.Frames(1);
        var want = one.position + one.forward * 3f + one.right;
        Assert.True(Vector3.Distance(want, s.source.transform.position) < 0.01f, s.source.transform.position + " should be " + want);
    }

    [Fact]
    public void AGameSoundPlaysAsTheSeatNearestIt()
    {
        World.Session(2);
        World.Frames(1);
        Probe(AccessTools.Method(typeof(SFX_Player), nameof(SFX_Player.PlaySFX)));
        var sfx = ScriptableObject.CreateInstance<SFX_Instance>();
        SFX_Player.PlaySFX(sfx, Split.CamOf(2).transform.position + Vector3.forward);
        SFX_Player.PlaySFX(sfx, Split.CamOf(1).transform.position + Vector3.forward);
        Assert.Equal(new[] { 2, 1 }, inside.Select(x => x.seat));
        Assert.Equal(1, Ctx.Cur);
    }

    // ------------------------------------------------------------------------ extras

    [Fact]
    public void TheWheelFollowsTheSeatsOwnStick()
    {
        var pads = World.Session(2);
        var wheel = OfSeat<BackpackWheel>(2);
        var test = AccessTools.Method(typeof(UIWheel), "TestGamepadInput");
        InputSystem.QueueStateEvent(pads[1], new GamepadState { leftStick = Vector2.up });
        World.Frames(1);
        // player one's stick is idle, so the shared read picks nothing
        test.Invoke(wheel, null);
        Assert.False(wheel.chosenSlice.IsSome);
        As(2, () => test.Invoke(wheel, null));
        Assert.True(wheel.chosenSlice.IsSome);
        Assert.Equal(0, wheel.chosenSlice.Value.slotID);
        // player one's stick is read from the game's own asset
        InputSystem.QueueStateEvent(pads[0], new GamepadState { leftStick = Vector2.right });
        World.Frames(1);
        Assert.Equal(Vector2.right, Split.WheelVector(1));
    }

    [Fact]
    public void BackpacksWorkWithPlayerOnesRights()
    {
        World.Session(2);
        // the visuals run as player one
        Probe(AccessTools.Method(typeof(BackpackVisuals), nameof(BackpackVisuals.RefreshVisuals)));
        As(2, () => { CharOf(2).refs.backpackHandler.backpackVisuals.RefreshVisuals(); Assert.Equal(2, Ctx.Cur); });
        Assert.Equal(1, inside.Single().seat);
        // the sync runs as its seat with host rights lent for the call alone
        var sync = AccessTools.Method(typeof(CharacterBackpackHandler), "LateUpdate");
        Probe(sync);
        As(2, () =>
        {
            sync.Invoke(CharOf(2).refs.backpackHandler, null);
            Assert.Equal((2, 1, true), inside.Single());
            Assert.Equal(0, Net.HostRights);
            Assert.False(PhotonNetwork.IsMasterClient);
            // also when the call throws
            var broken = new GameObject("broken").AddComponent<CharacterBackpackHandler>();
            Assert.ThrowsAny<System.Exception>(() => sync.Invoke(broken, null));
            Assert.Equal(0, Net.HostRights);
        });
    }

    [Fact]
    public void VoiceIsOnlyForPlayerOne()
    {
        World.Session(2);
        var voice = new GameObject("voice").AddComponent<VoiceClientHandler>();
        var assign = AccessTools.Method(typeof(VoiceClientHandler), "LocalPlayerAssigned");
        var assigned = AccessTools.FieldRefAccess<VoiceClientHandler, Player>("localPlayer");
        As(2, () => assign.Invoke(voice, new object[] { CharOf(2).player }));
        Assert.Null(assigned(voice));
        assign.Invoke(voice, new object[] { CharOf(1).player });
        Assert.Equal(CharOf(1).player, assigned(voice));
    }
}
