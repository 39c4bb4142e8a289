// Stands in for the game's player avatar (Assembly-CSharp): PlayerAvatar with its PhotonView, camera,
// visuals (right arm with the grabber, left arm with the flashlight, worn cosmetics), truck check
// and state flags, and the local player's PhysGrabber and PlayerController.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>A player's avatar. Every world holds one per player in the room; the local one is
/// <see cref="instance"/> and has the camera.</summary>
public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar in this world.</summary>
    [ThreadStatic] public static PlayerAvatar instance;

    /// <summary>Every chat line a local avatar sends, in any world (host hook).</summary>
    public static event Action<PlayerAvatar, string> ChatSent;

    public const float EyeHeight = 1.5f;

    public string playerName;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public Camera localCamera;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public RoomVolumeCheck RoomVolumeCheck;

    private void Awake()
    {
        if (isLocal) instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Host: a player's avatar in the current world, standing at <paramref name="position"/>, its
    /// PhotonView owned by <paramref name="actorNumber"/>. The local player's avatar also gets the
    /// camera (tagged MainCamera), the PhysGrabber, the PlayerController and the map tool.
    /// </summary>
    public static PlayerAvatar Create(int actorNumber, string nickName, bool isLocal, Vector3 position)
    {
        var go = new GameObject("PlayerAvatar - " + nickName);
        go.transform.position = position;

        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actorNumber;

        // Children first, so the avatar's fields are set before its Awake.
        var volume = new GameObject("RoomVolumeCheck").AddComponent<RoomVolumeCheck>();
        volume.transform.SetParent(go.transform, false);

        var visualsGo = new GameObject("Visuals");
        visualsGo.transform.SetParent(go.transform, false);
        var visuals = visualsGo.AddComponent<PlayerAvatarVisuals>();

        var rightArmGo = new GameObject("RightArm");
        rightArmGo.transform.SetParent(visualsGo.transform, false);
        rightArmGo.transform.localPosition = PlayerAvatarRightArm.Shoulder;
        var grabber = new GameObject("Grabber");
        grabber.transform.SetParent(rightArmGo.transform, false);
        grabber.transform.localPosition = PlayerAvatarRightArm.HandRest;
        var rightArm = rightArmGo.AddComponent<PlayerAvatarRightArm>();
        rightArm.rightArmTransform = rightArmGo.transform;
        rightArm.grabberTransform = grabber.transform;

        var leftArmGo = new GameObject("LeftArm");
        leftArmGo.transform.SetParent(visualsGo.transform, false);
        leftArmGo.transform.localPosition = new Vector3(-PlayerAvatarRightArm.Shoulder.x, PlayerAvatarRightArm.Shoulder.y, PlayerAvatarRightArm.Shoulder.z);
        var flashlightGo = new GameObject("Flashlight");
        flashlightGo.transform.SetParent(leftArmGo.transform, false);
        flashlightGo.transform.localPosition = new Vector3(-PlayerAvatarRightArm.HandRest.x, PlayerAvatarRightArm.HandRest.y, PlayerAvatarRightArm.HandRest.z);
        var flashlight = flashlightGo.AddComponent<FlashlightController>();
        var leftArm = leftArmGo.AddComponent<PlayerAvatarLeftArm>();
        leftArm.leftArmTransform = leftArmGo.transform;
        leftArm.flashlightController = flashlight;

        var cosmeticsGo = new GameObject("Cosmetics");
        cosmeticsGo.transform.SetParent(visualsGo.transform, false);
        var cosmetics = cosmeticsGo.AddComponent<PlayerCosmetics>();
        cosmetics.previewCosmetics = false;

        visuals.playerAvatarRightArm = rightArm;
        visuals.playerAvatarLeftArm = leftArm;
        visuals.playerCosmetics = cosmetics;

        Camera cam = null;
        if (isLocal)
        {
            var camGo = new GameObject("Camera");
            camGo.tag = "MainCamera";
            camGo.transform.SetParent(go.transform, false);
            camGo.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 70f;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 300f;
        }

        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = nickName;
        avatar.isLocal = isLocal;
        avatar.localCamera = cam;
        avatar.playerAvatarVisuals = visuals;
        avatar.RoomVolumeCheck = volume;
        if (isLocal)
        {
            instance = avatar;
            go.AddComponent<PhysGrabber>();
            go.AddComponent<MapToolController>();
            new GameObject("PlayerController").AddComponent<PlayerController>();
            var meta = MetaManager.instance;
            if (meta != null) cosmetics.SetupCosmetics(false, true, new List<int>(meta.cosmeticEquipped));
        }
        return avatar;
    }

    /// <summary>Host: the avatar of that actor in the current world, or null.</summary>
    public static PlayerAvatar Find(int actorNumber)
    {
        foreach (var a in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
        {
            var view = a.GetComponent<PhotonView>();
            if (view != null && view.OwnerActorNr == actorNumber) return a;
        }
        return null;
    }

    /// <summary>Host: stands the avatar at the point (on the ground).</summary>
    public void SetPosition(Vector3 position)
    {
        transform.position = position;
    }

    /// <summary>Host: turns the avatar (about the vertical axis) to face the point; the camera
    /// looks straight ahead.</summary>
    public void FaceTowards(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude < 1e-6f) return;
        transform.rotation = Quaternion.LookRotation(d);
        if (localCamera != null) localCamera.transform.localRotation = Quaternion.identity;
    }

    /// <summary>Host: aims the camera at a world point.</summary>
    public void AimCamera(Vector3 point)
    {
        if (localCamera == null) return;
        Vector3 d = point - localCamera.transform.position;
        if (d.sqrMagnitude < 1e-6f) return;
        localCamera.transform.rotation = Quaternion.LookRotation(d);
    }

    /// <summary>Host: the camera looks up at the sky, at nobody.</summary>
    public void AimAway()
    {
        if (localCamera == null) return;
        localCamera.transform.rotation = Quaternion.LookRotation(transform.forward * 0.2f + Vector3.up);
    }

    /// <summary>Where the right hand (the grabber) is.</summary>
    public Vector3 RightHandPosition => playerAvatarVisuals.playerAvatarRightArm.grabberTransform.position;

    /// <summary>Where the left hand (the flashlight) is.</summary>
    public Vector3 LeftHandPosition => playerAvatarVisuals.playerAvatarLeftArm.flashlightController.transform.position;

    /// <summary>The upper body (the chest, above the hands).</summary>
    public Vector3 BodyPosition => transform.position + Vector3.up * 1.6f;

    /// <summary>Sends a chat line (it shows over the avatar for everyone).</summary>
    public void ChatMessageSend(string _message)
    {
        if (string.IsNullOrEmpty(_message)) return;
        ChatSent?.Invoke(this, _message);
    }
}

