// Stand-in for the game's own types: the camera rig, sound, spawning and the world's fixtures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Zorro.Core;

// The player's camera.
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

// Moves the camera rig with the local character and where it looks.
public class MainCameraMovement : Singleton<MainCameraMovement>
{
    private void LateUpdate()
    {
        var me = Character.localCharacter;
        if (!me) return;
        transform.SetPositionAndRotation(me.Center + Vector3.up * 0.6f,
            Quaternion.Euler(-me.data.lookValues.y, me.data.lookValues.x, 0f));
    }
}

// Screen shake and other feedback for the local player.
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public PerlinShake perlin;

    private void Awake() => instance = this;
}

// Shakes the camera it sits on.
public class PerlinShake : MonoBehaviour
{
    private float shake;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(float amount, float duration, float scale) => shake = Mathf.Max(shake, amount);
}

// What the local player is looking at and can interact with.
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    private void Awake() => instance = this;
}

// A quad that covers its camera's view (fog, overlays).
public class CameraQuad : MonoBehaviour
{
    [SerializeField] internal Camera cam;
    [SerializeField] private float distance = 0.5f;

    private void LateUpdate()
    {
        if (cam) transform.SetPositionAndRotation(cam.transform.position + cam.transform.forward * distance, cam.transform.rotation);
    }
}

// The falling effect, weighted by how long the local character has been falling.
public class FallPost : MonoBehaviour
{
    private void Update()
    {
        var me = Character.localCharacter;
        var volume = GetComponent<Volume>();
        if (volume) volume.weight = me && me.data.fallSeconds > 0f ? 1f : 0f;
    }
}

// The passing-out effect, weighted by the local character's pass-out value.
public class PassOutPost : MonoBehaviour
{
    private void Update()
    {
        var me = Character.localCharacter;
        var volume = GetComponent<Volume>();
        if (volume) volume.weight = me ? me.data.passOutValue : 0f;
    }
}

// Switches an item's renderer feature (the binocular view, for one).
public class ItemRenderFeatureManager : MonoBehaviour
{
    public ScriptableRendererFeature rendererFeature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setFeatureActive(bool active)
    {
        if (rendererFeature != null) rendererFeature.SetActive(active);
    }
}

// A sound: its clips and how it plays.
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFromSource(Vector3 position, AudioSource source)
    {
        source.transform.position = position;
        if (clips.Length > 0) source.clip = clips[0];
        source.Play();
    }
}

// Plays sounds on a pool of sources; a source comes free once its sound has played.
public class SFX_Player : MonoBehaviour
{
    [Serializable]
    public class SFX_Source
    {
        public AudioSource source;
        public bool isPlaying;
    }

    public List<SFX_Source> sources = new List<SFX_Source>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SFX_Source PlaySFX(SFX_Instance SFX, Vector3 position)
    {
        var player = FindAnyObjectByType<SFX_Player>();
        var free = player ? player.sources.FirstOrDefault(s => s.source && !s.isPlaying) : null;
        if (free == null || !SFX) return null;
        free.isPlaying = true;
        SFX.PlayFromSource(position, free.source);
        player.StartCoroutine(FreeWhenPlayed(free));
        return free;
    }

    private static IEnumerator FreeWhenPlayed(SFX_Source source)
    {
        while (source.source && source.source.isPlaying) yield return null;
        source.isPlaying = false;
    }
}

// Pings a point in the world from the local player's view.
public class PointPinger : MonoBehaviour
{
    public Character character;
    [SerializeField] private float _timeLastPinged = -10f;

    private void Update()
    {
        if (character && character.IsLocal && character.input.pingIsPressed && Time.time - _timeLastPinged > 0.5f) DoPing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPing()
    {
        var cam = MainCamera.instance;
        if (!cam || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit)) return;
        _timeLastPinged = Time.time;
        GetComponent<PhotonView>().RPC("ReceivePoint_Rpc", RpcTarget.All, hit.point, hit.normal);
    }

    [PunRPC]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 normal) =>
        new GameObject("PointPing", typeof(PointPing)).transform.position = point;
}

// A pinged point.
public class PointPing : MonoBehaviour
{
}

// The voice chat client, given the local player.
public class VoiceClientHandler : MonoBehaviour
{
    private Player localPlayer;

    private void Awake() => Player.OnLocalPlayerAssigned += LocalPlayerAssigned;

    private void OnDestroy() => Player.OnLocalPlayerAssigned -= LocalPlayerAssigned;

    private void LocalPlayerAssigned(Player player) => localPlayer = player;
}

// Something that does something to the character that touches it: a status (injury unless set)
// with its hurt sound, given where that character is local.
public class CollisionModifier : MonoBehaviour
{
    public float damage;
    public CharacterAfflictions.STATUSTYPE statusType;

    private void OnCollisionEnter(Collision collision)
    {
        var character = collision.collider ? collision.collider.GetComponentInParent<Character>() : null;
        if (character && character.IsLocal) Collide(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Character character)
    {
        if (character && damage > 0f) character.refs.afflictions.AddStatus(statusType, damage);
    }
}

// A plant that holds the character it bites for five seconds, poisoning it at the bite and once a
// second after where that character is local, then lets it go, set down 2 m in front of the plant.
public class VenusFlyTrap : MonoBehaviour
{
    [SerializeField] private Character _targetPlayer;
    private float heldFor;

