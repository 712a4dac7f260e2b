// Stand-in for the game's own code: the player controller, the round with its
// unlockables, enemies and items. Plain behaviour so the plug-in's code runs here.
// Methods that the plug-in patches are real, non-inlined methods doing their plain part.
// Stand-in only: PlayerControllerB.walkVelocity (metres per second, world space) and turnSpeed (degrees per
// second about up): while set, Update moves and turns the player and swings the employee rig's legs and arms.
// GameHost (GameHost.cs) builds the round and the players.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, inTerminalMenu, performingEmote, isFreeCamera;
        public Camera gameplayCamera;
        public Transform cameraContainerTransform, localArmsTransform, localVisor;
        public Light helmetLight;
        public VoicePlayerState voicePlayerState;
        public string voicePlayerName;
        public int currentSuitID;
        public SkinnedMeshRenderer thisPlayerModel;
        public Vector3 walkVelocity;
        public float turnSpeed;
        Dictionary<string, Transform> rig;
        float walkPhase;
        bool walking;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!isPlayerControlled || isPlayerDead) return;
            float dt = Time.deltaTime, speed = walkVelocity.magnitude;
            transform.position += walkVelocity * dt;
            transform.rotation = Quaternion.AngleAxis(turnSpeed * dt, Vector3.up) * transform.rotation;
            if (speed <= 0f && !walking) return;
            walking = speed > 0f;
            // One stride every 1.2 metres; standing still puts the rig back at rest.
            walkPhase = walking ? walkPhase + speed * dt * 2f * Mathf.PI / 1.2f : 0f;
            float swing = Mathf.Sin(walkPhase) * Mathf.Clamp01(speed / 1.5f) * 30f;
            Bend("thigh.L", -swing); Bend("thigh.R", swing);
            Bend("shin.L", Mathf.Abs(swing) * 0.8f); Bend("shin.R", Mathf.Abs(swing) * 0.8f);
            Bend("arm.L_upper", swing * 0.6f); Bend("arm.R_upper", -swing * 0.6f);
        }

        void Bend(string bone, float degrees)
        {
            if (rig == null && thisPlayerModel)
            {
                rig = new Dictionary<string, Transform>();
                foreach (var b in thisPlayerModel.bones) if (b) rig[b.name] = b;
            }
            if (rig != null && rig.TryGetValue(bone, out var t) && t) t.localRotation = Quaternion.Euler(degrees, 0f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate() { }

        /// <summary>
        /// Here the player is only marked dead and no longer controlled. Both arguments are
        /// ignored, whereas the game's own KillPlayer also leaves a body behind when spawnBody is
        /// true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayerAnimation() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDisable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDestroy() { }
    }
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
    public int unlockableType;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, hasBeenMoved;
    public Vector3 placedPosition, placedRotation;
}

[Serializable]
public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public UnlockablesList unlockablesList = new UnlockablesList();
    public DissonanceComms voiceChatModule;

    // The game's own suits: unlocked, type 0, each with its material.
    void Awake()
    {
        Instance = this;
        foreach (var (name, color) in new[] { ("Orange suit", new Color(1f, 0.5f, 0.1f, 1f)), ("Green suit", new Color(0.2f, 0.6f, 0.2f, 1f)), ("Hazard suit", new Color(0.9f, 0.8f, 0.1f, 1f)) })
        {
            var material = new Material(Shader.Find("HDRP/Lit")) { name = name + " material" };
            material.SetColor("_BaseColor", color);
            unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name, suitMaterial = material, alreadyUnlocked = true, hasBeenUnlockedByPlayer = true });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!voiceChatModule) voiceChatModule = FindObjectOfType<DissonanceComms>();
    }

    void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId)
    {
        var material = StartOfRound.Instance.unlockablesList.unlockables[suitId].suitMaterial;
        foreach (var r in new[] { rendererLOD0, rendererLOD1, rendererLOD2 }) if (r) r.sharedMaterial = material;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
}
