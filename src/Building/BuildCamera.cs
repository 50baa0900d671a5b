using System;
using HarmonyLib;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace Fenvelor.Building;

// A free camera for building: while the measuring rod is out, a key turns the camera into one that flies around
// your character, up to 20 m away, so plans can be placed and copied easily. The character stays where they stand
// while the camera flies.
internal static class BuildCamera
{
    internal const float Radius = 20f;

    internal const float Speed = 6f;
    internal const float RunSpeed = 15f;
    internal const float GroundClearance = 0.5f;
    internal const float Smoothing = 10f;

    internal const string Section = "Stonelayer";
    internal const string KeyName = "BuildingCameraKey";
    private static ConfigEntry<KeyboardShortcut> key;

    // The configured key, B until Bind has run
    internal static KeyboardShortcut Key => key?.Value ?? new KeyboardShortcut(KeyCode.B);

    // The state lives in the static class, so Stop can switch the camera back to its own
    private static Harmony harmony;
    private static Player owner;
    private static float yaw;
    private static float pitch;
    private static float savedReach;
    private static Vector3 position;
    private static Vector3 velocity;

    /// <summary>
    /// Unity's bool conversion makes a destroyed owner count as inactive.
    /// </summary>
    internal static bool Active => owner;

    internal static void Bind(ConfigFile config)
    {
        if (config is null)
        {
            return;
        }

        key = config.Bind(Section, KeyName, new KeyboardShortcut(KeyCode.B),
            "With the measuring rod out, this key switches the building camera on and off: a camera that flies up to " + (int)Radius + " m from "
            + "your character so plans are easy to place. Your character stays where they stand.");
    }