    private void FixedUpdate()
    {
        if (!_targetPlayer) return;
        var was = heldFor;
        heldFor += Time.deltaTime;
        if ((was == 0f || (int)heldFor > (int)was) && _targetPlayer.IsLocal)
            _targetPlayer.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.05f);
        if (heldFor < 5f) return;
        _targetPlayer.transform.position = transform.position + transform.forward * 2f;
        _targetPlayer = null;
    }

    [PunRPC]
    public void RPC_BitePlayer(PhotonView view)
    {
        _targetPlayer = view ? view.GetComponent<Character>() : null;
        heldFor = 0f;
    }
}

// An orb that makes the local character drowsy while they are near it.
public class OrbThatMakesYouSleepy : MonoBehaviour
{
    public Transform orb;
    public Transform fakeBerry;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tick()
    {
        var me = Character.localCharacter;
        if (me && Vector3.Distance(me.Center, orb ? orb.position : transform.position) < 10f)
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.05f);
    }
}

// The fog that closes in over the island.
public class OrbFogHandler : MonoBehaviour
{
    public float currentSize = 500f;
    public bool hasArrived;
    public bool isMoving;
}

// The fog's sphere, its handler's current size around it: the local character outside it is in the
// fog and gets cold.
public class FogSphere : MonoBehaviour
{
    public float ENABLE = 1f;

    private void Update()
    {
        var handler = GetComponentInParent<OrbFogHandler>();
        float size = handler ? handler.currentSize : 0f;
        Shader.SetGlobalFloat("FogEnabled", ENABLE);
        Shader.SetGlobalFloat("_FogSphereSize", size);
        var me = Character.localCharacter;
        if (!me) return;
        me.data.isInFog = ENABLE > 0f && Vector3.Distance(me.Center, transform.position) > size;
        if (me.data.isInFog) me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.05f * Time.deltaTime, playEffects: false);
    }
}

// Puts a tick on a character that walks by.
public class TickTrigger : MonoBehaviour
{
    public float tickChance = 0.1f;

    // Only the local character's own trigger counts; the tick latches on a frame later. There is
    // no chance roll in the stand-in: any chance above zero latches.
    private void OnTriggerEnter(Collider other)
    {
        var c = other ? other.GetComponentInParent<Character>() : null;
        if (c && c == Character.localCharacter && tickChance > 0f) StartCoroutine(Latch());
    }

    private IEnumerator Latch()
    {
        yield return null;
        var me = Character.localCharacter;
        if (me) new GameObject(GameScenes.BugPrefab).AddComponent<Bugfix>().AttachBug(me.photonView.ViewID);
    }
}

// Gives a status to characters within its radius.
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
    public float radius = 1f;
    public bool inZoneWarning;
    public float extraWarningTime;
    private float counter;
    private bool inZone;

    // The local character within the radius gets the status once for every second spent there.
    private void Update()
    {
        var me = Character.localCharacter;
        inZone = me && Vector3.Distance(me.Center, transform.position) <= radius;
        if (!inZone) return;
        counter += Time.deltaTime;
        if (counter < 1f) return;
        counter -= 1f;
        me.refs.afflictions.AddStatus(statusType, amount);
    }
}

// Where characters appear.
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();

    private void Awake() => allSpawnPoints.Add(this);

    private void OnDestroy() => allSpawnPoints.Remove(this);
}

// Spawns the local player's character once the room is there.
public class CharacterSpawner : MonoBehaviour
{
    public enum SpawnFlavor { Elevator, Island }

    public SpawnFlavor flavor;
    private bool hasSpawnedPlayer;
    private bool isSpawningPlayer;
    private bool waitingForIslandInit;
    private float _timeLastLocalSpawnStarted;
    private int _frameMapHandlerStarted = -1;

    public bool CanSpawnCharacters => PhotonNetwork.InRoom && !waitingForIslandInit && !isSpawningPlayer;

    private void Start() => _frameMapHandlerStarted = Time.frameCount;

    private void Update()
    {
        if (!hasSpawnedPlayer && CanSpawnCharacters) SpawnMyPlayerCharacter(flavor, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMyPlayerCharacter(SpawnFlavor spawnFlavor, Transform spawnOverride)
    {
        if (hasSpawnedPlayer || PhotonNetwork.LocalPlayer == null) return;
        isSpawningPlayer = true;
        _timeLastLocalSpawnStarted = Time.time;
        var at = spawnOverride ? spawnOverride : SpawnPoint.allSpawnPoints.Where(p => p).Select(p => p.transform).FirstOrDefault();
        // Bodies can't share one spot: a character arriving where another stands is set 3 m further
        // along the spot's right, as often as it takes.
        var spot = at ? at.position : Vector3.zero;
        var bodies = FindObjectsByType<Character>(FindObjectsSortMode.None);
        while (bodies.Any(c => Vector3.Distance(c.transform.position, spot) < 1f))
            spot += (at ? at.right : Vector3.right) * 3f;
        PhotonNetwork.Instantiate(GameScenes.CharacterPrefab, spot, at ? at.rotation : Quaternion.identity);
        hasSpawnedPlayer = true;
        isSpawningPlayer = false;
    }
}

// The airport's check-in: starts the climb on an island.
public class AirportCheckInKiosk : MonoBehaviour
{
    public void StartGame(int levelIndex) => SceneManager.LoadScene(GameScenes.Island(levelIndex));
}