/// <summary>The avatar's visible parts.</summary>
public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatarRightArm playerAvatarRightArm;
    public PlayerAvatarLeftArm playerAvatarLeftArm;
    public PlayerCosmetics playerCosmetics;
}

/// <summary>The right arm: the shoulder and the grabber (the hand); the grabber pose holds the hand
/// out for a while.</summary>
public class PlayerAvatarRightArm : MonoBehaviour
{
    public static readonly Vector3 Shoulder = new Vector3(0.28f, 1.35f, 0f);
    public static readonly Vector3 HandRest = new Vector3(0f, -0.37f, 0.3f);
    public static readonly Vector3 HandReach = new Vector3(0f, -0.29f, 0.42f);

    public Transform rightArmTransform;
    public Transform grabberTransform;
    public float grabberPoseOverrideTimer;

    /// <summary>Holds the hand out for the given seconds.</summary>
    public void GrabberPoseOverride(float time)
    {
        grabberPoseOverrideTimer = Mathf.Max(grabberPoseOverrideTimer, time);
    }

    private void Update()
    {
        if (grabberPoseOverrideTimer > 0f) grabberPoseOverrideTimer = Mathf.Max(0f, grabberPoseOverrideTimer - Time.unscaledDeltaTime);
        if (grabberTransform != null) grabberTransform.localPosition = grabberPoseOverrideTimer > 0f ? HandReach : HandRest;
    }
}

/// <summary>The left arm, holding the flashlight.</summary>
public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public FlashlightController flashlightController;
}

/// <summary>The flashlight in the left hand.</summary>
public class FlashlightController : MonoBehaviour
{
}

/// <summary>The cosmetics an avatar shows: one child object per cosmetic.</summary>
public class PlayerCosmetics : MonoBehaviour
{
    /// <summary>Shows the local save's worn cosmetics on start (the menu's robot).</summary>
    public bool previewCosmetics = true;
    public List<int> cosmeticsShown = new List<int>();

    private void Start()
    {
        var meta = MetaManager.instance;
        if (previewCosmetics && meta != null) SetupCosmetics(false, true, new List<int>(meta.cosmeticEquipped));
    }

    /// <summary>Shows exactly these cosmetics.</summary>
    public void SetupCosmetics(bool _forced, bool _fromMeta, List<int> _cosmetics)
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(transform.GetChild(i).gameObject);
        cosmeticsShown = new List<int>(_cosmetics ?? new List<int>());
        var assets = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
        foreach (int id in cosmeticsShown)
        {
            string name = assets != null && id >= 0 && id < assets.Count && assets[id] != null ? assets[id].name : "Cosmetic " + id;
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
        }
    }

    /// <summary>Colours are not drawn here.</summary>
    public void SetupColors(bool _forced, int[] _colors) { }
}

/// <summary>The local player's grabber: what they hold with the grab beam.</summary>
public class PhysGrabber : MonoBehaviour
{
    [ThreadStatic] public static PhysGrabber instance;

    public bool grabbed;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The local player's movement controller.</summary>
public class PlayerController : MonoBehaviour
{
    [ThreadStatic] public static PlayerController instance;

    public float InputDisableTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>No movement input for the given seconds.</summary>
    public void InputDisable(float time)
    {
        InputDisableTimer = Mathf.Max(InputDisableTimer, time);
    }

    private void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.unscaledDeltaTime);
    }
}