    internal static void Start()
    {
        try
        {
            // An id of its own, so UnpatchSelf removes only these patches and leaves the tab's
            // patches alone.
            harmony = new Harmony("com.example.fenvelor.buildcamera");
            harmony.Patch(AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera)), prefix: new HarmonyMethod(typeof(BuildCamera), nameof(View)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix: new HarmonyMethod(typeof(BuildCamera), nameof(Controls)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetMouseLook)), prefix: new HarmonyMethod(typeof(BuildCamera), nameof(Look)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnDamaged)), postfix: new HarmonyMethod(typeof(BuildCamera), nameof(Hit)));
        }
        catch (Exception e)
        {
            // Undoes any patches already applied, so the camera is never half installed.
            Stop();
            Jotunn.Logger.LogError("Fenvelor building camera unavailable: " + e);
            return;
        }

        try
        {
            // Patched separately, so the camera still works when only the hint fails.
            harmony.Patch(AccessTools.Method(typeof(KeyHints), nameof(KeyHints.UpdateHints)), postfix: new HarmonyMethod(typeof(BuildCamera), nameof(Hints)));
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("Building camera key hint unavailable: " + e);
        }
    }

    internal static void Stop()
    {
        // Restores the reach before unpatching, with no message.
        End(null);
        try { harmony?.UnpatchSelf(); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Building camera unpatch failed: " + e); }
        harmony = null;
        if (hintRow) { Object.Destroy(hintRow); }
        if (heightRow) { Object.Destroy(heightRow); }
        hintRow = null;
        hintText = null;
        hintShown = null;
        heightRow = null;
        heightText = null;
        heightShown = null;
    }

    // The hint lines under the build menu's own
    internal const string HintOn = "Building camera";
    internal const string HintOff = "Back to character";
    private static GameObject hintRow;
    private static TMP_Text hintText;
    private static string hintShown;
    private static bool hintFailed;
    internal const string HeightHint = "Raise / lower";
    private static GameObject heightRow;
    private static TMP_Text heightText;
    private static string heightShown;

    internal static string HintText(bool flying, string keyName)
    {
        // The mspace tag sets the key name in fixed-width characters, so it lines up like the
        // menu's own key hints.
        return (flying ? HintOff : HintOn) + " <mspace=0.6em> " + keyName + "</mspace>";
    }

    // The height hint, shown while a copy is being placed
    internal static string HeightHintText(string keyName)
    {
        return "Raise / lower <mspace=0.6em> " + keyName + " + scroll</mspace>";
    }

    // After the build menu updates its hints: show the camera's own line under them while the rod is out
    private static void Hints(KeyHints __instance)
    {
        Player player = Player.m_localPlayer;
        // The rows are hidden, not destroyed, when the build hints are off, the rod isn't held or
        // a gamepad is in use.
        if (!(__instance.m_buildHints && __instance.m_buildHints.activeSelf && MeasuringRod.Held(player) && !ZInput.IsGamepadActive()))
        {
            if (hintRow && hintRow.activeSelf)
            {
                hintRow.SetActive(false);
            }
            if (heightRow && heightRow.activeSelf)
            {
                heightRow.SetActive(false);
            }
            return;
        }

        if (!hintRow)
        {
            // After one failure hintFailed stays set, so the copy isn't retried and logged every
            // frame.
            if (hintFailed || !MakeHint(__instance, "Fenvelor_BuildCameraHint", 1, out hintRow, out hintText))
            {
                return;
            }
        }
        string text = HintText(Active, Key.ToString());
        // The text is only assigned when it changes, not on every hint update.
        if (text != hintShown)
        {
            hintText.text = text;
            hintShown = text;
        }
        if (!hintRow.activeSelf)
        {
            hintRow.SetActive(true);
        }
        // The height hint shows only while a copy is being placed
        if (!Blueprints.Pasting)
        {
            if (heightRow && heightRow.activeSelf)
            {
                heightRow.SetActive(false);
            }
            return;
        }
        if (!heightRow)
        {
            // After 2 places this row below the camera row, which sits at 1.
            if (hintFailed || !MakeHint(__instance, "Fenvelor_BlueprintHeightHint", 2, out heightRow, out heightText))
            {
                return;
            }
        }
        string line = HeightHintText(Blueprints.KeyWords(Blueprints.HeightKey));
        if (line != heightShown)
        {
            heightText.text = line;
            heightShown = line;
        }
        if (!heightRow.activeSelf)
        {
            heightRow.SetActive(true);
        }
    }

    // A copy of this menu's Rotate row, in this menu's hint list. A menu whose hints can't be read is left without the line
    // rather than broken, and told about once in the log.
    private static bool MakeHint(KeyHints hints, string name, int after, out GameObject made, out TMP_Text madeText)
    {
        made = null;
        madeText = null;
        // The new row starts with its own text, so its cached text is cleared to make the next
        // update set it.
        if (name == "Fenvelor_BuildCameraHint")
        {
            hintShown = null;
        }
        else
        {
            heightShown = null;
        }

        TextMeshProUGUI rotate = hints.m_buildRotateKey;
        Transform panel = hints.m_buildHints ? hints.m_buildHints.transform : null;
        if (!rotate || !panel || !rotate.transform.IsChildOf(panel))
        {
            return Failed("the Rotate hint isn't in the build hints");
        }

        // Climb from the Rotate key's text to its row in the hint list
        Transform row = rotate.transform;
        // The row is the ancestor whose parent is the hint panel or a layout group.
        while (row.parent && row.parent != panel && !row.parent.GetComponent<LayoutGroup>())
        {
            row = row.parent;
        }
        if (!row.parent)
        {
            return Failed("no hint list found");
        }

        // The path from the row down to the Rotate key's text, to find the copy's text by
        string keyPath = "";
        // Built upward from the text, so a text named Key under Keys in the row gives "Keys/Key",
        // and the path is empty when the text is the row itself.
        for (Transform t = rotate.transform; t != row; t = t.parent)
        {
            keyPath = keyPath.Length == 0 ? t.name : (t.name + "/" + keyPath);
        }
        GameObject copy = Object.Instantiate(row.gameObject, row.parent, false);
        copy.name = name;

        // Place the copy after the Rotate row and drop its Localize components, so its text isn't overwritten
        copy.transform.SetSiblingIndex(Mathf.Min(row.GetSiblingIndex() + after, row.parent.childCount - 1));
        foreach (Localize loc in copy.GetComponentsInChildren<Localize>(true))
        {
            Object.Destroy(loc);
        }

        // Find the copied text by its path and take it out of the localization cache
        Transform own = keyPath.Length == 0 ? copy.transform : copy.transform.Find(keyPath);
        madeText = own ? own.GetComponent<TMP_Text>() : null;
        if (!madeText)
        {
            Object.Destroy(copy);
            return Failed("the copied row has no text");
        }
        if (Localization.instance is not null)
        {
            // Otherwise the localization system could write the Rotate text back into the copy.
            Localization.instance.RemoveTextFromCache(madeText);
        }
        made = copy;
        return true;
    }

    private static bool Failed(string why)
    {
        hintFailed = true;
        Jotunn.Logger.LogWarning("Building camera key hint left out: " + why);
        return false;
    }

    // Keep the camera within the radius around the centre and above the ground
    internal static Vector3 Confine(Vector3 at, Vector3 centre, float radius, float? ground)
    {
        Vector3 offset = at - centre;
        // Squared lengths spare a square root; a point 25 m out with a 20 m radius is pulled in to
        // 20 m in the same direction.
        if (offset.sqrMagnitude > radius * radius)
        {
            at = centre + (offset.normalized * radius);
        }
        // With no ground height the camera is only held within the radius.
        if (ground.HasValue && at.y < ground.Value + GroundClearance)
        {
            at.y = ground.Value + GroundClearance;
        }
        return at;
    }

    // localEulerAngles are 0-360, so a pitch the player aimed at 80 reads back as 280
    internal static float SignedAngle(float degrees)
    {
        // For example, 280 becomes -80 and 30 stays 30.
        return degrees > 180f ? degrees - 360f : degrees;
    }

    private static bool Usable(Player player)
    {
        return player && player == Player.m_localPlayer && MeasuringRod.Held(player) && !player.IsAttached()
            && player.GetDoodadController() is null && !player.InCutscene() && !player.IsTeleporting();
    }

    // The key, only while the player takes input and the piece selection isn't open
    private static bool Pressed(Player player)
    {
        // IsDown is true only on the frame the key goes down, so holding it doesn't switch back
        // and forth.
        return player && Key.IsDown() && player.TakeInput() && !Hud.IsPieceSelectionVisible();
    }

    // GameCamera.UpdateCamera: the key switches the building camera on and off; while it's on, it is flown here
    // instead of the game's own camera update
    private static bool View(GameCamera __instance, float __0)
    {
        Player player = Player.m_localPlayer;
        if (!Active)
        {
            if (!Pressed(player) || !MeasuringRod.Held(player))
            {
                return true;
            }
            if (!Begin(player, __instance))
            {
                return true;
            }
        }
        else
        {
            // A new local player, or one who can no longer use the camera, ends it and gives the
            // camera back to the game this frame.
            if (player != owner || !Usable(player))
            {
                End(null);
                return true;
            }
            if (Pressed(player))
            {
                End(null);
                // Returning true lets the game's own update place the camera this frame.
                return true;
            }
        }
        Fly(__instance, player, __0);
        // False skips GameCamera.UpdateCamera, so only Fly moves the camera while it is on.
        return false;
    }

    private static bool Begin(Player player, GameCamera camera)
    {
        // Checked before Usable so a seated player gets a reason, where Usable alone would fail
        // without one.
        if (player.IsAttached() || player.GetDoodadController() is not null)
        {
            player.Message(MessageHud.MessageType.Center, "Stand up first to use the building camera");
            return false;
        }
        if (!Usable(player))
        {
            return false;
        }

        owner = player;
        // End puts this reach back when the camera ends.
        savedReach = player.m_maxPlaceDistance;
        player.m_maxPlaceDistance = Radius;    // placing from the camera, from up to the limit away
        player.m_autoRun = false;

        Transform at = camera.transform;
        yaw = at.eulerAngles.y;
        // Held within ±89 degrees so the camera never looks straight up or down and flips over.
        pitch = Mathf.Clamp(SignedAngle(at.eulerAngles.x), -89f, 89f);
        velocity = Vector3.zero;
        // The game camera may start beyond the radius, so the start point is confined too.
        position = Confine(at.position, player.m_eye.position, Radius, Ground(at.position));

        player.Message(MessageHud.MessageType.TopLeft,
            "Building camera on: fly with W, A, S and D, Space to go up and Ctrl to go down. Press " + Key + " to go back to your character.");
        return true;
    }

    private static void End(string message)
    {
        Player player = owner;
        // Cleared first, so Active is false even when the player is gone and the reach can't be
        // restored.
        owner = null;
        velocity = Vector3.zero;
        if (!player)
        {
            return;
        }
        player.m_maxPlaceDistance = savedReach;
        if (message is not null)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
    }

    private static float? Ground(Vector3 at)
    {
        return ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(at, out float height) ? height : (float?)null;
    }

    private static void Fly(GameCamera camera, Player player, float dt)
    {
        Vector3 wish = Vector3.zero;
        bool run = false;
        if (player.TakeInput() && !Hud.IsPieceSelectionVisible())
        {
            if (ZInput.GetButton("Forward"))
            {
                wish.z++;
            }
            if (ZInput.GetButton("Backward"))
            {
                wish.z--;
            }
            if (ZInput.GetButton("Left"))
            {
                wish.x--;
            }
            if (ZInput.GetButton("Right"))
            {
                wish.x++;
            }
            if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))
            {
                wish.y++;
            }
            if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"))
            {
                wish.y--;
            }
            Vector2 stick = ZInput.GetJoyLeftStick();
            wish.x += stick.x;
            wish.z += stick.y;
            run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        }

        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        // Forward and sideways follow the full aim, pitch included, while Space and Ctrl move
        // straight up and down in world space.
        Vector3 aim = (rotation * new Vector3(wish.x, 0f, wish.z)) + Vector3.up * wish.y;
        // Only lengths over 1 are cut, so W and D together move at 1, not 1.41, and a half-pushed
        // stick stays slow.
        if (aim.sqrMagnitude > 1f)
        {
            aim.Normalize();
        }
        // Smoothing tied to dt: at 60 frames a second, 1 - e^(-10/60) closes about 15% of the gap
        // each frame.
        velocity = Vector3.Lerp(velocity, aim * (run ? RunSpeed : Speed), 1f - Mathf.Exp(-Smoothing * dt));

        Vector3 next = position + (velocity * dt);
        // The ground is sampled under the next position, not the current one.
        position = Confine(next, player.m_eye.position, Radius, Ground(next));

        camera.transform.SetPositionAndRotation(position, rotation);
        if (camera.m_camera)
        {
            // The game's update is skipped, so the field of view is set here from m_fov.
            camera.m_camera.fieldOfView = camera.m_fov;
        }
        if (camera.m_skyCamera)
        {
            camera.m_skyCamera.fieldOfView = camera.m_fov;
        }
    }

    // While flying, the character gets no movement and none of these action inputs, so they stay where they stand
    private static void Controls(Player __instance, ref Vector3 __0, ref bool __7, ref bool __8, ref bool __9, ref bool __10, ref bool __11)
    {
        if (!Active || __instance != owner)
        {
            return;
        }
        __0 = Vector3.zero;
        __7 = false;
        __8 = false;
        __9 = false;
        __10 = false;
        __11 = false;
    }

    // While flying, the look turns the camera instead of the character
    private static void Look(Player __instance, ref Vector2 __0)
    {
        if (!Active || __instance != owner)
        {
            return;
        }
        yaw += __0.x;
        pitch = Mathf.Clamp(pitch - __0.y, -89f, 89f);
        // Zeroed so the character doesn't turn with the camera.
        __0 = Vector2.zero;
    }

    // Being hit switches it back to the character
    private static void Hit(Player __instance)
    {
        if (Active && __instance == owner)
        {
            // A postfix, so the damage has already been handled when the camera switches back.
            End("You were hit! Back to your character.");
        }
    }
}
