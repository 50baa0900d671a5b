/*
 * Builds and runs the in-game panel for one guard shrine, with three tabs: hunting settings
 * (radius, weapon, ammo, key, spawners, raid), up to eight Hearthguard rows, and up to six output
 * chests. OpenPost creates the single active instance and BuildPost makes every control once.
 * After that, Update re-reads the shrine's ZDO through RefreshPost every half second, and it
 * closes the panel on death, Escape, distance or an invalid shrine. Only the radius is a draft:
 * Apply tags a command with a Guid held in pending until Completed matches it or 12 seconds pass.
 * The other buttons send commands at once and never wait for a reply.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Vault;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Guarding;

internal sealed class GuardPanel : MonoBehaviour
{
    /// <summary>
    /// Panel layout in UI units; the y values are positions of rows and controls within the panel
    /// or its tab pages.
    /// </summary>
    internal const float Height = 550f, ButtonY = -229f, StatusY = -188f, TabY = 100f, InfoSize = 14f, WorkY = 219f;
    const float CountsY = 172f, Left = -307f, RowTop = 49f, RowPitch = 46f, RowHeight = 44f, ListWidth = 614f, ListHeight = 184f;
    const float HuntLeft = -250f, RadiusY = 57f, WeaponY = 17f, AmmoY = -23f, SpawnerY = -63f, SpawnerTextY = -100f, RaidY = -146f;
    internal const string Saved = "Changes saved.";
    const string RadiusTip = "How far from the shrine the Hearthguards patrol and fight: 10–50 m, up to 200 m with a Hearthguard watchtower. In a raid that covers the shrine they fight through the raid's whole area.";
    const string WeaponTip = "Every Hearthguard here hits with this weapon's damage, and a stronger weapon gives them more health. Hold a melee weapon, a bow, a crossbow or a staff that deals damage and use the shrine to fit it. It never wears. The red cross gives it back.";
    const string AmmoTip = "A bow needs arrows and a crossbow needs bolts: hold them and use the shrine. One is taken and it is never used up. Each shot hits with the weapon's damage plus the arrow's or bolt's, from up to 18 m. Staffs and melee weapons need none.";
    const string KeyTip = "The Hearthguards clear the dungeons whose entrance is inside the radius, nearest first. A dungeon key (the Swamp key) put in here opens a locked gate when they need to get in. It is never used up; the red cross gives it back.";
    /// <summary>
    /// Unity's overloaded bool makes a destroyed instance count as absent, so this is true only
    /// while a live panel is active and enabled.
    /// </summary>
    internal static bool Visible => active && active.isActiveAndEnabled;
    internal static GuardPost SelectedPost => Visible ? active.post : null;
    /// <summary>
    /// Filled by HaulerUI.Tabs: index 0 is Hunting, 1 is Hearthguards, 2 is Storage.
    /// </summary>
    readonly GameObject[] pages = new GameObject[3];
    /// <summary>
    /// Eight fighter rows match the cap of 8 in RefreshFighters' Clamp, and the six storage rows
    /// below match the loops in BuildPost and RefreshStorage.
    /// </summary>
    readonly Text[] fighterLabels = new Text[8];
    readonly Button[] follow = new Button[8], sendTo = new Button[8];
    /// <summary>
    /// The last radius warning this panel wrote to status, kept so DraftChanged clears only its own
    /// warning and leaves other messages in place.
    /// </summary>
    string validation = "";
    readonly Text[] storageLabels = new Text[6];
    readonly Button[] assign = new Button[6], unassign = new Button[6], filter = new Button[6];
    static readonly string SpawnerTip = "A Hearthguard spawner inside the radius brings the creature of the trophy fitted to it, for the Hearthguards to fight: "
        + GuardSpawner.Rate + ", while a Hearthguard is home and healthy. Up to 2 per shrine. A war drum gives the creatures 1 or 2 stars, for more loot.";
    /// <summary>
    /// Sort order for the groups in Counts; these are the lower-cased results of Activity, with
    /// "empty" and "idle" standing for the remapped "Vacant" and "Idle (work off)". Words not
    /// listed sort after all of them.
    /// </summary>
    static readonly string[] Order = { "fighting", "answering the raid", "clearing a dungeon", "following", "away guarding", "picking up loot",
        "going to a chest", "healing", "patrolling", "handing over items", "recovering items", "idle", "empty" };
    /// <summary>
    /// The one open panel; OpenPost replaces it and OnDestroy clears it.
    /// </summary>
    static GuardPanel active;
    GuardPost post;
    Text counts, status, weaponText, ammoText, spawnerText, raidText, keyName;
    Button apply, close, weaponCross, ammoCross, keyCross;
    InputField radiusInput;
    Button[] tabs;
    RectTransform fighterList;
    /// <summary>
    /// next is the unscaled time of the next refresh; statusUntil is when a timed status clears, 0
    /// meaning it stays; sentAt is when the pending save was sent.
    /// </summary>
    float next, statusUntil, sentAt;
    /// <summary>
    /// sentRadius and sentRevision are copied into the baseline only when the save succeeds.
    /// </summary>
    int baselineRadius, sentRadius;
    long baselineRevision, sentRevision;
    /// <summary>
    /// pending is the in-flight save, Guid.Empty when none. lastSent is the newest request from a
    /// save, Follow or Send button, and it stays set after pending clears.
    /// </summary>
    Guid pending, lastSent;

    /// <summary>
    /// True only while a panel exists and the request is non-empty and equal to the newest request
    /// this panel sent.
    /// </summary>
    internal static bool Quiet(Guid request) => active && request != Guid.Empty && active.lastSent == request;

    internal static void Close()
    {
        // DestroyImmediate runs OnDestroy now, so the old panel unsubscribes, clears active and
        // calls HaulerInput.Refresh before OpenPost sets up the replacement, not at the end of the
        // frame.
        if (active) DestroyImmediate(active.gameObject);
    }

    internal static void OpenPost(GuardPost post)
    {
        // No panel for a missing post, a headless instance, or when Jotunn has no front GUI
        // canvas.
        if (!post || Jotunn.Managers.GUIManager.IsHeadless() || !Jotunn.Managers.GUIManager.CustomGUIFront) return;
        GuardSelection.Cancel();
        Close();
        GameObject root = HaulerUI.Root("Fenvelor guard post", 700f, Height);
        active = root.AddComponent<GuardPanel>();
        active.post = post;
        HaulerInput.Capture();
        // Subscribed before building, because a throwing BuildPost destroys the root at once. Its
        // OnDestroy then removes this handler and clears active before the exception is rethrown.
        if (GuardNetwork.Instance) GuardNetwork.Instance.Completed += active.Completed;
        try { active.BuildPost(); }
        catch { DestroyImmediate(root); throw; }
    }

    /// <summary>
    /// HaulerUI.Label positions by centre, so half the width is added to put the left edge at left:
    /// left -307 and width 614 give a centre of 0.
    /// </summary>
    static Text LeftLabel(Transform parent, string text, float left, float y, float width, float height = 30f, int size = 16)
        => HaulerUI.Label(parent, text, left + width * .5f, y, width, height, size);

    /// <summary>
    /// x just right of a label's text plus a 9-unit gap. A preferred width under 10 (text not yet
    /// laid out) uses fallback instead: left -250 with width 80 gives -161.
    /// </summary>
    static float After(Text label, float left, float fallback)
    {
        float width = label.preferredWidth;
        return left + (width < 10f ? fallback : width) + 2f + 7f;
    }

    static Button Cross(Transform parent, float x, float y, Action clicked)
    {
        Button button = HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
        // The ✕ glyph is tinted with HaulerPanel.Cross.
        button.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
        return button;
    }

    /// <summary>
    /// Moves the anchors to the parent's top centre but keeps the same anchoredPosition numbers, so
    /// y = -25 is measured down from the top of the scroll content rather than from its centre.
    /// This keeps rows in place when RefreshFighters resizes the list.
    /// </summary>
    static T Top<T>(T control) where T : Component
    {
        RectTransform rect = (RectTransform)control.transform;
        Vector2 position = rect.anchoredPosition;
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
        rect.anchoredPosition = position;
        return control;
    }

    /// <summary>
    /// Upper bound for the radius, from the shrine's ZDO; 50 when the post or its view is missing
    /// or invalid.
    /// </summary>
    float Limit => post && post.View && post.View.IsValid() ? GuardAttachment.RadiusLimit(post.View.GetZDO()) : 50f;

    /// <summary>
    /// Order matters here. The radius listener is added before status exists, and DraftChanged
    /// returns early until it does. Load runs only after status, apply and close exist, ShowPage
    /// needs apply and close, and RefreshPost fills every text last.
    /// </summary>
    void BuildPost()
    {
        ZDO z = post.View.GetZDO();
        PostWorkButton.Add(transform, post.View, WorkY);
        counts = LeftLabel(transform, "", Left, CountsY, ListWidth, 28f, 15);
        counts.resizeTextForBestFit = true;
        counts.resizeTextMinSize = 11;
        counts.resizeTextMaxSize = 15;

        tabs = HaulerUI.Tabs(transform, new[] { "Hunting", "Hearthguards", "Storage" }, TabY, pages, ShowPage);
        Transform hunt = pages[0].transform;
        float radiusLabelRight = After(LeftLabel(hunt, "Radius (m)", HuntLeft, RadiusY, 130f, 36f, 18), HuntLeft, 86f);
        InfoTip.Add(hunt, new Vector2(radiusLabelRight, 62f), RadiusTip, 380f, 76f, true, InfoSize);
        // The input is 112 wide, so adding 56 to its centre puts its left edge 7 + InfoSize past
        // the label, leaving room for the info icon.
        radiusInput = HaulerUI.Input(hunt, "", radiusLabelRight + 7f + InfoSize + 56f, RadiusY, 112f, true);
        // Three digits are enough for the largest radius, 200.
        radiusInput.characterLimit = 3;
        radiusInput.onValueChanged.AddListener(_ => DraftChanged());
        float keyLabelRight = After(LeftLabel(hunt, "Key", 20f, RadiusY, 60f, 30f, 18), 20f, 30f);
        InfoTip.Add(hunt, new Vector2(keyLabelRight, 62f), KeyTip, 380f, 92f, true, InfoSize);
        // RefreshPost writes ": name" here, so the text reads straight on from the "Key" label.
        keyName = LeftLabel(hunt, "", keyLabelRight + 7f + 1f, RadiusY, 190f, 30f, 16);
        keyName.resizeTextForBestFit = true;
        keyName.resizeTextMinSize = 11;
        keyName.resizeTextMaxSize = 16;
        // Like the other crosses, this sends through Send without a Guid, so pending and lastSent
        // are untouched.
        keyCross = Cross(hunt, 285f, RadiusY, () => Send(GuardNetwork.Action.ReturnKey));

        Text weaponLabel = LeftLabel(hunt, "Weapon", HuntLeft, WeaponY, 100f, 30f, 18);
        InfoTip.Add(hunt, new Vector2(After(weaponLabel, HuntLeft, 70f), 22f), WeaponTip, 380f, 110f, true, InfoSize);
        weaponText = LeftLabel(hunt, "", -140f, WeaponY, 380f, 30f, 16);
        weaponText.resizeTextForBestFit = true;
        weaponText.resizeTextMinSize = 11;
        weaponText.resizeTextMaxSize = 16;
        weaponCross = Cross(hunt, 285f, WeaponY, () => Send(GuardNetwork.Action.ReturnWeapon));

        Text ammoLabel = LeftLabel(hunt, "Ammo", HuntLeft, AmmoY, 100f, 30f, 18);
        InfoTip.Add(hunt, new Vector2(After(ammoLabel, HuntLeft, 52f), -18f), AmmoTip, 380f, 110f, true, InfoSize);
        ammoText = LeftLabel(hunt, "", -140f, AmmoY, 380f, 30f, 16);
        ammoText.resizeTextForBestFit = true;
        ammoText.resizeTextMinSize = 11;
        ammoText.resizeTextMaxSize = 16;
        ammoCross = Cross(hunt, 285f, AmmoY, () => Send(GuardNetwork.Action.ReturnAmmo));

        Text spawnerHeader = LeftLabel(hunt, "Spawners", HuntLeft, SpawnerY, 130f, 30f, 18);
        InfoTip.Add(hunt, new Vector2(After(spawnerHeader, HuntLeft, 90f), -58f), SpawnerTip, 380f, 92f, true, InfoSize);
        spawnerText = LeftLabel(hunt, "", HuntLeft, SpawnerTextY, 540f, 54f, 15);
        spawnerText.alignment = TextAnchor.UpperLeft;
        spawnerText.horizontalOverflow = HorizontalWrapMode.Wrap;
        raidText = LeftLabel(hunt, "", HuntLeft, RaidY, 540f, 30f, 15);

        Transform hands = pages[1].transform;
        // Rows start 25 below the top and are 46 apart: row 0 at -25, row 7 at -347.
        fighterList = HaulerUI.Scroll(hands, "Hearthguards", 0f, -21f, ListWidth, ListHeight);
        for (int i = 0; i < 8; i++)
        {
            // Copied so each lambda keeps its own row number instead of the shared loop variable.
            int index = i;
            float y = -25f - i * RowPitch;
            fighterLabels[i] = Top(LeftLabel(fighterList, "", Left, y, 352f, RowHeight, 15));
            fighterLabels[i].resizeTextForBestFit = true;
            fighterLabels[i].resizeTextMinSize = 11;
            fighterLabels[i].resizeTextMaxSize = 15;
            follow[i] = Top(HaulerUI.Button(fighterList, "Follow me", 110f, y, 112f, () => FollowClicked(index), 32f));
            sendTo[i] = Top(HaulerUI.Button(fighterList, "Send to", 240f, y, 132f, () => SendClicked(index), 32f));
            Text sendLabel = sendTo[i].GetComponentInChildren<Text>();
            sendLabel.resizeTextForBestFit = true;
            sendLabel.resizeTextMinSize = 10;
            sendLabel.resizeTextMaxSize = 15;
        }

        Transform storage = pages[2].transform;
        for (int i = 0; i < 6; i++)
        {
            int index = i;
            // Rows run down from 49 in steps of 46, so row 5 sits at -181.
            float y = RowTop - i * RowPitch;
            storageLabels[i] = LeftLabel(storage, "", Left, y, 352f, RowHeight, 16);
            assign[i] = HaulerUI.Button(storage, "Assign", 106f, y, 106f, () => Assign(index), 32f);
            filter[i] = HaulerUI.Button(storage, "Filter", 200f, y, 72f, () => Filter(index), 32f);
            // Remove carries the row index so the shrine knows which chest to drop.
            unassign[i] = Cross(storage, 285f, y, () => Send(GuardNetwork.Action.Remove, index));
        }

        status = LeftLabel(transform, "", Left, StatusY, ListWidth, 40f, 16);
        status.resizeTextForBestFit = true;
        status.resizeTextMinSize = 11;
        status.resizeTextMaxSize = 16;
        apply = HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
        // Plain Destroy defers teardown to the end of the frame; OnDestroy does the cleanup either
        // way.
        close = HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
        Load(z);
        ShowPage(0);
        RefreshPost();
    }

    /// <summary>
    /// Save changes shows only on the Hunting tab, the one with a draft. Close sits at x 80 beside
    /// it, or is centred at 0 when it is hidden.
    /// </summary>
    void ShowPage(int page)
    {
        HaulerUI.ShowPage(pages, tabs, page);
        bool savable = page == 0;
        apply.gameObject.SetActive(savable);
        close.GetComponent<RectTransform>().anchoredPosition = new Vector2(savable ? 80f : 0f, ButtonY);
    }

    void SetStatus(string message, float seconds = 0f)
    {
        status.text = message ?? "";
        // With seconds of 0 the message stays until replaced; otherwise Update clears it once
        // unscaled time passes statusUntil.
        statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
    }

    static int SavedRadius(ZDO z) => Mathf.RoundToInt(GuardPost.Radius(z));

    /// <summary>
    /// Resets the baseline to what the ZDO holds now and writes it to the input. DraftChanged is
    /// also called directly so the Save button and warning match the new baseline.
    /// </summary>
    void Load(ZDO z)
    {
        baselineRadius = SavedRadius(z);
        baselineRevision = GuardPost.SettingsRevision(z);
        radiusInput.text = baselineRadius.ToString();
        DraftChanged();
    }

    /// <summary>
    /// -1 for anything unusable: text that doesn't parse, below 10, or above Limit. " 30 " gives
    /// 30, while "75" with a Limit of 50 gives -1.
    /// </summary>
    int DraftRadius()
        => int.TryParse(radiusInput.text.Trim(), out int radius) && radius >= 10f && radius <= Limit ? radius : -1;

    bool Edited()
    {
        int radius = DraftRadius();
        // A real edit is a valid radius that differs from the saved one.
        return radius > 0 && radius != baselineRadius;
    }

    void DraftChanged()
    {
        // status is null while BuildPost is still adding the radius listener, so early calls do
        // nothing.
        if (!status) return;
        apply.interactable = pending == Guid.Empty && Edited();
        // Empty when the draft is valid. With Limit 50 the warning reads "Radius: 10–50 m. A
        // Hearthguard watchtower allows 200 m."; the second sentence is left out once Limit
        // reaches 200.
        string draft = DraftRadius() > 0 ? "" : "Radius: " + 10f.ToString("0") + "–" + Limit.ToString("0") + " m."
            + (Limit < 200f ? " A Hearthguard watchtower allows " + 200f.ToString("0") + " m." : "");
        if (draft.Length > 0) SetStatus(draft);
        else if (status.text == validation) SetStatus("");
        validation = draft;
    }

    void Apply()
    {
        int radius = DraftRadius();
        // Checks the same conditions that enable the button, plus a live shrine and network, since
        // the state can change between refresh and click.
        if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post.View || !post.View.IsValid() || !GuardNetwork.Instance) return;
        ZDO z = post.View.GetZDO();
        GuardNetwork.Command command = new()
        {
            Request = Guid.NewGuid(), Action = GuardNetwork.Action.Radius,
            Subject = z.m_uid, Revision = GuardPost.SettingsRevision(z), Amount = radius
        };
        // Both fields are set. pending blocks another save until a reply or timeout, and lastSent
        // is what Quiet compares with.
        pending = lastSent = command.Request;
        sentAt = Time.unscaledTime;
        // The revision read at send time. On success the baseline becomes this plus one, so a ZDO
        // that reads sentRevision + 1 is not treated as a newer outside change in RefreshPost.
        sentRevision = command.Revision;
        sentRadius = radius;
        // Said before sending: on a host the reply comes back inside Request and replaces it.
        SetStatus("Saving... You can close this window; the save still goes through.");
        if (!GuardNetwork.Instance.Request(command))
        {
            // A refused send clears pending at once so the button works again; lastSent keeps the
            // refused id.
            pending = Guid.Empty;
            SetStatus("No connection. Press Save changes once you're connected again.");
        }
        // Re-enables or disables Save to match the new pending state.
        DraftChanged();
    }

    void Completed(Guid request, string message)
    {
        // Replies to other requests are ignored, including a late reply to a save that already
        // timed out, because the timeout cleared pending.
        if (request != pending) return;
        pending = Guid.Empty;
        // Success is recognised only by the message starting with Saved. It shows for 3 seconds,
        // and any other message stays until replaced.
        if (message.StartsWith(Saved, StringComparison.Ordinal))
        {
            baselineRadius = sentRadius;
            baselineRevision = sentRevision + 1L;
            SetStatus(message, 3f);
        }
        else SetStatus(message);
        DraftChanged();
    }

    void Update()
    {
        // The panel closes if there is no local player, the player is dead, or Escape is pressed.
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape))
        {
            Destroy(gameObject);
            return;
        }
        if (!post || !post.View || !post.View.IsValid()
            || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64f)
        {
            Destroy(gameObject);
            return;
        }
        // After 12 unscaled seconds without a matching Completed, the save is treated as unknown
        // and Save is offered again.
        if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
        {
            pending = Guid.Empty;
            SetStatus("Not sure the save went through. Press Save changes to send it again.");
            DraftChanged();
        }
        if (statusUntil > 0f && Time.unscaledTime >= statusUntil) SetStatus("");
        // Throttles the ZDO reads to two per second; unscaled time keeps this running when the
        // game's time scale changes.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + .5f;
        RefreshPost();
    }

    void RefreshPost()
    {
        ZDO z = post.View.GetZDO();
        bool enabled = PostWork.Enabled(z);
        // A newer revision reloads the radius only when no save is pending and the draft still
        // equals the baseline, so a user's edit is never overwritten. An invalid draft gives -1
        // and blocks the reload too.
        if (pending == Guid.Empty && GuardPost.SettingsRevision(z) > baselineRevision && DraftRadius() == baselineRadius)
            Load(z);
        var records = GuardRecord.Slots(z).ToList();
        // The header counts only living Hearthguards, in slot order; records keeps every slot for
        // the rows.
        var states = records.Select(GuardRecord.Peek).Where(s => s != null && s.Living).OrderBy(s => s.Slot).ToList();
        counts.text = Counts(states.Select(s => Activity(s, enabled, Doing(records, s))), states.Sum(s => s.Collected));

        ItemDrop.ItemData weapon = GuardPost.ReadWeapon(z);
        ItemDrop.ItemData ammo = GuardPost.ReadAmmo(z);
        GuardArms magic = GuardPost.Arms(z);
        weaponText.text = weapon != null ? GuardPost.WeaponText(weapon)
            + (magic != null ? " · " + GuardWork.MaxHealth(magic).ToString("0") + " health each" : "")
            : "None. Hold a weapon and use the shrine.";
        weaponCross.interactable = weapon != null && GuardNetwork.Instance;
        ammoText.text = AmmoLine(weapon, ammo);
        ammoCross.interactable = ammo != null && GuardNetwork.Instance;
        ItemDrop.ItemData key = DungeonKey.Read(z);
        keyName.text = ": " + (key != null ? DungeonKey.Text(key) : "none");
        keyCross.interactable = key != null && GuardNetwork.Instance;
        spawnerText.text = SpawnerLine(z);
        raidText.text = GuardCombat.Raid(z.GetPosition(), out _, out _) ? "A raid covers this shrine: the Hearthguards are answering it." : "";

        RefreshFighters(records);
        RefreshStorage(z, GuardOutputs.Of(z));
    }

    /// <summary>
    /// Five cases: ammo that is fitted but not needed, no ammo needed with or without a weapon,
    /// needed but missing, wrong kind, or a match. A melee weapon with arrows fitted gives
    /// "&lt;arrows&gt; · not used by this weapon".
    /// </summary>
    internal static string AmmoLine(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
        if (!GuardArms.NeedsAmmo(weapon))
        {
            if (ammo != null) return GuardPost.AmmoText(ammo) + " · not used by this weapon";
            return weapon != null ? "Not needed for this weapon." : "None. Only a bow or crossbow needs it.";
        }
        if (ammo == null) return "None. Hold " + GuardArms.AmmoWord(weapon) + " and use the shrine.";
        if (!GuardArms.Fits(weapon, ammo)) return GuardPost.AmmoText(ammo) + " · the " + GuardArms.WeaponWord(weapon) + " needs " + GuardArms.AmmoWord(weapon);
        return GuardPost.AmmoText(ammo) + " · never used up";
    }

    static string Doing(List<ZDO> records, GuardState s)
    {
        // Finds the slot whose Peek result is this very state object, compared by reference, and
        // returns "" when no record or worker is found.
        var record = records.FirstOrDefault(r => r != null && ReferenceEquals(GuardRecord.Peek(r), s));
        return GuardRecord.Worker(record, s)?.GetString("fenvelor.guard.doing.v1", "") ?? "";
    }

    // One status per line: the three on a line overran the panel.
    internal static string SpawnerLine(ZDO post)
    {
        var fits = GuardSpawner.Bound(post);
        if (fits.Count == 0) return "None. Build a Hearthguard spawner inside the radius and use a trophy on it.";
        // Numbered from 1: two spawners, the second bare, give "Spawner 1: <creature>\nSpawner 2:
        // no trophy fitted".
        return string.Join("\n", fits.Select((z, i) =>
        {
            string creature = GuardSpawner.Creature(z);
            return "Spawner " + (i + 1) + ": " + (creature != null ? GuardTrophies.CreatureName(creature) : "no trophy fitted");
        }));
    }

    void RefreshFighters(List<ZDO> records)
    {
        // 0 when there is no local player; a FollowPlayer of 0 means following no one.
        long local = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool demand = GuardAssign.LastTarget(post.View.GetZDO(), out GuardState firstPost);
        // Shows as many rows as the larger of worker slots and records, kept between 1 and 8.
        int rows = Mathf.Clamp(Math.Max(GuardAttachment.WorkerSlots(post.View.GetZDO()), records.Count), 1, 8);
        // The content grows past the 184 viewport only when needed: 8 rows give 8 × 46 + 4 = 372.
        fighterList.sizeDelta = new Vector2(ListWidth, Mathf.Max(ListHeight, rows * RowPitch + 4f));
        for (int i = 0; i < 8; i++)
        {
            bool shown = i < rows;
            // Label and Follow are toggled only when visibility changes; sendTo is set on every
            // pass below because it also depends on demand.
            if (fighterLabels[i].gameObject.activeSelf != shown)
            {
                fighterLabels[i].gameObject.SetActive(shown);
                follow[i].gameObject.SetActive(shown);
            }
            if (!shown)
            {
                sendTo[i].gameObject.SetActive(false);
                continue;
            }
            ZDO record = i < records.Count ? records[i] : null;
            GuardState state = GuardRecord.Peek(record);
            bool living = state != null && state.Living;
            follow[i].interactable = living && GuardNetwork.Instance;
            // Same three-way choice FollowClicked makes: Call home when assigned, Send home when
            // following a player, otherwise Follow me.
            follow[i].GetComponentInChildren<Text>(true).text = living && state.Assigned ? "Call home"
                : living && state.FollowPlayer != 0L ? "Send home" : "Follow me";
            // The Send button shows only when GuardAssign reports a target and this Hearthguard is
            // living and not already assigned.
            bool canAssign = living && demand && !state.Assigned;
            sendTo[i].gameObject.SetActive(canAssign);
            if (canAssign)
            {
                sendTo[i].interactable = GuardNetwork.Instance;
                sendTo[i].GetComponentInChildren<Text>(true).text = "Send to " + GuardAssign.Short(firstPost.AssignedName);
            }
            if (!living)
            {
                fighterLabels[i].text = "Hearthguard " + (i + 1) + ": empty slot\nUse a Hearthguard summoning stone on the shrine";
                continue;
            }
            ZDO worker = GuardRecord.Worker(record, state);
            // Without a worker, max defaults to 200 and health to 0. Health is rounded up and
            // clamped at 0, so 12.1 shows as 13.
            float max = worker?.GetFloat(ZDOVars.s_maxHealth, 200f) ?? 200f, health = worker?.GetFloat(ZDOVars.s_health, max) ?? 0f;
            string doing = worker?.GetString("fenvelor.guard.doing.v1", "") ?? "";
            string follows = state.FollowPlayer == 0L ? "" : state.FollowPlayer == local ? " · follows you"
                : " · follows " + state.FollowName + (state.FollowActive ? "" : " (offline)");
            // An assignment replaces any follow text.
            if (state.Assigned) follows = " · at " + GuardAssign.Where(state);
            fighterLabels[i].text = "Hearthguard " + (i + 1) + ": "
                + PlainStatus.Say(state.Phase == GuardState.Step.Idle && doing.Length > 0 ? doing : state.Status)
                + "\nHealth " + Mathf.CeilToInt(Mathf.Max(0f, health)) + "/" + Mathf.RoundToInt(max) + follows;
        }
    }

    void FollowClicked(int index)
    {
        if (!post || !post.View || !post.View.IsValid() || !GuardNetwork.Instance) return;
        // The slot is re-read at click time, so the action matches the current state rather than
        // the label drawn up to half a second earlier.
        ZDO record = GuardRecord.Slots(post.View.GetZDO()).Skip(index).FirstOrDefault();
        GuardState state = GuardRecord.Peek(record);
        if (record == null || state == null || !state.Living) return;
        GuardNetwork.Command command = new()
        {
            Request = Guid.NewGuid(), Action = state.Assigned ? GuardNetwork.Action.CallHome
                : state.FollowPlayer != 0L ? GuardNetwork.Action.SendHome : GuardNetwork.Action.Follow,
            Subject = record.m_uid, WorkerToken = state.Worker
        };
        // Only lastSent is set, not pending, so Completed ignores the reply and Save stays usable.
        lastSent = command.Request;
        GuardNetwork.Instance.Request(command);
    }

    void SendClicked(int index)
    {
        GuardState demand;
        // The target is checked again at click time; if it is gone, nothing is sent.
        if (!post || !post.View || !post.View.IsValid() || !GuardNetwork.Instance || !GuardAssign.LastTarget(post.View.GetZDO(), out demand)) return;
        ZDO record = GuardRecord.Slots(post.View.GetZDO()).Skip(index).FirstOrDefault();
        GuardState state = GuardRecord.Peek(record);
        if (record == null || state == null || !state.Living || state.Assigned) return;
        // The target post goes through GuardAssign.Ask into Data, and the worker token names the
        // Hearthguard.
        GuardNetwork.Command command = new() { Request = Guid.NewGuid(), Action = GuardNetwork.Action.Assign,
            Subject = record.m_uid, WorkerToken = state.Worker, Index = 1, Data = GuardAssign.Ask(demand.AssignedPost) };
        lastSent = command.Request;
        GuardNetwork.Instance.Request(command);
    }

    /// <summary>
    /// Groups equal words and counts them in Order's order. Patrolling, Vacant, Fighting,
    /// Patrolling with 5 collected give "Hearthguards: 1 fighting · 2 patrolling · 1 empty · 5
    /// items brought in".
    /// </summary>
    internal static string Counts(IEnumerable<string> activities, int collected)
    {
        // "Vacant" and "Idle (work off)" read as domestic moods, not duty: say what each is.
        var words = activities.Select(a => a == "Vacant" ? "empty" : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant()).ToList();
        // With no Hearthguards the collected total is not shown.
        if (words.Count == 0) return "Hearthguards: none yet";
        string alive = "Hearthguards: " + string.Join(" · ", words.GroupBy(w => w).OrderBy(g =>
            Array.IndexOf(Order, g.Key) is int i && i >= 0 ? i : Order.Length).Select(g => g.Count() + " " + g.Key));
        return alive + (collected > 0 ? " · " + collected + " items brought in" : "");
    }

    /// <summary>
    /// Checks run in order and the first match wins: Down always reads Healing, and the doing
    /// prefixes count only in the Idle phase. An idle-capable one with work off and no current
    /// action reads "Idle (work off)", otherwise the phase decides, defaulting to Patrolling.
    /// </summary>
    internal static string Activity(GuardState s, bool enabled, string doing = "")
    {
        if (s.Phase == GuardState.Step.Down) return "Healing";
        if (s.Following || s.Phase == GuardState.Step.Idle && doing.StartsWith("Following", StringComparison.Ordinal)) return "Following";
        if (s.Phase == GuardState.Step.Idle && doing.StartsWith("Answering", StringComparison.Ordinal)) return "Answering the raid";
        if (s.Phase == GuardState.Step.Idle && doing.StartsWith("Fighting", StringComparison.Ordinal)) return "Fighting";
        if (s.Phase == GuardState.Step.Idle && (doing.StartsWith("Clearing the", StringComparison.Ordinal) || doing.StartsWith("Going to the", StringComparison.Ordinal) || doing.StartsWith("Leaving the dungeon", StringComparison.Ordinal))) return "Clearing a dungeon";
        if (s.OnAssignment) return "Away guarding";
        if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
        return s.Phase switch
        {
            GuardState.Step.Collect => "Picking up loot",
            GuardState.Step.Deliver => "Going to a chest",
            GuardState.Step.Exchange => "Handing over items",
            GuardState.Step.Recover or GuardState.Step.Dropping => "Recovering items",
            GuardState.Step.Vacant or GuardState.Step.Dead => "Vacant",
            _ => "Patrolling"
        };
    }

    /// <summary>
    /// Without outputs every row reads as empty and Assign is disabled. Otherwise Assign works on
    /// every row, reading Replace where a chest is linked.
    /// </summary>
    void RefreshStorage(ZDO z, GuardOutputs outputs)
    {
        bool formed = outputs != null;
        int present = formed ? outputs.Chests.Count : 0;
        for (int i = 0; i < 6; i++)
        {
            bool used = i < present;
            string prefix = "Chest " + (i + 1) + ": ";
            assign[i].interactable = formed && GuardNetwork.Instance;
            assign[i].GetComponentInChildren<Text>(true).text = used ? "Replace" : "Assign";
            unassign[i].interactable = used && GuardNetwork.Instance;
            // Reset each pass and re-enabled only when the linked chest validates.
            filter[i].interactable = false;
            if (!used) { storageLabels[i].text = prefix + "Empty slot"; continue; }
            FarmStorageState.Link link = outputs.Chests[i];
            string why = GuardOutputs.Validate(z, link, out Container validChest);
            var filters = validChest ? WorkerChestFilter.Read(validChest.GetComponent<ZNetView>().GetZDO()) : null;
            filter[i].interactable = validChest != null;
            storageLabels[i].text = prefix + HaulerUI.ChestName(link, validChest) + "\n"
                + (why ?? (VaultHint.Unset(validChest) ? "No item yet: put one in to choose it"
                    : GuardPost.Flat(z.GetPosition(), link.Position).ToString("0") + " m from shrine" + (filters != null ? " · " + filters.Summary : "")));
        }
    }

    void Assign(int index)
    {
        // Both values are read before the panel is destroyed.
        GuardOutputs outputs = GuardOutputs.Of(post.View.GetZDO());
        ZDO z = post.View.GetZDO();
        // Destroyed at once, running OnDestroy, before GuardSelection.Begin starts. The row index
        // is passed only when that row holds a chest, otherwise -1.
        DestroyImmediate(gameObject);
        GuardSelection.Begin(z, outputs != null && index < outputs.Chests.Count ? index : -1, null);
    }

    void Filter(int index)
    {
        GuardOutputs outputs = GuardOutputs.Of(post.View.GetZDO());
        // Nothing happens if the row has no chest or it can't be resolved; otherwise this panel
        // closes and the filter panel opens for that chest.
        Container chest = outputs != null && index < outputs.Chests.Count ? FarmStorage.Resolve(outputs.Chests[index]) : null;
        if (chest) { Destroy(gameObject); HaulerFilterPanel.Open(chest); }
    }

    /// <summary>
    /// Sends at once with no Guid set, touching neither pending nor lastSent. The current settings
    /// revision goes along with the command, and Amount defaults to int.MaxValue.
    /// </summary>
    void Send(GuardNetwork.Action action, int index = 0, int amount = int.MaxValue)
    {
        if (!post || !post.View || !post.View.IsValid() || !GuardNetwork.Instance) return;
        ZDO z = post.View.GetZDO();
        GuardNetwork.Instance.Request(new GuardNetwork.Command
        {
            Action = action, Subject = z.m_uid, Revision = GuardPost.SettingsRevision(z), Index = index, Amount = amount
        });
    }

    void OnDestroy()
    {
        // Matches the subscription in OpenPost; active is cleared only if it is this instance, so
        // destroying an older panel can't clear a newer one.
        if (GuardNetwork.Instance) GuardNetwork.Instance.Completed -= Completed;
        if (active == this) active = null;
        HaulerInput.Refresh();
    }
}
